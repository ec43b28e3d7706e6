/*
 * Exercises an SFTP component built by ComponentFactory.Instance against live local servers, one
 * test per area: login, host key checking, browsing, transfers, file management, connection state
 * and the remote PC port search. Every test but one gets its component from Create or Open, which
 * accept any host key, so only the fingerprint test sees the real key check. Ports, credentials,
 * Settings and NewLocalFile come from the shared ServersFixture, whose StateDirectory holds the
 * server and client key files. Components from Open are already connected, and each test disposes
 * its own.
 */
namespace RebexFtpComponent.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using FtpTransferCore;
    using FtpTransferCore.ClientSettings;
    using FtpTransferCore.FtpComponentContract;
    using FtpTransferCore.FtpComponentContract.Enums;
    using FtpTransferCore.FtpComponentContract.Exceptions;
    using ObraNor.IO.FileSystemUtilities;
    using Xunit;
    using static RebexFtpComponent.Tests.ServersFixture;

    /// <summary>
    ///   Each job of SftpComponent, created through ComponentFactory as the host does, against proftpd.
    /// </summary>
    [Collection("Servers")]
    public class SftpComponentTests
    {
        /// <summary>
        /// Shared by every test class in the "Servers" collection, so the servers and their key
        /// files are not rebuilt per test.
        /// </summary>
        private readonly ServersFixture _servers;

        public SftpComponentTests(ServersFixture servers)
        {
            _servers = servers;
        }

        [Fact]
        public void LogsInByPasswordByKeyByBothAndAnonymously()
        {
            // The anonymous login still succeeds with the password set to "wrong", so the password
            // is not what lets it in.
            var anonymous = Settings(SftpPort);
            anonymous.UseAnonymousCredential = true;
            anonymous.Password = "wrong";
            Open(anonymous).Dispose();
            Open(Settings(SftpPort)).Dispose();
            // KeySettings sets the password to "wrong" whenever usePassword is false, so these
            // logins can only pass on the private key; the second key file needs its passphrase.
            Open(KeySettings(SftpPort, "client_rsa", null, false)).Dispose();
            Open(KeySettings(SftpPort, "client_rsa_enc", "keypass", false)).Dispose();
            // On the key-and-password port both methods are enabled and the real password is kept.
            Open(KeySettings(SftpKeyAndPasswordPort, "client_rsa", null, true)).Dispose();
        }

        [Fact]
        public void LoginErrorsAreTheContractsExceptions()
        {
            var settings = Settings(SftpPort);
            settings.Password = "wrong";
            Assert.Throws<WrongFtpCredentialsException>(() => Open(settings));
            // A key path with no file behind it fails before authentication, with a different
            // exception than a readable key the server does not accept.
            Assert.Throws<PrivateKeyNotFoundException>(() => Open(KeySettings(SftpPort, "missing_rsa", null, false)));
            Assert.Throws<IncorrectPrivateKeyDetailsException>(() => Open(KeySettings(SftpPort, "other_rsa", null, false)));
            // Pointing the SFTP component at the plain FTP port must raise the protocol exception
            // rather than a login failure.
            Assert.Throws<SftpProtocolNotSupportedException>(() => Open(Settings(FtpPort)));
        }

        [Fact]
        public void HostDecidesOnTheServerFingerprintBeforeTheLogin()
        {
            // Takes the second space-separated field of the .pub line, the base64 key blob, and
            // hashes its decoded bytes with SHA-256. The result is written as unpadded base64, the
            // form compared with e.Fingerprint.
            var key = File.ReadAllText(_servers.StateDirectory + "/ssh_host_rsa_key.pub").Split(' ')[1];
            var fingerprint = Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(key))).TrimEnd('=');
            using (var sftp = ComponentFactory.Instance.CreateSftpComponent(Settings(SftpPort)))
            {
                // Accepts only the matching fingerprint while RootDirectory is still null, which
                // proves the host decides on the key before login fills the root in.
                sftp.ValidateFingerprint += (sender, e) => e.Accept = e.Fingerprint == fingerprint && sftp.RootDirectory == null;
                sftp.OpenConnection();
                Assert.Equal(("/", ServerOsName.Unix), (sftp.RootDirectory, sftp.ServerOsName));
            }

            using (var sftp = ComponentFactory.Instance.CreateSftpComponent(Settings(SftpPort)))
            {
                sftp.ValidateFingerprint += (sender, e) => e.Accept = false;
                // Rejecting the key must abort OpenConnection with the contract's exception.
                Assert.Throws<ServerFingerprintRejectedException>(() => sftp.OpenConnection());
            }
        }

        [Fact]
        public void BrowsesAFolder()
        {
            using (var sftp = Open(Settings(SftpPort)))
            {
                var dir = "/sftp-browse";
                sftp.CreateDirectory(dir);
                sftp.UploadFile(NewLocalFile(1000), dir + "/a.bin");
                // The folder was just created with one file, so Single() fails if the listing
                // holds anything else, such as "." or "..".
                var item = (FileSystemItem)sftp.GetDirectoryListing(dir).Single();
                Assert.Equal(("a.bin", 1000L, "644"), (item.Name, item.Size, item.Permissions.GetPermissionsString()));
                Assert.InRange(item.ModifiedTime.Value, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
                sftp.ChangeWorkingDirectory(dir);
                Assert.Equal(dir, sftp.GetCurrentDirectory());
                // Each existence check must reject the other kind of entry: a directory is not a
                // file, and a file is not a directory.
                Assert.True(sftp.IsFileExists("a.bin") && !sftp.IsFileExists(dir) && sftp.IsDirectoryExists(dir) && !sftp.IsDirectoryExists("a.bin"));
                Assert.Equal(1000, sftp.GetFileSize("a.bin"));
                Assert.Equal(item.ModifiedTime, sftp.GetFileLastModifiedDateTime("a.bin"));
                // Takes the parent path and the entry name apart, here "/" and "sftp-browse".
                Assert.InRange(sftp.GetDirLastModifiedDateTime("/", "sftp-browse").Value, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
                Assert.Throws<FileOrFolderUnavailableException>(() => sftp.GetDirectoryListing("/missing"));
            }
        }

        [Fact]
        public void TransfersResumesAndAbortsFiles()
        {
            using (var sftp = Open(Settings(SftpPort)))
            {
                var local = NewLocalFile(100000);
                var bytes = File.ReadAllBytes(local);
                // The .part file holds the first 40000 of the 100000 bytes, so the upload and
                // download resumes below each move the last 60000 bytes.
                File.WriteAllBytes(local + ".part", bytes.Take(40000).ToArray());
                var remote = "\\sftp-resumed.bin";
                long progress = 0;
                sftp.TransferProgressChanged += (sender, e) =>
                {
                    progress = e.BytesTransferred;
                    // Only the 8000000-byte upload passes 1000000 bytes. The abort runs on another
                    // task, and the handler waits for it before returning.
                    if (progress > 1000000)
                    {
                        Task.Run(sftp.AbortTransfer).Wait();
                    }
                };
                sftp.UploadFile(local + ".part", remote);
                sftp.ResumeFileUpload(local, remote, 40000);
                sftp.ResumeFileDownload(remote, local + ".part", 40000);
                sftp.DownloadFile(remote, local + ".back");
                // progress keeps the last reported count; after the full download of the
                // 100000-byte file it must equal the file size.
                Assert.Equal(100000, progress);
                Assert.Equal(bytes, File.ReadAllBytes(local + ".part"));
                Assert.Equal(bytes, File.ReadAllBytes(local + ".back"));

                // The abort from the progress handler must end the upload with
                // OperationAbortedException.
                Assert.Throws<OperationAbortedException>(() => sftp.UploadFile(NewLocalFile(8000000), "/sftp-large.bin"));

                File.WriteAllText(local + ".txt", "a\r\nb\r\n");
                sftp.TransferModeSettings = new AsciiMode();
                sftp.UploadFile(local + ".txt", "/sftp-ascii.txt");
                // "a\r\nb\r\n" is 6 bytes locally; an ASCII upload that stores each line ending as
                // a single byte leaves 4.
                Assert.Equal(4, sftp.GetFileSize("/sftp-ascii.txt"));
            }
        }

        [Fact]
        public void ManagesFilesAndFolders()
        {
            using (var sftp = Open(Settings(SftpPort)))
            {
                var dir = "/sftp-manage";
                sftp.CreateDirectory(dir);
                sftp.CreateDirectory(dir + "/sub");
                sftp.CreateDirectory(dir + "/empty");
                sftp.UploadFile(NewLocalFile(100), dir + "/a");
                sftp.UploadFile(NewLocalFile(200), dir + "/sub/b");
                // Counts files in subfolders too: 100 in the folder itself plus 200 in sub gives
                // 300.
                Assert.Equal(300, sftp.GetDirectorySize(dir));
                sftp.Rename(dir + "/a", dir + "/c");
                sftp.Move(dir + "/c", dir + "/sub/c");
                sftp.DeleteFile(dir + "/sub/b");
                sftp.DeleteDirectory(dir + "/empty");
                // After the rename, move and two deletes, only the sub folder is left.
                Assert.Equal("sub", sftp.GetDirectoryListing(dir).Single().Name);
                var when = new DateTime(2020, 1, 2, 3, 4, 5);
                sftp.SetFileLastModifiedDateTime(dir + "/sub/c", when);
                // 0x1C0 is octal 700, which the assertion below reads back as "700".
                sftp.SetUnixFilePermissions(sftp.GetDirectoryListing(dir + "/sub").Single(), new UnixFilePermissions(0x1C0));
                var item = (FileSystemItem)sftp.GetDirectoryListing(dir + "/sub").Single();
                Assert.Equal(("c", when, "700"), (item.Name, item.ModifiedTime.Value, item.Permissions.GetPermissionsString()));
                sftp.DeleteDirectoryRecursively(dir);
                Assert.False(sftp.IsDirectoryExists(dir));
            }
        }

        [Fact]
        public void KeepsAndClosesTheConnection()
        {
            using (var sftp = Create(Settings(SftpPort)))
            {
                // Create does not connect, so the connection starts closed.
                Assert.False(sftp.IsConnectionOpen());
                sftp.OpenConnection();
                sftp.KeepAlive();
                Assert.True(sftp.IsConnectionOpen() && sftp.IsFtpReady() && sftp.IsAppendSupported());
                sftp.CloseConnection();
                // After CloseConnection both checks report false, though the component stays
                // undisposed until the using block ends.
                Assert.False(sftp.IsConnectionOpen() || sftp.IsFtpReady());
            }
        }

        [Fact]
        public void ReachesTheRemotePcServerOnTheLastPortPastOneThatIsNotSsh()
        {
            // Takes the fourth entry of RemotePcServerPorts. The listener there greets the first
            // client with an FTP banner and closes, so that port cannot give an SSH session and
            // the component must connect elsewhere.
            using (var notSsh = new TcpListener(IPAddress.Loopback, Constants.RemotePcServerPorts[3]))
            {
                notSsh.Start();
                notSsh.AcceptSocketAsync().ContinueWith(t =>
                {
                    t.Result.Send(Encoding.ASCII.GetBytes("220 FTP\r\n"));
                    t.Result.Close();
                });
                // No port is given here; the port search is left to the component.
                var settings = new RemotePcConnectionSettings { Host = Host, UserName = UserName, Password = Password };
                Open(settings).Dispose();
            }
        }

        private FtpConnectionSettings KeySettings(int port, string keyFile, string passphrase, bool usePassword)
        {
            var settings = Settings(port);
            // Without password authentication the password is spoiled, so a login can only pass
            // through the key.
            settings.Password = usePassword ? settings.Password : "wrong";
            settings.SftpSettings = new SftpSettings
            {
                UsePasswordAuthentication = usePassword,
                UsePublicKeyAuthentication = true,
                PrivateKeyLocation = _servers.StateDirectory + "/" + keyFile,
                PrivateKeyPassword = passphrase
            };
            return settings;
        }

        private static ISftpComponent Create(FtpConnectionSettings settings)
        {
            var sftp = ComponentFactory.Instance.CreateSftpComponent(settings);
            // Accepts every host key, so these tests do not depend on the server's key.
            sftp.ValidateFingerprint += (sender, e) => e.Accept = true;
            return sftp;
        }

        private static ISftpComponent Open(FtpConnectionSettings settings)
        {
            // The caller owns the returned connected component and must dispose it.
            var sftp = Create(settings);
            sftp.OpenConnection();
            return sftp;
        }

        /// <summary>
        /// Asks for ASCII mode for every path, whatever the file name.
        /// </summary>
        private class AsciiMode : ITransferModeSettings
        {
            public TransferModes GetTransferMode(string filePath)
            {
                return TransferModes.Ascii;
            }
        }
    }
}
