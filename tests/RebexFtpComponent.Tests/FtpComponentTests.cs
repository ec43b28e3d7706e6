/*
 * Exercises FtpComponent against the proftpd server from ServersFixture, checking results both
 * through the component's own calls and directly in the server's folders on the local disk. Open
 * creates a component with the fixture's settings and connects it, and each test disposes it with
 * using. Listed finds one entry by name in the current directory. The tests cover login, error
 * conversion, browsing, resumed transfers with events, per-file transfer modes, aborts, part-wise
 * mobile uploads, file management, server-to-server copy, CRC and connection settings.
 */
namespace RebexFtpComponent.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using FtpTransferCore.ClientSettings;
    using FtpTransferCore.FtpComponentContract;
    using FtpTransferCore.FtpComponentContract.Enums;
    using FtpTransferCore.FtpComponentContract.Exceptions;
    using ObraNor.IO.FileSystemUtilities;
    using Path = System.IO.Path;
    using Xunit;

    /// <summary>
    ///   The jobs of FtpComponent, created through ComponentFactory as the host does, against proftpd.
    /// </summary>
    [Collection("Servers")]
    public class FtpComponentTests
    {
        /// <summary>
        /// Shared through the "Servers" collection; its HomeDirectory and StateDirectory are the
        /// local folders behind the server's files, so tests can seed and inspect them without FTP.
        /// </summary>
        private readonly ServersFixture _servers;

        public FtpComponentTests(ServersFixture servers)
        {
            _servers = servers;
        }

        private static IFtpComponent Open(FtpConnectionSettings settings)
        {
            var ftp = ComponentFactory.Instance.CreateFtpComponent(settings);
            ftp.OpenConnection();
            return ftp;
        }

        private static IFtpComponent Open()
        {
            return Open(ServersFixture.Settings(ServersFixture.FtpPort));
        }

        /// <summary>
        /// Single throws when no entry, or more than one, has that name, so a missing upload fails
        /// here.
        /// </summary>
        private static IFileSystemItem Listed(IFtpComponent ftp, string name)
        {
            return ftp.GetDirectoryListing(ftp.GetCurrentDirectory()).Single(item => item.Name == name);
        }

        [Fact]
        public void LogsInByNameAndAnonymously()
        {
            using (var ftp = Open())
            {
                Assert.Equal("/", ftp.RootDirectory);
                Assert.Equal(ServerOsName.UnixBased, ftp.ServerOsName);
            }

            var anonymous = ServersFixture.Settings(ServersFixture.FtpPort);
            // The anonymous login gets a separate home under the state directory, so the file
            // appears under home/anonymous and not in the named user's home.
            anonymous.UseAnonymousCredential = true;
            using (var ftp = Open(anonymous))
            {
                var local = ServersFixture.NewLocalFile(10);
                ftp.UploadFile(local, "/" + Path.GetFileName(local));
                Assert.True(File.Exists(Path.Combine(_servers.StateDirectory, "home", "anonymous", Path.GetFileName(local))));
            }
        }

        [Fact]
        public void ConnectionErrorsConvertToTheContractsExceptions()
        {
            var wrongPassword = ServersFixture.Settings(ServersFixture.FtpPort);
            wrongPassword.Password = "wrong";
            Assert.Throws<WrongFtpCredentialsException>(() => Open(wrongPassword));

            var unknownHost = ServersFixture.Settings(ServersFixture.FtpPort);
            // Names under .invalid are reserved never to resolve, so this fails at name lookup.
            unknownHost.Host = "no-such-host.invalid";
            Assert.Throws<HostNameResolutionFailedException>(() => Open(unknownHost));
        }

        [Fact]
        public void AnErrorPastTheKnownCasesDependsOnTheInternetCheck()
        {
            // Nothing listens on PortBase + 99, so the connect fails with an error outside the
            // recognised cases; while the default internet check answers, it surfaces as
            // FtpException.
            var closedPort = ServersFixture.Settings(ServersFixture.PortBase + 99);
            Assert.Throws<FtpException>(() => Open(closedPort));

            var internet = ExceptionConverter.InternetCheckAddress;
            // Pointing the internet check at another unused port makes that check fail too, so the
            // same connection error now becomes InternetNotAvailableException.
            ExceptionConverter.InternetCheckAddress = string.Format("http://{0}:{1}/", ServersFixture.Host, ServersFixture.PortBase + 98);
            try
            {
                Assert.Throws<InternetNotAvailableException>(() => Open(closedPort));
            }
            finally
            {
                // The address is static and shared with every other test, so it is restored even
                // when the assertion fails.
                ExceptionConverter.InternetCheckAddress = internet;
            }
        }

        [Fact]
        public void BrowsesTheServer()
        {
            Directory.CreateDirectory(Path.Combine(_servers.HomeDirectory, "browse", "sub"));
            File.WriteAllText(Path.Combine(_servers.HomeDirectory, "browse", "file.txt"), "12345");
            // The link target is relative, so it resolves to browse/sub and is a link to a
            // directory.
            File.CreateSymbolicLink(Path.Combine(_servers.HomeDirectory, "browse", "link"), "sub");
            var modified = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // Fixed UTC times keep the comparisons below independent of the machine's time zone;
            // the times read back are converted with ToUniversalTime.
            File.SetLastWriteTimeUtc(Path.Combine(_servers.HomeDirectory, "browse", "file.txt"), modified);
            Directory.SetLastWriteTimeUtc(Path.Combine(_servers.HomeDirectory, "browse", "sub"), modified);

            using (var ftp = Open())
            {
                ftp.ChangeWorkingDirectory("/browse");
                Assert.Equal("/browse", ftp.GetCurrentDirectory());
                var file = (FileSystemItem)Listed(ftp, "file.txt");
                Assert.Equal(new[] { "file.txt", "link", "sub" }, ftp.GetDirectoryListing("/browse").Select(item => item.Name).OrderBy(name => name));
                Assert.Equal(5, file.Size);
                Assert.Equal(modified, file.ModifiedTime.Value.ToUniversalTime());
                // Octal 644 (rw-r--r--) is 420 decimal; the file was written locally, so this
                // reads the mode it got on disk.
                Assert.Equal(Convert.ToInt32("644", 8), file.Permissions.GetPermissionsInt());
                // A link to a directory is reported as a directory.
                Assert.True(Listed(ftp, "link").IsDirectory);
                Assert.True(ftp.IsFileExists("/browse/file.txt"));
                Assert.False(ftp.IsFileExists("/browse/missing.txt"));
                Assert.True(ftp.IsDirectoryExists("/browse/sub"));
                Assert.False(ftp.IsDirectoryExists("/browse/missing"));
                Assert.Equal(5, ftp.GetFileSize("/browse/file.txt"));
                Assert.Equal(modified, ftp.GetFileLastModifiedDateTime("/browse/file.txt").ToUniversalTime());
                // This call takes the parent folder and the entry name separately, unlike the file
                // call above.
                Assert.Equal(modified, ftp.GetDirLastModifiedDateTime("/browse", "sub").Value.ToUniversalTime());
                Assert.Throws<FileOrFolderUnavailableException>(() => ftp.GetFileSize("/browse/missing.txt"));
            }
        }

        [Fact]
        public void TransfersWithResumeAndEvents()
        {
            var local = ServersFixture.NewLocalFile(300000);
            var name = Path.GetFileName(local);
            var half = local + ".half";
            // half holds the first 100000 of the 300000 bytes; it serves first as an upload source
            // and later as the download target to resume.
            File.WriteAllBytes(half, File.ReadAllBytes(local).Take(100000).ToArray());
            var commands = new List<string>();
            var responses = new List<string>();
            var progress = new List<long>();

            using (var ftp = Open())
            {
                ftp.CommandSent += (sender, e) => commands.Add(e.Command);
                ftp.ResponseReceived += (sender, e) => responses.Add(e.Response);
                ftp.TransferProgressChanged += (sender, e) => progress.Add(e.BytesTransferred);
                ftp.UploadFile(half, "/" + name);
                // Resuming from offset 100000 sends the rest of the full file, completing the
                // remote copy that the half upload started.
                ftp.ResumeFileUpload(local, "/" + name, 100000);
                ftp.DownloadFile("/" + name, local + ".back");
                // The resumed download fills the local half file from offset 100000, so it ends up
                // equal to the original, as checked below.
                ftp.ResumeFileDownload("/" + name, half, 100000);
            }

            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(_servers.HomeDirectory, name)));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(local + ".back"));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(half));
            Assert.Contains("STOR /" + name, commands);
            // 226 is the FTP reply for a completed transfer on the data connection.
            Assert.Contains(responses, response => response.StartsWith("226"));
            // The largest progress value equals the file size, which is reached at least by the
            // full download.
            Assert.Equal(300000, progress.Max());
        }

        [Fact]
        public void TransferModeSettingsPickTheTransferTypePerFile()
        {
            var text = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            // Windows line ends make the ASCII conversion visible: a text-mode upload to this Unix
            // server stores LF only.
            File.WriteAllText(text, "a\r\nb\r\n");
            var binary = Path.ChangeExtension(text, ".bin");
            // The .bin copy has identical bytes, so only the extension decides the transfer type.
            File.Copy(text, binary);

            using (var ftp = Open())
            {
                ftp.TransferModeSettings = new TextFilesAsAscii();
                ftp.UploadFile(binary, "/" + Path.GetFileName(binary));
                ftp.UploadFile(text, "/" + Path.GetFileName(text));
                // A resume from offset 0 checks that the resume path also consults
                // TransferModeSettings and keeps a .bin file binary.
                ftp.ResumeFileUpload(binary, "/resumed-" + Path.GetFileName(binary), 0);
            }

            Assert.Equal("a\nb\n", File.ReadAllText(Path.Combine(_servers.HomeDirectory, Path.GetFileName(text))));
            Assert.Equal("a\r\nb\r\n", File.ReadAllText(Path.Combine(_servers.HomeDirectory, Path.GetFileName(binary))));
            Assert.Equal("a\r\nb\r\n", File.ReadAllText(Path.Combine(_servers.HomeDirectory, "resumed-" + Path.GetFileName(binary))));
        }

        [Fact]
        public void AbortTransferFromAnotherThreadEndsTheUpload()
        {
            // 50000000 bytes keep the upload running long enough for the first progress event to
            // arrive mid-transfer.
            var local = ServersFixture.NewLocalFile(50000000);
            using (var ftp = Open())
            {
                // The abort is called from a pool thread and waited for inside the progress
                // handler, so it happens while the upload is held in that event.
                ftp.TransferProgressChanged += (sender, e) => Task.Run(() => ftp.AbortTransfer()).Wait();
                Assert.Throws<OperationAbortedException>(() => ftp.UploadFile(local, "/" + Path.GetFileName(local)));
            }
        }

        [Fact]
        public void UploadsToAPhoneInParts()
        {
            var local = ServersFixture.NewLocalFile(1200000);
            var remote = "/" + Path.GetFileName(local);
            var half = ServersFixture.NewLocalFile(2000000);
            var totals = new List<long>();

            using (var ftp = Open())
            {
                ftp.MobileProgressChanged += (sender, e) => totals.Add(e.BytesTransferred);
                // A larger 2000000-byte file is uploaded first, so the mobile upload has to
                // replace longer existing content; the byte comparison below fails if any of it is
                // left behind.
                ftp.UploadFile(half, remote);
                ftp.UploadMobileFile(local, remote);
                // Progress comes once per 512000-byte part: 512000, then 1024000, then the last
                // 176000 bytes reach 1200000.
                Assert.Equal(new long[] { 512000, 1024000, 1200000 }, totals);
                Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(_servers.HomeDirectory, remote.TrimStart('/'))));

                // Now half holds the first 600000 bytes, so after its upload the remote file ends
                // exactly at the offset passed to the resume.
                File.WriteAllBytes(half, File.ReadAllBytes(local).Take(600000).ToArray());
                ftp.UploadFile(half, remote);
                ftp.ResumeMobileFileUpload(local, remote, 600000);
                Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(_servers.HomeDirectory, remote.TrimStart('/'))));
                // A zero-byte upload must still leave an empty remote file; this is checked after
                // the connection is disposed.
                ftp.UploadMobileFile(ServersFixture.NewLocalFile(0), remote);
            }

            Assert.Empty(File.ReadAllBytes(Path.Combine(_servers.HomeDirectory, remote.TrimStart('/'))));
        }

        [Fact]
        public void ManagesFilesAndDirectories()
        {
            var local = ServersFixture.NewLocalFile(10);
            var modified = new DateTime(2021, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            using (var ftp = Open())
            {
                // Directories are created parent first, one call per level.
                ftp.CreateDirectory("/manage");
                ftp.CreateDirectory("/manage/tree");
                ftp.CreateDirectory("/manage/tree/inner");
                ftp.CreateDirectory("/manage/empty");
                ftp.UploadFile(local, "/manage/tree/inner/a.bin");
                ftp.UploadFile(local, "/manage/b.bin");
                ftp.Rename("/manage/b.bin", "/manage/c.bin");
                ftp.Move("/manage/c.bin", "/manage/tree/c.bin");
                ftp.SetFileLastModifiedDateTime("/manage/tree/c.bin", modified);
                // The item passed in comes from a listing of its folder; octal 600 gives read and
                // write to the owner only.
                ftp.SetUnixFilePermissions(ftp.GetDirectoryListing("/manage/tree").Single(item => item.Name == "c.bin"), new UnixFilePermissions(Convert.ToInt32("600", 8)));
                ftp.ChangeWorkingDirectory("/manage/tree");
                var moved = (FileSystemItem)Listed(ftp, "c.bin");
                Assert.Equal(modified, moved.ModifiedTime.Value.ToUniversalTime());
                Assert.Equal("600", moved.Permissions.GetPermissionsString());
                ftp.DeleteFile("/manage/tree/c.bin");
                ftp.DeleteDirectory("/manage/empty");
                ftp.ChangeWorkingDirectory("/");
                // The recursive delete removes tree together with inner and a.bin; with empty
                // already deleted, /manage then lists nothing.
                ftp.DeleteDirectoryRecursively("/manage/tree");
                Assert.Empty(ftp.GetDirectoryListing("/manage"));
            }
        }

        [Fact]
        public void CopiesToAnotherServer()
        {
            var local = ServersFixture.NewLocalFile(200000);
            // Two connections to the same server act as source and destination, so the copy shows
            // up in the same home directory.
            using (var source = Open())
            using (var destination = Open())
            {
                source.UploadFile(local, "/fxp-source.bin");
                source.CopyToAnotherServer(destination, "/fxp-source.bin", "/fxp-copy.bin");
            }

            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(_servers.HomeDirectory, "fxp-copy.bin")));
        }

        [Fact]
        public void ChecksCrcAndAppend()
        {
            var local = ServersFixture.NewLocalFile(70000);
            using (var ftp = Open())
            {
                ftp.UploadFile(local, "/crc.bin");
                Assert.True(ftp.IsCrcChecksumSupported());
                // The same bytes must give the same checksum on both sides, so the remote value is
                // compared with the one computed locally.
                Assert.Equal(ftp.GetLocalCrcChecksum(local), ftp.GetRemoteCrcChecksum("/crc.bin"));
                Assert.True(ftp.IsAppendSupported());
            }
        }

        [Fact]
        public void KeepsTheConnectionAndSwitchesModes()
        {
            var wrong = ServersFixture.Settings(ServersFixture.FtpPort);
            wrong.Password = "wrong";
            var local = ServersFixture.NewLocalFile(1000);
            // The component starts with a wrong password and the update replaces the settings
            // before connecting, so the login below succeeds only if OpenConnection uses the new
            // settings.
            using (var ftp = ComponentFactory.Instance.CreateFtpComponent(wrong))
            {
                ftp.UpdateFtpConnectionSettings(ServersFixture.Settings(ServersFixture.FtpPort));
                ftp.TimeOut = 2;
                Assert.Equal(2, ftp.TimeOut);
                ftp.OpenConnection();
                ftp.KeepAlive();
                Assert.True(ftp.IsConnectionOpen());
                Assert.True(ftp.IsFtpReady());
                // Right after connecting, the component reports that it is not in passive mode.
                Assert.False(ftp.IsToUsePassiveMode());
                foreach (var mode in new[] { FtpMode.Active, FtpMode.Passive })
                {
                    ftp.SetFtpMode(mode);
                    ftp.UploadFile(local, "/mode.bin");
                    // local + mode appends the enum name, such as "Active", so each mode downloads
                    // to its own file.
                    ftp.DownloadFile("/mode.bin", local + mode);
                    Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(local + mode));
                }

                ftp.CloseConnection();
                Assert.False(ftp.IsConnectionOpen());
            }
        }

        private class TextFilesAsAscii : ITransferModeSettings
        {
            public TransferModes GetTransferMode(string filePath)
            {
                // EndsWith here is case-sensitive, so "a.TXT" goes as binary.
                return filePath.EndsWith(".txt") ? TransferModes.Ascii : TransferModes.Binary;
            }
        }
    }
}
