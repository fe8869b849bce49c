/*
 * A shared concurrent queue of session request records, with calls to add one record and to free
 * the pool.
 */
using System.Collections.Concurrent;
using Obrevik.DataServer.Models;

namespace Obrevik.DataServer
{
    public interface ISessionRequestPoolProvider
    {
        ConcurrentQueue<SessionRequestModel> SessionPool { get; }
        void AddRequest(SessionRequestModel sessionObject);
        void FreePool();
    }
}
