/*
 * Tests the FTP and SFTP components through an FTP proxy, SOCKS proxies and HTTP proxies running
 * on the loopback address. Settings combines the fixture's target settings with a ProxySettings
 * object, and Create picks the component type. Most tests first prove that a working setup
 * succeeds and then change one credential or setting, so the exception type shows which side
 * failed: proxy or server. The transfer tests also read the proxies' log files in the fixture's
 * state directory, to prove the traffic went through the proxy.
 */
namespace RebexFtpComponent.Tests
{
    using System.IO;
    using FtpTransferCore.ClientSettings;
    using FtpTransferCore.FtpComponentContract;
    using FtpTransferCore.FtpComponentContract.Enums;
    using FtpTransferCore.FtpComponentContract.Exceptions;
    using Xunit;

    /// <summary>
    ///   FtpComponent and SftpComponent through the FTP proxy (proftpd mod_proxy), SOCKS (dante) and HTTP
    ///   CONNECT (tinyproxy) proxies on 127.0.0.1.
    /// </summary>
    [Collection("Servers")]
    public class ProxyTests
    {
        private const string ProxyUser = "proxyuser";
        private const string ProxyPassword = "proxypass";

        private readonly ServersFixture _servers;

        public ProxyTests(ServersFixture servers)
        {
            _servers = servers;
        }

        /// <summary>
        /// A null proxyPassword turns proxy authentication off. The user name is still set in that
        /// case, but authentication is marked as not required.
        /// </summary>
        private static FtpConnectionSettings Settings(int port, ProxyConnectionType type, int proxyPort, string proxyPassword)
        {
            var settings = ServersFixture.Settings(port);
            // The nested collection initializer adds four lines to the list ProxySettings already
            // holds. They log in to the proxy first, then name the target as user@host:port and
            // send the target password.
            settings.ProxySetting = new ProxySettings
            {
                ConnectionType = type,
                HostAddress = ServersFixture.Host,
                Port = proxyPort,
                IsAuthenticationRequired = proxyPassword != null,
                UserName = ProxyUser,
                Password = proxyPassword,
                ProxyLoginSequenceTemplate = { "USER %proxy_user%", "PASS %proxy_pass%", "USER %user%@%host%:%port%", "PASS %pass%" }
            };
            return settings;
        }

        private static IFtpComponent Create(bool sftp, FtpConnectionSettings settings)
        {
            if (!sftp)
            {
                return ComponentFactory.Instance.CreateFtpComponent(settings);
            }

            var component = ComponentFactory.Instance.CreateSftpComponent(settings);
            // Any server fingerprint is accepted, so the SFTP connect does not stop at host key
            // checking.
            component.ValidateFingerprint += (sender, e) => e.Accept = true;
            return component;
        }

        [Fact]
        public void FtpComponentLogsInThroughAnFtpProxy()
        {
            using (var ftp = Create(false, Settings(ServersFixture.FtpPort, ProxyConnectionType.FtpProxy, ServersFixture.FtpProxyPort, ProxyPassword)))
            {
                ComponentTests.RoundTrip(ftp);
            }

            // The proxy log names the backend address and port, which shows the session reached
            // the FTP server through the proxy.
            Assert.Contains("banner from backend 127.0.0.1:" + ServersFixture.FtpPort, File.ReadAllText(Path.Combine(_servers.StateDirectory, "proxy.log")));
        }

        [Fact]
        public void FtpProxyLoginErrorsTellTheProxyFromTheServer()
        {
            var settings = Settings(ServersFixture.FtpPort, ProxyConnectionType.FtpProxy, ServersFixture.FtpProxyPort, ProxyPassword);
            using (var ftp = Create(false, settings))
            {
                // With correct proxy credentials the check must return without throwing.
                ftp.CheckProxySettings(settings);
            }

            var wrongProxyPassword = Settings(ServersFixture.FtpPort, ProxyConnectionType.FtpProxy, ServersFixture.FtpProxyPort, "wrong");
            using (var ftp = Create(false, wrongProxyPassword))
            {
                // A wrong proxy password must fail the check, leave no connection open, and give
                // the same proxy error from OpenConnection rather than a server login error.
                Assert.Throws<WrongProxyCredentialsException>(() => ftp.CheckProxySettings(wrongProxyPassword));
                Assert.False(ftp.IsConnectionOpen());
                Assert.Throws<WrongProxyCredentialsException>(() => ftp.OpenConnection());
            }

            // Only the target server's password changes, and the proxy credentials are still
            // right, so the failure must be reported as a server login error.
            settings.Password = "wrong";
            using (var ftp = Create(false, settings))
            {
                Assert.Throws<WrongFtpCredentialsException>(() => ftp.OpenConnection());
            }
        }

