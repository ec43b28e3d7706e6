/*
 * Controls a server that can be started and stopped, and whose password and list of accessible
 * paths can be updated.
 */
namespace FtpTransferCore.FtpComponentContract
{
    using System.Collections.Generic;

    public interface IRemotePcServer
    {
        void StartServer();

        void StopServer();

        void UpdateUserPreferences(string password, IList<string> accessiblePaths);
    }
}
