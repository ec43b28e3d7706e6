/*
 * Read-only view of how an SFTP login authenticates: a password flag, a public-key flag, and the
 * private key's location and passphrase.
 */
namespace FtpTransferCore.ClientSettings
{
    public interface ISftpSettings
    {
        bool UsePasswordAuthentication { get; }

        bool UsePublicKeyAuthentication { get; }

        string PrivateKeyLocation { get; }

        string PrivateKeyPassword { get; }
    }
}
