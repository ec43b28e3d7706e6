// Stand-in for Rebex's libraries (they need a paid licence): proxy settings and a socket that connects
// through a SOCKS4, SOCKS5 or HTTP CONNECT proxy, written from RebexFtpComponent's callers.
namespace Rebex.Net
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    public enum ProxyType
    {
        None,
        Socks4,
        Socks5,
        HttpConnect
    }

    public enum FtpProxyType
    {
        None = ProxyType.None,
        Socks4 = ProxyType.Socks4,
        Socks5 = ProxyType.Socks5,
        HttpConnect = ProxyType.HttpConnect
    }

    public class Proxy
    {
        public Proxy()
        {
        }

        public Proxy(ProxyType proxyType, string host, int port)
        {
            ProxyType = proxyType;
            Host = host;
            Port = port;
        }

        public ProxyType ProxyType { get; private set; }

        public string Host { get; private set; }

        public int Port { get; private set; }

        public NetworkCredential Credentials { get; set; }
    }

    public class FtpProxy : Proxy
    {
        public FtpProxy()
        {
        }

        public FtpProxy(FtpProxyType proxyType, string host, int port)
            : base((ProxyType)proxyType, host, port)
        {
        }
    }

    public class ProxySocket
    {
        private readonly Proxy _proxy;
        private TcpClient _client;

        public ProxySocket(Proxy proxy)
        {
            _proxy = proxy;
            Timeout = 60000;
        }

        public int Timeout { get; set; }

        public static bool IsValidHost(string host)
        {
            return Uri.CheckHostName(host) != UriHostNameType.Unknown;
        }

        public Stream Connect(string host, int port)
        {
            var direct = _proxy == null || _proxy.ProxyType == ProxyType.None;
            try
            {
                _client = new TcpClient { ReceiveTimeout = Timeout, SendTimeout = Timeout };
                if (!_client.ConnectAsync(direct ? host : _proxy.Host, direct ? port : _proxy.Port).Wait(Timeout))
                {
                    throw new ProxySocketException("Timeout exceeded.", ProxySocketExceptionStatus.Timeout);
                }

                // A connect to the proxy's own address checks the proxy itself: SOCKS servers refuse to connect to themselves.
                var isProxyItself = !direct && host == _proxy.Host && port == _proxy.Port;
                var stream = _client.GetStream();
                switch (direct ? ProxyType.None : _proxy.ProxyType)
                {
                    case ProxyType.Socks4:
                        if (!isProxyItself)
                        {
                            Socks4(stream, host, port);
                        }

                        break;
                    case ProxyType.Socks5:
                        Socks5(stream, host, port, isProxyItself);
                        break;
                    case ProxyType.HttpConnect:
                        HttpConnect(stream, host, port);
                        break;
                }

                return stream;
            }
            catch (AggregateException ex) when (ex.InnerException is SocketException)
            {
                Close();
                throw ToProxySocketException((SocketException)ex.InnerException, direct ? host : _proxy.Host);
            }
            catch (IOException ex)
            {
                Close();
                var timedOut = (ex.InnerException as SocketException)?.SocketErrorCode == SocketError.TimedOut;
                throw new ProxySocketException(ex.Message, timedOut ? ProxySocketExceptionStatus.Timeout : ProxySocketExceptionStatus.ConnectFailure, ex);
            }
            catch (ProxySocketException)
            {
                Close();
                throw;
            }
        }

        private static ProxySocketException ToProxySocketException(SocketException ex, string host)
        {
            if (ex.SocketErrorCode == SocketError.HostNotFound || ex.SocketErrorCode == SocketError.TryAgain || ex.SocketErrorCode == SocketError.NoData)
            {
                return new ProxySocketException(string.Format("Unable to resolve host name '{0}'.", host), ProxySocketExceptionStatus.ConnectFailure, ex);
            }

            var status = ex.SocketErrorCode == SocketError.TimedOut ? ProxySocketExceptionStatus.Timeout : ProxySocketExceptionStatus.ConnectFailure;
            return new ProxySocketException(ex.Message, status, ex);
        }

        public void Close()
        {
            if (_client != null)
            {
                _client.Close();
            }
        }

        private void Socks4(Stream stream, string host, int port)
        {
            var address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            var user = _proxy.Credentials == null ? string.Empty : _proxy.Credentials.UserName;
            var request = new byte[] { 4, 1, (byte)(port >> 8), (byte)port }
                .Concat(address.GetAddressBytes()).Concat(Encoding.ASCII.GetBytes(user)).Concat(new byte[] { 0 }).ToArray();
            stream.Write(request, 0, request.Length);
            var reply = ReadExactly(stream, 8);
            if (reply[1] != 0x5A)
            {
                throw new ProxySocketException(string.Format("SOCKS4 proxy refused the connection (code {0}).", reply[1]), ProxySocketExceptionStatus.ProtocolError);
            }
        }

        private void Socks5(Stream stream, string host, int port, bool authenticateOnly)
        {
            var credentials = _proxy.Credentials;
            var greeting = credentials == null ? new byte[] { 5, 1, 0 } : new byte[] { 5, 2, 0, 2 };
            stream.Write(greeting, 0, greeting.Length);
            var method = ReadExactly(stream, 2)[1];
            if (method == 2 && credentials != null)
            {
                var user = Encoding.UTF8.GetBytes(credentials.UserName);
                var password = Encoding.UTF8.GetBytes(credentials.Password);
                var login = new byte[] { 1, (byte)user.Length }.Concat(user).Concat(new[] { (byte)password.Length }).Concat(password).ToArray();
                stream.Write(login, 0, login.Length);
                method = ReadExactly(stream, 2)[1] == 0 ? (byte)0 : (byte)0xFF;
            }

            if (method != 0)
            {
                throw new ProxySocketException("SOCKS5 proxy: Authentication failed.", ProxySocketExceptionStatus.ProtocolError);
            }

            if (authenticateOnly)
            {
                return;
            }

            var name = Encoding.ASCII.GetBytes(host);
            var request = new byte[] { 5, 1, 0, 3, (byte)name.Length }.Concat(name).Concat(new[] { (byte)(port >> 8), (byte)port }).ToArray();
            stream.Write(request, 0, request.Length);
            var reply = ReadExactly(stream, 4);
            if (reply[1] != 0)
            {
                throw new ProxySocketException(string.Format("SOCKS5 proxy refused the connection (code {0}).", reply[1]), ProxySocketExceptionStatus.ProtocolError);
            }

            var addressLength = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : ReadExactly(stream, 1)[0];
            ReadExactly(stream, addressLength + 2);
        }

        private void HttpConnect(Stream stream, string host, int port)
        {
            var request = new StringBuilder();
            request.AppendFormat("CONNECT {0}:{1} HTTP/1.1\r\nHost: {0}:{1}\r\n", host, port);
            if (_proxy.Credentials != null)
            {
                var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(_proxy.Credentials.UserName + ":" + _proxy.Credentials.Password));
                request.AppendFormat("Proxy-Authorization: Basic {0}\r\n", token);
            }

            var bytes = Encoding.ASCII.GetBytes(request.Append("\r\n").ToString());
            stream.Write(bytes, 0, bytes.Length);
            var response = new StringBuilder();
            while (!response.ToString().EndsWith("\r\n\r\n"))
            {
                response.Append((char)ReadExactly(stream, 1)[0]);
            }

            var statusLine = response.ToString().Split('\r')[0];
            if (statusLine.Split(' ')[1] == "407")
            {
                throw new ProxySocketException("HTTP proxy: Authentication failed (" + statusLine + ").", ProxySocketExceptionStatus.ProtocolError);
            }

            if (statusLine.Split(' ')[1] != "200")
            {
                throw new ProxySocketException("HTTP proxy refused the connection (" + statusLine + ").", ProxySocketExceptionStatus.ProtocolError);
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }
    }
}
