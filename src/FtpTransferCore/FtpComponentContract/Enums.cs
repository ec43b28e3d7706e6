/*
 * Enumerations for the server's OS family, the FTP data-connection mode, and explicit or implicit
 * TLS. Unknown, Unix and Windows are aliases that share the values of the longer names.
 */
namespace FtpTransferCore.FtpComponentContract.Enums
{
    public enum ServerOsName
    {
        Undefined,
        UnixBased,
        WindowsBased,
        Unknown = Undefined,
        Unix = UnixBased,
        Windows = WindowsBased
    }

    public enum FtpMode
    {
        Active,
        Passive
    }

    public enum SslMode
    {
        Explicit,
        Implicit
    }
}
