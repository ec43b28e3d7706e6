/*
 * SFTP component that adds host fingerprint approval through an event and a query for the total
 * size of a remote directory.
 */
namespace FtpTransferCore.FtpComponentContract
{
    using System;
    using FtpTransferCore.FtpComponentContract.EventArgs;

    public interface ISftpComponent : IFtpComponent
    {
        event EventHandler<SshFingerprintEventArgs> ValidateFingerprint;

        long GetDirectorySize(string remoteDirPath);
    }
}
