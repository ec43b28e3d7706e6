/*
 * Runs one round trip per protocol against the shared test servers. Each test creates its
 * component through ComponentFactory, accepts any certificate or fingerprint, and hands the
 * component to RoundTrip. RoundTrip uploads a 100000-byte file, finds it in the listing, downloads
 * it and checks the size and bytes.
 */
namespace RebexFtpComponent.Tests
{
    using System.IO;
    using System.Linq;
    using FtpTransferCore.FtpComponentContract;
    using FtpTransferCore.FtpComponentContract.Enums;
    using Xunit;

    /// <summary>
    ///   Each component type, created through ComponentFactory as the host does, connects, uploads, lists
    ///   and downloads a file.
    /// </summary>
    [Collection("Servers")]
    public class ComponentTests
    {
        [Fact]
        public void FtpComponentTransfersAFile()
        {
            using (var ftp = ComponentFactory.Instance.CreateFtpComponent(ServersFixture.Settings(ServersFixture.FtpPort)))
            {
                RoundTrip(ftp);
            }
        }

        [Fact]
        public void FtpsComponentTransfersAFileOverExplicitTls()
        {
            var settings = ServersFixture.Settings(ServersFixture.FtpPort);
            // Explicit mode upgrades the plain control connection to TLS, so FTPS runs against the
            // same FtpPort as plain FTP.
            settings.SslMode = SslMode.Explicit;
            using (var ftps = ComponentFactory.Instance.CreateFtpsComponent(settings))
            {
                ftps.ValidatingCertificate += (sender, e) => e.IsAccepted = true;
                RoundTrip(ftps);
            }
        }

        [Fact]
        public void SftpComponentTransfersAFile()
        {
            using (var sftp = ComponentFactory.Instance.CreateSftpComponent(ServersFixture.Settings(ServersFixture.SftpPort)))
            {
                sftp.ValidateFingerprint += (sender, e) => e.Accept = true;
                RoundTrip(sftp);
            }
        }

        internal static void RoundTrip(IFtpComponent component)
        {
            var local = ServersFixture.NewLocalFile(100000);
            var name = Path.GetFileName(local);
            component.OpenConnection();
            // The upload goes to the root, while the listing below reads the current directory;
            // the test relies on the two being the same right after connecting.
            var remote = component.RootDirectory.TrimEnd('/') + "/" + name;

            component.UploadFile(local, remote);
            var listed = component.GetDirectoryListing(component.GetCurrentDirectory()).Single(item => item.Name == name);
            component.DownloadFile(remote, local + ".back");
            component.CloseConnection();

            Assert.Equal(100000, listed.Size);
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(local + ".back"));
        }
    }
}
