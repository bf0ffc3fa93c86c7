// Plain stand-in for the Cassia library, which wraps Windows Terminal Services and is not served
// here: the local server has one kind of session, whose account is the one running this process.
using System;
using System.Security.Principal;

namespace Cassia
{
    public interface ITerminalServicesManager
    {
        ITerminalServer GetLocalServer();
    }

    public interface ITerminalServer : IDisposable
    {
        void Open();
        ITerminalServicesSession GetSession(int sessionId);
    }

    public interface ITerminalServicesSession
    {
        NTAccount UserAccount { get; }
    }

    public class TerminalServicesManager : ITerminalServicesManager
    {
        public ITerminalServer GetLocalServer()
        {
            return new LocalServer();
        }

        private class LocalServer : ITerminalServer, ITerminalServicesSession
        {
            public NTAccount UserAccount { get; } = new NTAccount(Environment.UserDomainName, Environment.UserName);

            public void Open()
            {
            }

            public ITerminalServicesSession GetSession(int sessionId)
            {
                return this;
            }

            public void Dispose()
            {
            }
        }
    }
}
