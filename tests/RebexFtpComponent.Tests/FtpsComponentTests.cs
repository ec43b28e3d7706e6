/*
 * Tests an FTPS component built by the component factory, run against the shared local servers
 * started by the fixture. Create takes the fixture's settings, overrides the host and SSL mode,
 * and records every sent command and received response in _log in the order the events fire. It
 * also hands certificate validation to a per-test callback, which decides acceptance by setting
 * IsAccepted. After the using block, each test reads _log to check the protocol exchange and the
 * captured event arguments to check certificate details. xUnit builds a new class instance per
 * test, so _log starts empty for each test.
 */
namespace RebexFtpComponent.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using FtpTransferCore.FtpComponentContract;
    using FtpTransferCore.FtpComponentContract.Enums;
    using FtpTransferCore.FtpComponentContract.EventArgs;
    using FtpTransferCore.FtpComponentContract.Exceptions;
    using Xunit;

    /// <summary>
    ///   FtpsComponent, created through ComponentFactory as the host does, against the test proftpd's mod_tls.
    /// </summary>
    [Collection("Servers")]
    public class FtpsComponentTests
    {
        private readonly ServersFixture _fixture;
        /// <summary>
        /// Commands and responses are interleaved here, so tests take the entry right after a
        /// command as the server's reply to it.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        public FtpsComponentTests(ServersFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ImplicitTlsTransfersAFileOverProtectedDataConnections()
        {
            // The callback accepts every certificate, so this test only checks the transfer and
            // the data-channel protection commands.
            using (var ftps = Create(ServersFixture.Host, ServersFixture.ImplicitFtpsPort, SslMode.Implicit, e => e.IsAccepted = true))
            {
                ComponentTests.RoundTrip(ftps);
            }

            // A 200 reply to PBSZ 0 and then to PROT P shows that the server agreed to protected
            // data connections before the round trip ran.
            Assert.StartsWith("200", _log[_log.IndexOf("PBSZ 0") + 1]);
            Assert.StartsWith("200", _log[_log.IndexOf("PROT P") + 1]);
        }

        [Fact]
        public void HostSeesTheServerCertificateBeforeTheLoginAndItsAcceptanceGoesOnToTheLogin()
        {
            // The certificate the fixture wrote into its state directory gives the dates that the
            // event must report.
            var certificate = new X509Certificate2(Path.Combine(_fixture.StateDirectory, "server.crt"));
            ValidatingCertificateEventArgs seen = null;
            using (var ftps = Create("localhost", ServersFixture.FtpPort, SslMode.Explicit, e =>
            {
                seen = e;
                // The certificate is accepted only while no USER line has been logged, so the
                // login can go ahead only if validation runs before it.
                e.IsAccepted = !_log.Exists(line => line.StartsWith("USER"));
            }))
            {
                ftps.OpenConnection();
            }

            Assert.Contains("USER " + ServersFixture.UserName, _log);
            // The expected array follows the field order used by Fields, so "localhost" is the
            // common name and "US" the country.
            Assert.Equal(new[] { "localhost", "RebexFtpComponent Tests", "-", "US", "-", "-" }, Fields(seen.Owner));
            // The issuer fields are the same as the owner fields, as for a self-issued
            // certificate.
            Assert.Equal(Fields(seen.Owner), Fields(seen.Issuer));
            Assert.Equal(certificate.NotBefore, seen.EffectiveDate);
            Assert.Equal(certificate.NotAfter, seen.ExpirationDate);
            // The issuer chain is not trusted, but the dates are current and "localhost" matches
            // the common name, so only the last two flags are true.
            Assert.Equal(new[] { false, false, true, true }, new[] { seen.IsCertificateValid, seen.IsIssuerValid, seen.IsDateTimeValid, seen.IsOwnerValid });
        }

        [Fact]
        public void WrongHostNameAndExpiredCertificateAreFlaggedAndRejectionEndsTheConnect()
        {
            // The connection uses the IP address, while the certificate names localhost, so the
            // owner check must fail.
            var byAddress = Rejected(ServersFixture.Host, ServersFixture.FtpPort);
            var expired = Rejected("127.0.0.2", ServersFixture.PortBase + 91);

            Assert.False(byAddress.IsOwnerValid);
            Assert.False(expired.IsDateTimeValid);
            // Both rejected connects share _log, and neither of them may have reached the login.
            Assert.DoesNotContain(_log, line => line.StartsWith("USER"));
        }

        [Fact]
        public void AesCngSuitesAreMaskedAndDisposeNeverThrows()
        {
            var ftps = Create("localhost", ServersFixture.FtpPort, SslMode.Explicit, e => e.IsAccepted = true);
            // Reflection reads the private _ftp field declared on FtpComponent, so the assertion
            // can inspect the underlying client after disposal.
            var ftp = (Rebex.Net.Ftp)typeof(FtpComponent).GetField("_ftp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ftps);
            ftps.OpenConnection();
            // A second Dispose and a Finalize call made through reflection must both return
            // without an exception, or the test fails.
            ftps.Dispose();
            ftps.Dispose();
            typeof(FtpsComponent).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ftps, null);

            // Every suite bit must be allowed except those in the mask.
            Assert.Equal(~0x000FFC0000000000L, (long)ftp.Settings.SslAllowedSuites);
        }

        private IFtpsComponent Create(string host, int port, SslMode sslMode, Action<ValidatingCertificateEventArgs> check)
        {
            var settings = ServersFixture.Settings(port);
            settings.Host = host;
            settings.SslMode = sslMode;
            var ftps = ComponentFactory.Instance.CreateFtpsComponent(settings);
            ftps.CommandSent += (sender, e) => _log.Add(e.Command);
            ftps.ResponseReceived += (sender, e) => _log.Add(e.Response);
            // The handler only forwards the event; whatever the callback sets on e decides
            // acceptance.
            ftps.ValidatingCertificate += (sender, e) => check(e);
            return ftps;
        }

        /// <summary>
        /// The callback never sets IsAccepted, and the connect is expected to throw
        /// SSLCertificateRejectedException; the captured arguments are returned for the caller's
        /// flag checks.
        /// </summary>
        private ValidatingCertificateEventArgs Rejected(string host, int port)
        {
            ValidatingCertificateEventArgs seen = null;
            using (var ftps = Create(host, port, SslMode.Explicit, e => seen = e))
            {
                Assert.Throws<SSLCertificateRejectedException>(() => ftps.OpenConnection());
            }

            return seen;
        }

        private static string[] Fields(IdentityInfo identity)
        {
            return new[] { identity.CommonName, identity.Organization, identity.OrganizationUnit, identity.CountryOrRegion, identity.OrganizationName, identity.EmailAddress };
        }
    }
}
