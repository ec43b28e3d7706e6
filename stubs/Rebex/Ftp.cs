// Stand-in for Rebex's libraries (they need a paid licence): the FTP and FTP over TLS client that
// RebexFtpComponent calls, written from its callers; the protocol work is handed on to FluentFTP.
namespace Rebex.Net
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Hashing;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using FluentFTP;
    using FluentFTP.Exceptions;
    using FluentFTP.Proxy.SyncProxy;
    using Rebex.IO;
    using Rebex.Security.Certificates;

    public enum SslMode
    {
        Explicit,
        Implicit
    }

    [Flags]
    public enum TlsCipherSuite : long
    {
        All = -1L
    }

    public enum FtpTransferType
    {
        Binary,
        Ascii
    }

    public enum FtpState
    {
        Disconnected,
        Ready,
        Sending,
        Reading
    }

    [Flags]
    public enum FtpExtensions
    {
        None = 0,
        MachineProcessingList = 1
    }

    public enum FtpChecksumType
    {
        Crc32
    }

    [Flags]
    public enum FtpItemPermissions
    {
        None = 0
    }

    public class FtpSettings
    {
        public FtpSettings()
        {
            SslAllowedSuites = TlsCipherSuite.All;
        }

        public bool ForceListHiddenFiles { get; set; }

        /// <summary>
        /// This stub stores the value but never passes it to the FluentFTP client, so it does not
        /// limit the cipher suites. Rebex negotiates only the suites allowed here.
        /// </summary>
        public TlsCipherSuite SslAllowedSuites { get; set; }
    }

    public class FtpItem : FileSystemItem
    {
        public FtpItemPermissions? Permissions { get; set; }

        public string SymlinkPath { get; set; }
    }

    public class FtpItemCollection : FileSystemItemCollection
    {
    }

    public class FtpTransferProgressChangedEventArgs : EventArgs
    {
        public FtpTransferProgressChangedEventArgs(long bytesTransferred)
        {
            BytesTransferred = bytesTransferred;
        }

        public long BytesTransferred { get; private set; }
    }

    public class FtpCommandSentEventArgs : EventArgs
    {
        public FtpCommandSentEventArgs(string command)
        {
            Command = command;
        }

        public string Command { get; private set; }
    }

    public class FtpResponseReadEventArgs : EventArgs
    {
        public FtpResponseReadEventArgs(string response)
        {
            Response = response;
        }

        public string Response { get; private set; }
    }

    public class SslCertificateValidationEventArgs : EventArgs
    {
        public SslCertificateValidationEventArgs(string serverName, CertificateChain certificateChain)
        {
            ServerName = serverName;
            CertificateChain = certificateChain;
        }

        public string ServerName { get; private set; }

        public CertificateChain CertificateChain { get; private set; }

        public bool IsAccepted { get; private set; }

        public void Accept()
        {
            IsAccepted = true;
        }

        public void Reject()
        {
            IsAccepted = false;
        }
    }

    public interface IFtp
    {
        FileSystemItem GetInfo(string path, bool failIfNotFound);
    }

    public class Ftp : IFtp, IDisposable
    {
        private FtpClient _client;
        private FtpReply _lastReply;
        private FtpState _state = FtpState.Ready;
        private bool _passive = true;
        private bool _certificateRejected;
        private volatile bool _abortRequested;

        public Ftp()
        {
            Settings = new FtpSettings();
            Proxy = new FtpProxy();
            Timeout = 60000;
            EnabledExtensions = FtpExtensions.MachineProcessingList;
        }

        public event EventHandler<FtpTransferProgressChangedEventArgs> TransferProgressChanged;

        public event EventHandler<FtpCommandSentEventArgs> CommandSent;

        public event EventHandler<FtpResponseReadEventArgs> ResponseRead;

        public event EventHandler<SslCertificateValidationEventArgs> ValidatingCertificate;

        public FtpSettings Settings { get; private set; }

        public FtpProxy Proxy { get; set; }

        /// <summary>
        /// This stub applies the value to the client only in Connect and when Passive is set, so
        /// changing it on a connected instance has no effect until then. In Rebex, the new timeout
        /// governs the next operations.
        /// </summary>
        public int Timeout { get; set; }

        public FtpTransferType TransferType { get; set; }

        public FtpExtensions EnabledExtensions { get; set; }

        public bool Passive
        {
            get
            {
                return _passive;
            }
            set
            {
                _passive = value;
                ApplySettings();
            }
        }

        public FtpState State
        {
            get { return _client != null && _client.IsConnected ? _state : FtpState.Disconnected; }
        }

        /// <summary>
        /// Only Transfer sets Sending or Reading, so this stub reports busy during file transfers
        /// alone. Rebex's IsBusy is true while any operation is in progress.
        /// </summary>
        public bool IsBusy
        {
            get { return State == FtpState.Sending || State == FtpState.Reading; }
        }

        public ConnectionState GetConnectionState()
        {
            return new ConnectionState(_client != null && _client.IsConnected);
        }

        public void Connect(string host, int port)
        {
            Connect(host, port, FtpEncryptionMode.None);
        }

        public void Connect(string host, int port, SslMode sslMode)
        {
            Connect(host, port, sslMode == SslMode.Implicit ? FtpEncryptionMode.Implicit : FtpEncryptionMode.Explicit);
        }

        private void Connect(string host, int port, FtpEncryptionMode encryptionMode)
        {
            DisposeClient();
            _client = CreateClient(host, port);
            _client.Credentials = null;
            _client.Config.LogUserName = true;
            _client.Config.LogPassword = true;
            _client.Config.TimeConversion = FtpDate.LocalTime;
            _client.Config.SanitizeTraversal = false;
            _client.Config.EncryptionMode = encryptionMode;
            _client.ValidateCertificate += (control, e) => OnValidateCertificate(host, e);
            _client.LegacyLogger = OnLog;
            _certificateRejected = false;
            ApplySettings();
            Run(() =>
            {
                try
                {
                    if (IsDirect)
                    {
                        Dns.GetHostAddresses(host);
                    }

                    _client.Connect();
                }
                catch (FtpCommandException ex) when (ex.CompletionCode == "530" && _client.IsConnected)
                {
                    // FluentFTP ends its connect with a PWD, which the server answers only after the login.
                }
            });
        }

        private bool IsDirect
        {
            get { return Proxy == null || Proxy.ProxyType == ProxyType.None; }
        }

        private FtpClient CreateClient(string host, int port)
        {
            if (IsDirect)
            {
                return new FtpClient(host, port);
            }

            var profile = new FtpProxyProfile
            {
                ProxyHost = Proxy.Host,
                ProxyPort = Proxy.Port,
                ProxyCredentials = Proxy.Credentials,
                FtpHost = host,
                FtpPort = port
            };
            switch (Proxy.ProxyType)
            {
                case ProxyType.Socks4:
                    return new Socks4Client(profile);
                case ProxyType.Socks5:
                    return new FtpClientSocks5Proxy(profile);
                default:
                    return new FtpClientHttp11Proxy(profile);
            }
        }

        private class Socks4Client : FtpClientSocks4Proxy
        {
            public Socks4Client(FtpProxyProfile profile)
                : base(profile)
            {
            }

            // FluentFTP reads 2 of the 8 bytes that a SOCKS4 server answers on a data connection: skip the rest.
            protected override void Connect(FtpSocketStream stream, string host, int port, FtpIpVersion ipVersions)
            {
                base.Connect(stream, host, port, ipVersions);
                stream.ReadExactly(new byte[6], 0, 6);
            }
        }

        private void ApplySettings()
        {
            if (_client == null)
            {
                return;
            }

            _client.Config.ConnectTimeout = Timeout;
            _client.Config.ReadTimeout = Timeout;
            _client.Config.DataConnectionConnectTimeout = Timeout;
            _client.Config.DataConnectionReadTimeout = Timeout;
            _client.Config.DataConnectionType = _passive ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive;
        }

        private void OnValidateCertificate(string host, FtpSslValidationEventArgs e)
        {
            var args = new SslCertificateValidationEventArgs(host, new CertificateChain(new X509Certificate2(e.Certificate), e.Chain));
            var handler = ValidatingCertificate;
            if (handler == null)
            {
                // With no handler, this stub accepts any server certificate. Rebex instead
                // validates the chain itself by default and fails the connection when the
                // certificate is invalid.
                args.Accept();
            }
            else
            {
                handler(this, args);
            }

            e.Accept = args.IsAccepted;
            _certificateRejected = !args.IsAccepted;
        }

        private void OnLog(FtpTraceLevel level, string message)
        {
            var text = message.Trim();
            if (text.StartsWith("Command:", StringComparison.Ordinal))
            {
                var command = text.Substring("Command:".Length).Trim();
                CommandSent?.Invoke(this, new FtpCommandSentEventArgs(command.StartsWith("PASS ", StringComparison.Ordinal) ? "PASS ***" : command));
            }
            else if (text.StartsWith("Response:", StringComparison.Ordinal))
            {
                var response = Regex.Replace(text.Substring("Response:".Length), @"\s\[[^\]]*\]$", string.Empty).Trim();
                ResponseRead?.Invoke(this, new FtpResponseReadEventArgs(response));
            }
        }

        public void Login(string userName, string password)
        {
            Run(() =>
            {
                var reply = Execute("USER " + userName);
                if (reply.Code == 331)
                {
                    reply = Execute("PASS " + password);
                }

                ThrowOnError(reply);
                if (_client.IsEncrypted)
                {
                    ThrowOnError(Execute("PBSZ 0"));
                    ThrowOnError(Execute("PROT P"));
                }
            });
        }

        public void SendCommand(string command)
        {
            Run(() => _lastReply = _client.Execute(command));
        }

        public FtpResponse ReadResponse()
        {
            return ToResponse(_lastReply);
        }

        private FtpResponse Execute(string command)
        {
            return ToResponse(_client.Execute(command));
        }

        private static FtpResponse ToResponse(FtpReply reply)
        {
            return new FtpResponse(int.Parse(reply.Code, CultureInfo.InvariantCulture), reply.Message);
        }

        private static void ThrowOnError(FtpResponse response)
        {
            if (response.Code >= 400)
            {
                throw new FtpException(response.ToString(), NetworkSessionExceptionStatus.ProtocolError, response);
            }
        }

        public string GetCurrentDirectory()
        {
            return Run(() => _client.GetWorkingDirectory());
        }

        public void ChangeDirectory(string path)
        {
            Run(() => _client.SetWorkingDirectory(path));
        }

        public string GetSystemName()
        {
            return Run(() => Check("SYST").Description);
        }

        private FtpResponse Check(string command)
        {
            var response = Execute(command);
            ThrowOnError(response);
            return response;
        }

        public void KeepAlive()
        {
            Run(() => Check("NOOP"));
        }

        public void Site(string command)
        {
            Run(() => Check("SITE " + command));
        }

        public void CreateDirectory(string path)
        {
            Run(() => Check("MKD " + path));
        }

        public void RemoveDirectory(string path)
        {
            Run(() => Check("RMD " + path));
        }

        public void DeleteFile(string path)
        {
            Run(() => Check("DELE " + path));
        }

        public void Rename(string fromPath, string toPath)
        {
            Run(() =>
            {
                Check("RNFR " + fromPath);
                return Check("RNTO " + toPath);
            });
        }

        public void Delete(string path, TraversalMode traversalMode)
        {
            Run(() => Delete(path, _client.FileExists(path), traversalMode));
        }

        private void Delete(string path, bool isFile, TraversalMode traversalMode)
        {
            if (isFile)
            {
                Check("DELE " + path);
                return;
            }

            if (traversalMode == TraversalMode.Recursive)
            {
                foreach (var item in _client.GetListing(path, FtpListOption.AllFiles).Where(item => item.Name != "." && item.Name != ".."))
                {
                    Delete(item.FullName, item.Type != FtpObjectType.Directory, traversalMode);
                }
            }

            Check("RMD " + path);
        }

        public bool FileExists(string path)
        {
            return Run(() => _client.FileExists(path));
        }

        public bool DirectoryExists(string path)
        {
            return Run(() => _client.DirectoryExists(path));
        }

        public long GetFileLength(string path)
        {
            return Run(() => long.Parse(Check("SIZE " + path).Description, CultureInfo.InvariantCulture));
        }

        public DateTime GetFileDateTime(string path)
        {
            return Run(() =>
            {
                var time = DateTime.ParseExact(Check("MDTM " + path).Description.Substring(0, 14), "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                return time.ToLocalTime();
            });
        }

        public void SetFileDateTime(string path, DateTime dateTime)
        {
            Run(() => Check(string.Format(CultureInfo.InvariantCulture, "MFMT {0:yyyyMMddHHmmss} {1}", dateTime.ToUniversalTime(), path)));
        }

        public FtpItemCollection GetList()
        {
            return Run(() =>
            {
                var options = FtpListOption.Modify | FtpListOption.Size;
                if (Settings.ForceListHiddenFiles)
                {
                    options |= FtpListOption.AllFiles;
                }

                if ((EnabledExtensions & FtpExtensions.MachineProcessingList) == 0)
                {
                    options |= FtpListOption.ForceList;
                }

                var items = new FtpItemCollection();
                items.AddRange(_client.GetListing(_client.GetWorkingDirectory(), options)
                    .Where(item => item.Name != "." && item.Name != "..").Select(ToFtpItem));
                return items;
            });
        }

        FileSystemItem IFtp.GetInfo(string path, bool failIfNotFound)
        {
            return Run(() =>
            {
                var isDirectory = _client.DirectoryExists(path);
                if (!isDirectory && !_client.FileExists(path))
                {
                    if (failIfNotFound)
                    {
                        throw new FtpException("File or directory not found.", NetworkSessionExceptionStatus.ProtocolError);
                    }

                    return null;
                }

                // This stub fills only Name and IsDirectory and leaves length and times unset.
                // Rebex's GetInfo also returns the item's size and modification time.
                return new FtpItem { Name = path.Substring(path.LastIndexOf('/') + 1), IsDirectory = isDirectory };
            });
        }

        private static FtpItem ToFtpItem(FtpListItem item)
        {
            return new FtpItem
            {
                Name = item.Name,
                IsDirectory = item.Type == FtpObjectType.Directory,
                IsLink = item.Type == FtpObjectType.Link,
                SymlinkPath = item.Type == FtpObjectType.Link ? item.LinkTarget ?? item.FullName : null,
                Length = item.Size < 0 ? 0 : item.Size,
                Modified = item.Modified == DateTime.MinValue ? (DateTime?)null : item.Modified,
                CreationTime = item.Created == DateTime.MinValue ? (DateTime?)null : item.Created,
                Permissions = item.Chmod > 0
                    ? (FtpItemPermissions)Convert.ToInt32(item.Chmod.ToString(CultureInfo.InvariantCulture), 8)
                    : (FtpItemPermissions?)null
            };
        }

        public long PutFile(Stream sourceStream, string remotePath)
        {
            return PutFile(sourceStream, remotePath, 0, -1);
        }

        public long PutFile(Stream sourceStream, string remotePath, long remoteOffset, long length)
        {
            return Transfer(FtpState.Sending,
                () => remoteOffset > 0 ? _client.OpenAppend(remotePath, DataType, false) : _client.OpenWrite(remotePath, DataType, false),
                remote => Copy(sourceStream, remote, length));
        }

        public long AppendFile(Stream sourceStream, string remotePath, long length)
        {
            return Transfer(FtpState.Sending,
                () => _client.OpenAppend(remotePath, DataType, false),
                remote => Copy(sourceStream, remote, length));
        }

        public long GetFile(string remotePath, string localPath)
        {
            return GetFile(remotePath, localPath, 0, 0);
        }

        public long GetFile(string remotePath, string localPath, long remoteOffset, long localOffset)
        {
            using (var local = new FileStream(localPath, localOffset == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write))
            {
                local.Seek(localOffset, SeekOrigin.Begin);
                return Transfer(FtpState.Reading,
                    () => _client.OpenRead(remotePath, DataType, remoteOffset, false),
                    remote => Copy(remote, local, -1));
            }
        }

        private FtpDataType DataType
        {
            get { return TransferType == FtpTransferType.Ascii ? FtpDataType.ASCII : FtpDataType.Binary; }
        }

        private long Transfer(FtpState state, Func<Stream> open, Func<Stream, long> copy)
        {
            return Run(() =>
            {
                _abortRequested = false;
                _state = state;
                try
                {
                    var remote = open();
                    long total;
                    try
                    {
                        total = copy(remote);
                    }
                    catch (Exception)
                    {
                        CloseQuietly(remote);
                        throw;
                    }

                    remote.Close();
                    ThrowOnError(ToResponse(_client.GetReply()));

                    return total;
                }
                finally
                {
                    _state = FtpState.Ready;
                }
            });
        }

        private void CloseQuietly(Stream stream)
        {
            try
            {
                stream.Close();
                _client.GetReply();
            }
            catch (Exception)
            {
            }
        }

        private long Copy(Stream source, Stream target, long length)
        {
            return StreamCopier.Copy(source, target, length, () => _abortRequested,
                total => TransferProgressChanged?.Invoke(this, new FtpTransferProgressChangedEventArgs(total)));
        }

        public void Abort()
        {
            _abortRequested = true;
        }

        public void Flush(int timeout)
        {
            _state = FtpState.Ready;
        }

        public void CopyToAnotherServer(Ftp destination, string sourcePath, string destinationPath)
        {
            Run(() =>
            {
                var type = TransferType == FtpTransferType.Ascii ? "TYPE A" : "TYPE I";
                Check(type);
                destination.Check(type);
                var pasv = destination.Check("PASV").Description;
                var address = pasv.Substring(pasv.IndexOf('(') + 1).Split(')')[0];
                Check("PORT " + address);
                var store = Task.Run(() => destination.Execute("STOR " + destinationPath));
                ThrowOnError(Execute("RETR " + sourcePath));
                ThrowOnError(store.Result);
                ThrowOnError(ToResponse(_client.GetReply()));
                ThrowOnError(ToResponse(destination._client.GetReply()));
            });
        }

        public IList<FtpChecksumType> GetSupportedChecksumTypes()
        {
            return Run(() => (_client.HashAlgorithms & FtpHashAlgorithm.CRC) != 0 || _client.HasFeature(FtpCapability.XCRC)
                ? new List<FtpChecksumType> { FtpChecksumType.Crc32 }
                : new List<FtpChecksumType>());
        }

        public string GetRemoteChecksum(FtpChecksumType type, string path)
        {
            return Run(() => uint.Parse(_client.GetChecksum(path, FtpHashAlgorithm.CRC).Value, NumberStyles.HexNumber).ToString("X8"));
        }

        public static string CalculateLocalChecksum(FtpChecksumType type, string path)
        {
            return Crc32.HashToUInt32(File.ReadAllBytes(path)).ToString("X8");
        }

        public void Disconnect()
        {
            Run(() => _client.Disconnect());
        }

        public void Dispose()
        {
            DisposeClient();
        }

        private void DisposeClient()
        {
            try
            {
                _client?.Dispose();
            }
            catch (Exception)
            {
            }

            _client = null;
        }

        private T Run<T>(Func<T> action)
        {
            try
            {
                if (_client == null)
                {
                    throw new InvalidOperationException("Not connected to the server.");
                }

                return action();
            }
            catch (FtpCommandException ex)
            {
                throw new FtpException(ex.Message, NetworkSessionExceptionStatus.ProtocolError,
                    new FtpResponse(int.Parse(ex.CompletionCode, CultureInfo.InvariantCulture), ex.Message), ex);
            }
            catch (OperationCanceledException ex)
            {
                throw new FtpException(ex.Message, NetworkSessionExceptionStatus.OperationAborted, null, ex);
            }
            catch (AuthenticationException ex)
            {
                throw new TlsException(_certificateRejected
                    ? "Server certificate was rejected by the verifier because of other problem."
                    : ex.Message, ex);
            }
            catch (SocketException ex)
            {
                throw ToFtpException(ex);
            }
            catch (TimeoutException ex)
            {
                throw new FtpException(ex.Message, NetworkSessionExceptionStatus.Timeout, null, ex);
            }
            catch (IOException ex)
            {
                var socketException = ex.InnerException as SocketException;
                throw socketException != null ? ToFtpException(socketException) : new FtpException(ex.Message, NetworkSessionExceptionStatus.ConnectionClosed, null, ex);
            }
            catch (FluentFTP.Exceptions.FtpException ex)
            {
                throw ex.InnerException is SocketException ? ToFtpException((SocketException)ex.InnerException) : new FtpException(ex.Message, NetworkSessionExceptionStatus.ProtocolError, null, ex);
            }
        }

        private void Run(Action action)
        {
            Run(() =>
            {
                action();
                return 0;
            });
        }

        private static FtpException ToFtpException(SocketException ex)
        {
            switch (ex.SocketErrorCode)
            {
                case SocketError.HostNotFound:
                case SocketError.TryAgain:
                case SocketError.NoData:
                    return new FtpException(ex.Message, NetworkSessionExceptionStatus.NameResolutionFailure, null, ex);
                case SocketError.TimedOut:
                    return new FtpException(ex.Message, NetworkSessionExceptionStatus.ConnectionTimeout, null, ex);
                default:
                    return new FtpException(ex.Message, NetworkSessionExceptionStatus.ConnectFailure, null, ex);
            }
        }
    }
}
