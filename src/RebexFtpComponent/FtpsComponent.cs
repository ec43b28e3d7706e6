/*
 * Turns the Rebex FTP client held by the base class into an FTPS component. Construction
 * subscribes to the client's certificate-validation event and removes a fixed set of cipher suites
 * from those allowed. Connect opens the connection in implicit or explicit TLS mode, as the
 * settings choose. During the handshake each server certificate is summarised through
 * RebexCertificateHelper into ValidatingCertificateEventArgs and passed to subscribers of
 * ValidatingCertificate, and their IsAccepted answer decides whether the client accepts or rejects
 * it. Dispose, which the finalizer also calls, unhooks the handler and disposes the client.
 */
namespace RebexFtpComponent
{
    using FtpTransferCore.FtpComponentContract;
    using FtpTransferCore.FtpComponentContract.Enums;
    using FtpTransferCore.FtpComponentContract.EventArgs;
    using Rebex.Net;
    using System;

    public sealed class FtpsComponent : FtpComponent, IFtpsComponent
    {
        private const TlsCipherSuite AesCngCipherSuites = (TlsCipherSuite)0x000FFC0000000000L;

        public event EventHandler<ValidatingCertificateEventArgs> ValidatingCertificate;

        public FtpsComponent(IFtpConnectionSettings settings)
            : base(settings)
        {
            this._ftp.ValidatingCertificate += OnValidatingCertificate;

            DisableAes_CngCiphers();
        }

        private void DisableAes_CngCiphers()
        {
            // AND with the complement clears exactly the mask's bits, so every other suite the
            // settings allowed stays allowed, and a suite that was already disallowed stays
            // disallowed.
            _ftp.Settings.SslAllowedSuites = _ftp.Settings.SslAllowedSuites
                & ~AesCngCipherSuites;
        }

        private void OnValidatingCertificate(object sender, SslCertificateValidationEventArgs e)
        {
            ValidatingCertificateEventArgs ev = CreateValidatingCertificateEventArgs(e);

            RaiseValidatingCertificate(ev);

            // Subscribers may set IsAccepted; when none is attached, the value the args start with
            // decides the outcome.
            if (ev.IsAccepted)
            {
                e.Accept();
            }
            else
            {
                e.Reject();
            }
        }

        private static ValidatingCertificateEventArgs CreateValidatingCertificateEventArgs(SslCertificateValidationEventArgs sslCertEventArgs)
        {
            var certificateHelper = new RebexCertificateHelper(sslCertEventArgs.ServerName, sslCertEventArgs.CertificateChain);

            return new ValidatingCertificateEventArgs()
            {
                IsCertificateValid = certificateHelper.IsCertificateValid(),
                EffectiveDate = certificateHelper.GetEffectiveDate(),
                ExpirationDate = certificateHelper.GetExpirationDate(),
                Issuer = certificateHelper.GetIssuer(),
                Owner = certificateHelper.GetOwner(),
                IsOwnerValid = certificateHelper.IsOwnerValid(),
                IsIssuerValid = certificateHelper.IsIssuerValid(),
                IsDateTimeValid = certificateHelper.IsDateTimeValid()
            };
        }

        private void RaiseValidatingCertificate(ValidatingCertificateEventArgs e)
        {
            // Copying the delegate first means a subscriber removed between the null check and the
            // call cannot lead to invoking null.
            EventHandler<ValidatingCertificateEventArgs> handler = this.ValidatingCertificate;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected override void Connect(IFtpConnectionSettings settings)
        {
            this._ftp.Connect(settings.Host, settings.Port, GetSslMode(settings));
        }

        private static Rebex.Net.SslMode GetSslMode(IFtpConnectionSettings settings)
        {
            // Any value other than Implicit, including Explicit and any unlisted value, falls
            // through to explicit mode.
            if (settings.SslMode == FtpTransferCore.FtpComponentContract.Enums.SslMode.Implicit)
            {
                return Rebex.Net.SslMode.Implicit;
            }
            else
            {
                return Rebex.Net.SslMode.Explicit;
            }
        }

        ~FtpsComponent()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (this._ftp != null)
            {
                // Removes the client's reference to this instance's handler before the client
                // itself is disposed.
                this._ftp.ValidatingCertificate -= OnValidatingCertificate;

                this._ftp.Dispose();
            }
        }
    }
}
