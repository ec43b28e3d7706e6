/*
 * Settable SFTP authentication options. A new instance uses password authentication only: the key
 * flag is off and the key path and passphrase stay null until they are set.
 */
namespace FtpTransferCore.ClientSettings
{
    public class SftpSettings : ISftpSettings
    {
        public SftpSettings()
        {
            UsePasswordAuthentication = true;
        }

        public bool UsePasswordAuthentication { get; set; }

        public bool UsePublicKeyAuthentication { get; set; }

        public string PrivateKeyLocation { get; set; }

        public string PrivateKeyPassword { get; set; }
    }
}
