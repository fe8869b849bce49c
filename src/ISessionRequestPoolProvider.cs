using System.Collections.Generic;
using Obrevik.DataServer.Models;

namespace Obrevik.DataServer
{
    public interface ISessionRequestPoolProvider
    {
        Queue<SessionRequestModel> SessionPool { get; }
        void AddRequest(SessionRequestModel sessionObject);
        void FreePool();
    }
}