        [Theory]
        [InlineData(false, ProxyConnectionType.Socks4Proxy, null)]
        [InlineData(false, ProxyConnectionType.Socks5Proxy, null)]
        [InlineData(false, ProxyConnectionType.Socks5Proxy, ProxyPassword)]
        [InlineData(false, ProxyConnectionType.HttpsProxy, ProxyPassword)]
        [InlineData(true, ProxyConnectionType.Socks4, null)]
        [InlineData(true, ProxyConnectionType.Socks5, ProxyPassword)]
        [InlineData(true, ProxyConnectionType.Http, ProxyPassword)]
        public void TransfersThroughSocksAndHttpProxies(bool sftp, ProxyConnectionType type, string proxyPassword)
        {
            // Only the Http value selects the HTTP proxy's port and log. Every other type,
            // HttpsProxy included, goes to the SOCKS port and log.
            var http = type == ProxyConnectionType.Http;
            var log = Path.Combine(_servers.StateDirectory, http ? "tinyproxy.log" : "danted.log");
            // The current log length is recorded so that later only the text appended by this test
            // is examined.
            var logLength = File.ReadAllText(log).Length;
            var port = sftp ? ServersFixture.SftpPort : ServersFixture.FtpPort;
            var settings = Settings(port, type, http ? ServersFixture.HttpProxyPort : ServersFixture.SocksProxyPort, proxyPassword);
            using (var component = Create(sftp, settings))
            {
                ComponentTests.RoundTrip(component);
            }

            // A second connection through the same proxy, with only the target password wrong,
            // must give a server credential error and not a proxy error.
            settings.Password = "wrong";
            using (var component = Create(sftp, settings))
            {
                Assert.Throws<WrongFtpCredentialsException>(() => component.OpenConnection());
            }

            var logged = File.ReadAllText(log).Substring(logLength);
            Assert.Contains((http ? "CONNECT 127.0.0.1:" : "127.0.0.1.") + port, logged);
            // The proxy user name is expected in the SOCKS log only when a proxy password was
            // given. For example, Socks5Proxy with null expects false, Socks5 with a password
            // expects true, and Http always expects false.
            Assert.Equal(proxyPassword != null && !http, logged.Contains("username%" + ProxyUser + "@"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CheckProxySettingsTellsWhatIsWrong(bool sftp)
        {
            var settings = Settings(ServersFixture.FtpPort, ProxyConnectionType.Socks5Proxy, ServersFixture.SocksProxyPort, ProxyPassword);
            using (var component = Create(sftp, settings))
            {
                component.CheckProxySettings(settings);

                // Only ProxySetting is taken from the helper, so its target port of 0 does not
                // matter; this swaps in the wrong proxy password.
                settings.ProxySetting = Settings(0, ProxyConnectionType.Socks5Proxy, ServersFixture.SocksProxyPort, "wrong").ProxySetting;
                Assert.Throws<WrongProxyCredentialsException>(() => component.CheckProxySettings(settings));

                ((ProxySettings)settings.ProxySetting).HostAddress = "not a host!";
                // The host changes on settings that still carry the wrong password, so an
                // unresolvable host must be reported ahead of the credential problem.
                Assert.Throws<WrongProxyIpException>(() => component.CheckProxySettings(settings));

                // PortBase + 99 is not among the ports the fixture starts, and authentication is
                // off, so the check must report a settings error.
                settings.ProxySetting = Settings(0, ProxyConnectionType.Socks5Proxy, ServersFixture.PortBase + 99, null).ProxySetting;
                Assert.Throws<WrongProxySettingsException>(() => component.CheckProxySettings(settings));
            }
        }

        [Fact]
        public void PassiveModeIsNeededForActiveModeBehindAProxy()
        {
            // IsToUsePassiveMode must be true only for Active mode with a proxy set: Passive mode
            // gives false, and so does a fresh ProxySettings with no values.
            var settings = Settings(ServersFixture.FtpPort, ProxyConnectionType.Socks5Proxy, ServersFixture.SocksProxyPort, null);
            settings.Mode = FtpMode.Active;
            Assert.True(Create(false, settings).IsToUsePassiveMode());

            settings.Mode = FtpMode.Passive;
            Assert.False(Create(false, settings).IsToUsePassiveMode());

            settings.Mode = FtpMode.Active;
            settings.ProxySetting = new ProxySettings();
            Assert.False(Create(false, settings).IsToUsePassiveMode());
        }
    }
}
