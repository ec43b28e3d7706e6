/*
 * Runs an SFTP file server that gives remote access to chosen local folders. The constructor
 * creates the server and binds it to the first free port in Constants.RemotePcServerPorts. It then
 * generates a fresh RSA host key, saves it under the product's local application data folder and
 * registers it with the server. UpdateUserPreferences builds or rebuilds the single login, whose
 * virtual root mounts each accessible path under a display name. StartServer and StopServer switch
 * the listener on and off. A rebuilt login leaves the server stopped, so StartServer must be
 * called again.
 */
namespace RebexFtpComponent
{
    using FtpTransferCore;
    using FtpTransferCore.FtpComponentContract;
    using FtpTransferCore.StringResources;
    using Rebex.IO.FileSystem;
    using Rebex.Net;
    using Rebex.Net.Servers;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;

    public class RemotePcServer : IRemotePcServer
    {
        private readonly int _productMajorVersion;
        private readonly string _productName;
        private readonly FileServer _server;
        private IList<string> _accessiblePaths;

        public RemotePcServer(string productName, int productMajorVersion)
        {
            _productName = productName;
            _productMajorVersion = productMajorVersion;
            _server = new FileServer();
            BindServerToAvailablePort();
            AddPrivateKey();
        }

        private void BindServerToAvailablePort()
        {
            // Example: with ports a, b and c where a is in use, a's bind fails and is skipped, b
            // binds, and the loop breaks, so at most one port is bound. An empty list binds
            // nothing and throws nothing.
            foreach (var port in Constants.RemotePcServerPorts)
            {
                try
                {
                    _server.Bind(port, FileServerProtocol.Sftp);
                }
                catch (InvalidOperationException ex)
                {
                    SocketException socketException = ex.InnerException as SocketException;

                    // A busy last port, or any other bind failure, is rethrown to the caller.
                    if (IsPortUnavailableError(socketException) && port != Constants.RemotePcServerPorts.Last())
                    {
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }

                break;
            }
        }

        private static bool IsPortUnavailableError(ExternalException ex)
        {
            // A null argument, which means the inner exception was not a SocketException, counts
            // as not busy, so the bind failure is rethrown.
            return ex != null && ex.ErrorCode == (int)SocketError.AddressAlreadyInUse;
        }

        public void StartServer()
        {
            // Checking IsRunning first turns repeated calls into no-ops; StopServer below does the
            // same.
            if (_server.IsRunning == false)
            {
                _server.Start();
            }
        }

        public void StopServer()
        {
            if (_server.IsRunning == true)
            {
                _server.Stop();
            }
        }

        public void UpdateUserPreferences(string password, IList<string> accessiblePaths)
        {
            // On the first call no user exists yet, so this branch is skipped and the still-null
            // _accessiblePaths is never read.
            if (_server.Users.Contains("RemotePcServerUser") == true)
            {
                var existingUser = _server.Users.First();
                var passwordsAreDifferent = existingUser.CheckPassword(password) == false;
                // SequenceEqual is order-sensitive, so the same paths in a new order count as a
                // change and rebuild the login.
                var accessiblePathsAreDifferent = _accessiblePaths.SequenceEqual(accessiblePaths) == false;

                if (passwordsAreDifferent || accessiblePathsAreDifferent)
                {
                    _server.Users.Clear();
                }
                else
                {
                    // An unchanged password and unchanged paths leave the user and the server's
                    // running state untouched.
                    return;
                }
            }

            _accessiblePaths = accessiblePaths;

            AddUser("RemotePcServerUser", password);
            // The new login is in place, but the server ends stopped here whether or not it was
            // running before.
            StopServer();
        }

        private void AddPrivateKey()
        {
            // A new 2048-bit RSA key is generated every time this class is constructed.
            var key = SshPrivateKey.Generate(SshHostKeyAlgorithm.RSA, 2048);

            key.Save(GetPrivateKeyFullPath(), string.Empty, (SshPrivateKeyFormat)2);

            this._server.Keys.Add(key);
        }

        private string GetPrivateKeyFullPath()
        {
            return string.Format(@"{0}\RemotePcServer.key", GetDbFolderFullPath());
        }

        private string GetDbFolderFullPath()
        {
            var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var pathAfterLocalAppDataFolder = GetPathAfterLocalAppDataFolder();

            return System.IO.Path.Combine(appDataFolder, pathAfterLocalAppDataFolder);
        }

        private string GetPathAfterLocalAppDataFolder()
        {
            // Add suffix 'minor version' which has constant value: 0
            var productVersion = _productMajorVersion + ".0";

            // Example: product name "Tool" and major version 3 give a relative folder ending in
            // "Tool\3.0\", which GetDbFolderFullPath places under local application data.
            return string.Format(@"TalneVel Data\{0}\{1}\", _productName, productVersion);
        }

        private void AddUser(string userName, string password)
        {
            var user = new FileServerUser(userName, password);
            var rootFileSystemProvider = new MountCapableFileSystemProvider();
            IList<string> accessibleFoldersNames = new List<string>();

            foreach (var path in this._accessiblePaths)
            {
                var fileSystemProvider = new CustomFileSystemProvider(path, null);
                var mountedDrives = System.IO.DriveInfo.GetDrives();
                // A path equal to a drive's Name, such as "D:\", is shown as the LocalDisk text
                // followed by "(D)" after trimming "\" and ":". Other paths use their last folder
                // name, made unique. Drive names are not recorded in accessibleFoldersNames, so
                // they take no part in that uniqueness check.
                var folderName = mountedDrives.Any(drive => path.Equals(drive.Name))
                    ? string.Format("{0} ({1})", Strings.LocalDisk, path.TrimEnd('\\', ':'))
                    : GetUniqueFolderName(accessibleFoldersNames, new System.IO.DirectoryInfo(path).Name);

                rootFileSystemProvider.Mount(folderName, fileSystemProvider);
            }
            
            user.SetFileSystem(rootFileSystemProvider, null);

            this._server.Users.Add(user);
        }

        private static string GetUniqueFolderName(ICollection<string> accessiblefolderNames, string folderName)
        {
            var uniqueFolderName = folderName;
            // Example: with "Docs" and "docs (2)" already taken, "Docs" becomes "Docs (3)",
            // because the comparison ignores case.
            var numberingStartValue = 2;

            while (IsFolderWithSameNameAlreadyExists(accessiblefolderNames, uniqueFolderName))
            {
                uniqueFolderName = string.Format("{0} ({1})", folderName, numberingStartValue++);
            }

            // The chosen name is added to the caller's collection so that later paths avoid it.
            accessiblefolderNames.Add(uniqueFolderName);

            return uniqueFolderName;
        }

        private static bool IsFolderWithSameNameAlreadyExists(IEnumerable<string> accessiblefolderNames, string uniqueFolderName)
        {
            return accessiblefolderNames.Any(folderName => folderName.Equals(uniqueFolderName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
