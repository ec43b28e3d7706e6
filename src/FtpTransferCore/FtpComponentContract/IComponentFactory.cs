/*
 * Creates a plain FTP, FTPS or SFTP component from one set of connection settings, each returned
 * through its own contract.
 */
namespace FtpTransferCore.FtpComponentContract
{
    public interface IComponentFactory
    {
        IFtpComponent CreateFtpComponent(IFtpConnectionSettings settings);

        IFtpsComponent CreateFtpsComponent(IFtpConnectionSettings settings);

        ISftpComponent CreateSftpComponent(IFtpConnectionSettings settings);
    }
}
