/*
 * Keeps the most recent session requests in a thread-safe FIFO queue. Each add enqueues the
 * request and, once the count passes 100, drops the oldest one; FreePool empties the queue.
 */
using System.Collections.Concurrent;
using Obrevik.DataServer.Models;

namespace Obrevik.DataServer
{
    public class SessionRequestPoolProvider: ISessionRequestPoolProvider
    {
        public ConcurrentQueue<SessionRequestModel> SessionPool { get; private set; } = new();

        public void AddRequest(SessionRequestModel sessionObject)
        {
            SessionPool.Enqueue(sessionObject);
            // For example, the 101st add brings the count to 101, and one dequeue returns it to
            // 100.
            if (SessionPool.Count > 100) {
                SessionPool.TryDequeue(out _);
            }
        }

        public void FreePool() 
        {
            SessionPool.Clear();
        }
    }
}
