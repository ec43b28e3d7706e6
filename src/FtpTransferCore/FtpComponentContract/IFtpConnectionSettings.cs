/*
 * Read view of the connection settings that components receive. Only Mode has a setter, which lets
 * a holder of this view switch between active and passive mode. GetProxyLoginSequence returns the
 * proxy login commands with their placeholders filled.
 */
namespace FtpTransferCore.FtpComponentContract
{
    using System.Collections.Generic;
    using FtpTransferCore.ClientSettings;
    using FtpTransferCore.FtpComponentContract.Enums;

    public interface IFtpConnectionSettings
    {
        string Host { get; }

        int Port { get; }

        string UserName { get; }

        string Password { get; }

        bool UseAnonymousCredential { get; }

        FtpMode Mode { get; set; }

        SslMode SslMode { get; }

        IProxySettings ProxySetting { get; }

        ISftpSettings SftpSettings { get; }

        IList<string> GetProxyLoginSequence();
    }
}
