/*
 * FTP component over TLS that adds an event for validating the server certificate.
 */
namespace FtpTransferCore.FtpComponentContract
{
    using System;
    using FtpTransferCore.FtpComponentContract.EventArgs;

    public interface IFtpsComponent : IFtpComponent
    {
        event EventHandler<ValidatingCertificateEventArgs> ValidatingCertificate;
    }
}
