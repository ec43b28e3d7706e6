/*
 * Describes the proxy that an FTP connection goes through: its kind, address and port, optional
 * credentials, and a template of login commands.
 */
namespace FtpTransferCore.ClientSettings
{
    using System.Collections.Generic;

    public enum ProxyConnectionType
    {
        None,
        FtpProxy,
        HttpsProxy,
        Socks4Proxy,
        Socks5Proxy,
        /// <summary>
        /// HTTP and Http share the value of HttpsProxy, and Socks4 and Socks5 share the values of
        /// the matching *Proxy members, so they compare equal. Enum.ToString on such a value may
        /// return either name.
        /// </summary>
        HTTP = HttpsProxy,
        Http = HttpsProxy,
        Socks4 = Socks4Proxy,
        Socks5 = Socks5Proxy
    }

    public interface IProxySettings
    {
        ProxyConnectionType ConnectionType { get; }

        string HostAddress { get; }

        int Port { get; }

        bool IsAuthenticationRequired { get; }

        string UserName { get; }

        string Password { get; }

        IList<string> ProxyLoginSequenceTemplate { get; }
    }
}
