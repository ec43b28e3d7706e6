// Stand-in for Rebex's libraries (they need a paid licence): the SFTP client that RebexFtpComponent
// calls, written from its callers; the protocol work is handed on to SSH.NET.
namespace Rebex.Net
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using Rebex.IO;
    using Renci.SshNet;
    using Renci.SshNet.Common;
    using Renci.SshNet.Sftp;

    public enum SftpServerType
    {
        Unknown,
        Unix,
        Windows
    }

    public enum SftpTransferType
    {
        Binary,
        Ascii
    }

    public enum SftpState
    {
        Disconnected,
        Ready,
        Sending,
        Reading
    }

    [Flags]
    public enum SftpPermissions
    {
        /// <summary>
        /// Only None is named in this stub, while Rebex names each permission bit; ToSftpItem fills
        /// in the nine Unix mode bits, from others-execute as 1 up to owner-read as 256, so owner
        /// read and write with everyone else read only gives 420, octal 644.
        /// </summary>
        None = 0
    }

    public enum SshHostKeyAlgorithm
    {
        RSA
    }

    public enum SshPrivateKeyFormat
    {
    }

    public class SftpAttributes
    {
        public SftpPermissions? Permissions { get; set; }
    }

    public class SftpItem : FileSystemItem
    {
        public SftpPermissions Permissions { get; set; }
    }

    public class SftpTransferProgressChangedEventArgs : EventArgs
    {
        public SftpTransferProgressChangedEventArgs(long bytesTransferred)
        {
            BytesTransferred = bytesTransferred;
        }

        public long BytesTransferred { get; private set; }
    }

    public class SftpCommandSentEventArgs : EventArgs
    {
        public string Command { get; set; }
    }

    public class SftpResponseReadEventArgs : EventArgs
    {
        public string Response { get; set; }
    }

    public class SshFingerprintEventArgs : EventArgs
    {
        public SshFingerprintEventArgs(string fingerprint)
        {
            Fingerprint = fingerprint;
        }

        public string Fingerprint { get; private set; }

        public bool Accept { get; set; }
    }

    public class SshPrivateKey
    {
        private readonly RSA _generated;

        public SshPrivateKey(string path, string password)
        {
            Source = new PrivateKeyFile(path, string.IsNullOrEmpty(password) ? null : password);
        }

        private SshPrivateKey(RSA generated)
        {
            _generated = generated;
        }

        internal IPrivateKeySource Source { get; private set; }

        /// <summary>
        /// The algorithm argument is ignored, and an RSA key of keySize bits is always made,
        /// whereas Rebex generates a key of the requested algorithm.
        /// </summary>
        public static SshPrivateKey Generate(SshHostKeyAlgorithm algorithm, int keySize)
        {
            return new SshPrivateKey(RSA.Create(keySize));
        }

        /// <summary>
        /// Password and format are ignored here: the key is written unencrypted as PKCS#1 PEM,
        /// whereas Rebex encrypts the saved key with the password and writes it in the requested
        /// format.
        /// </summary>
        public void Save(string path, string password, SshPrivateKeyFormat format)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, _generated.ExportRSAPrivateKeyPem());
        }
    }

    public class SshSession
    {
        private readonly Func<SftpClient> _client;

        internal SshSession(Func<SftpClient> client)
        {
            _client = client;
        }

        public void KeepAlive()
        {
            _client().SendKeepAlive();
        }
    }

    public class Sftp : IDisposable
    {
        private const string _passwordRejected = "A supplied password or user name is incorrect.";
        private const string _keyRejected = "A public key corresponding to the supplied private key was not accepted by the server or the user name is incorrect.";

        private SftpClient _client;
        private string _host;
        private int _port;
        private bool _connected;
        private bool _serverKeyRejected;
        private SftpState _state = SftpState.Ready;
        private volatile bool _abortRequested;

        public Sftp()
        {
            Timeout = 60000;
            Proxy = new Proxy();
            Session = new SshSession(() => _client);
        }

        public event EventHandler<SshFingerprintEventArgs> FingerprintCheck;

        public event EventHandler<SftpTransferProgressChangedEventArgs> TransferProgressChanged;

        public event EventHandler<SftpCommandSentEventArgs> CommandSent;

        public event EventHandler<SftpResponseReadEventArgs> ResponseRead;

        public Proxy Proxy { get; set; }

        public int Timeout { get; set; }

        public SftpTransferType TransferType { get; set; }

        public SshSession Session { get; private set; }

        public SftpState State
        {
            get { return _client != null && _client.IsConnected ? _state : SftpState.Disconnected; }
        }

        public SftpServerType ServerType
        {
            get
            {
                if (_client == null || !_client.IsConnected)
                {
                    return SftpServerType.Unknown;
                }

                return Regex.IsMatch(_client.WorkingDirectory, "^/?[A-Za-z]:") ? SftpServerType.Windows : SftpServerType.Unix;
            }
        }

        public ConnectionState GetConnectionState()
        {
            return new ConnectionState(_client != null ? _client.IsConnected : _connected);
        }

        /// <summary>
        /// Unlike Rebex, where Connect sets up the SSH session and the key exchange, this only
        /// opens a socket, reads the server's first line to tell SSH from FTP, and closes it again;
        /// the real session is opened by Login on a fresh connection to the host and port kept
        /// here.
        /// </summary>
        public void Connect(string host, int port)
        {
            Run(() =>
            {
                DisposeClient();
                var socket = new ProxySocket(Proxy) { Timeout = Timeout };
                var identification = new StreamReader(socket.Connect(host, port)).ReadLine();
                socket.Close();
                if (identification != null && identification.StartsWith("220", StringComparison.Ordinal))
                {
                    throw new SftpException("Rebex SFTP does not support FTP or FTP/SSL protocol. Use Rebex FTP or FTP/SSL component instead.", NetworkSessionExceptionStatus.ProtocolError);
                }

                if (identification == null || !identification.StartsWith("SSH-", StringComparison.Ordinal))
                {
                    throw new SftpException("The server did not identify itself as an SSH server.", NetworkSessionExceptionStatus.ServerProtocolViolation);
                }

                _host = host;
                _port = port;
                _connected = true;
            });
        }

        public void Login(string userName, string password)
        {
            Login(userName, _passwordRejected, new PasswordAuthenticationMethod(userName, password));
        }

        public void Login(string userName, SshPrivateKey privateKey)
        {
            Login(userName, _keyRejected, new PrivateKeyAuthenticationMethod(userName, privateKey.Source));
        }

        public void Login(string userName, string password, SshPrivateKey privateKey)
        {
            Login(userName, _keyRejected, new PrivateKeyAuthenticationMethod(userName, privateKey.Source),
                new PasswordAuthenticationMethod(userName, password));
        }

        private void Login(string userName, string rejectedMessage, params AuthenticationMethod[] methods)
        {
            Run(() =>
            {
                var proxy = Proxy ?? new Proxy();
                var info = new ConnectionInfo(_host, _port, userName, (ProxyTypes)proxy.ProxyType, proxy.Host, proxy.Port,
                    proxy.Credentials?.UserName, proxy.Credentials?.Password, methods)
                {
                    Timeout = TimeSpan.FromMilliseconds(Timeout)
                };
                DisposeClient();
                _client = new SftpClient(info) { OperationTimeout = TimeSpan.FromMilliseconds(Timeout) };
                _client.HostKeyReceived += OnHostKeyReceived;
                _serverKeyRejected = false;
                try
                {
                    _client.Connect();
                }
                catch (SshAuthenticationException ex)
                {
                    throw new SftpException(rejectedMessage, NetworkSessionExceptionStatus.ProtocolError, SftpErrorCode.PermissionDenied, ex);
                }
                catch (SshConnectionException ex) when (_serverKeyRejected)
                {
                    throw new SftpException("The server key was rejected by the client.", NetworkSessionExceptionStatus.ProtocolError, SftpErrorCode.Failure, ex);
                }
            });
        }

        /// <summary>
        /// The host key is offered to FingerprintCheck during Login here, not during Connect as in
        /// Rebex; with no handler attached, Accept starts true and any key is trusted.
        /// </summary>
        private void OnHostKeyReceived(object sender, HostKeyEventArgs e)
        {
            var args = new SshFingerprintEventArgs(e.FingerPrintSHA256) { Accept = FingerprintCheck == null };
            FingerprintCheck?.Invoke(this, args);
            e.CanTrust = args.Accept;
            _serverKeyRejected = !args.Accept;
        }

        public string GetCurrentDirectory()
        {
            return Run(() => _client.WorkingDirectory);
        }

        public void ChangeDirectory(string path)
        {
            Run(() => _client.ChangeDirectory(path));
        }

        public FileSystemItemCollection GetList(string path)
        {
            return Run(() =>
            {
                var items = new FileSystemItemCollection();
                items.AddRange(_client.ListDirectory(path).Where(file => file.Name != "." && file.Name != "..").Select(ToSftpItem));
                return items;
            });
        }

        private static SftpItem ToSftpItem(ISftpFile file)
        {
            var permissions = new[]
            {
                file.OthersCanExecute, file.OthersCanWrite, file.OthersCanRead,
                file.GroupCanExecute, file.GroupCanWrite, file.GroupCanRead,
                file.OwnerCanExecute, file.OwnerCanWrite, file.OwnerCanRead
            }.Select((isSet, bit) => isSet ? 1 << bit : 0).Sum();
            return new SftpItem
            {
                Name = file.Name,
                IsDirectory = file.IsDirectory,
                IsLink = file.IsSymbolicLink,
                Length = file.Length,
                Modified = file.LastWriteTime,
                LastAccessTime = file.LastAccessTime,
                Permissions = (SftpPermissions)permissions
            };
        }

        public bool FileExists(string path)
        {
            return Run(() => _client.Exists(path) && !_client.Get(path).IsDirectory);
        }

        public bool DirectoryExists(string path)
        {
            return Run(() => _client.Exists(path) && _client.Get(path).IsDirectory);
        }

        public void CreateDirectory(string path)
        {
            Run(() => _client.CreateDirectory(path));
        }

        public void Rename(string fromPath, string toPath)
        {
            Run(() => _client.RenameFile(fromPath, toPath));
        }

        public void DeleteFile(string path)
        {
            Run(() => _client.DeleteFile(path));
        }

        public void Delete(string path, TraversalMode traversalMode)
        {
            Run(() => Delete(_client.Get(path), traversalMode));
        }

        private void Delete(ISftpFile file, TraversalMode traversalMode)
        {
            if (!file.IsDirectory)
            {
                _client.DeleteFile(file.FullName);
                return;
            }

            if (traversalMode == TraversalMode.Recursive)
            {
                foreach (var child in _client.ListDirectory(file.FullName).Where(f => f.Name != "." && f.Name != ".."))
                {
                    Delete(child, traversalMode);
                }
            }

            _client.DeleteDirectory(file.FullName);
        }

        public long GetFileLength(string path)
        {
            return Run(() => _client.Get(path).Length);
        }

        public DateTime GetFileDateTime(string path)
        {
            return Run(() => _client.Get(path).LastWriteTime);
        }

        public void SetFileDateTime(string path, DateTime dateTime)
        {
            Run(() => _client.SetLastWriteTime(path, dateTime));
        }

        public void SetAttributes(string path, SftpAttributes attributes)
        {
            Run(() =>
            {
                if (attributes.Permissions != null)
                {
                    var mode = Convert.ToString((int)attributes.Permissions.Value & 0x1FF, 8);
                    _client.ChangePermissions(path, short.Parse(mode, CultureInfo.InvariantCulture));
                }
            });
        }

        public void PutFile(string localPath, string remotePath)
        {
            PutFile(localPath, remotePath, 0, 0, -1);
        }

        public void PutFile(string localPath, string remotePath, long localOffset, long remoteOffset, long length)
        {
            Transfer(SftpState.Sending, () =>
            {
                using (var local = OpenLocalForUpload(localPath, localOffset))
                using (var remote = _client.Open(remotePath, remoteOffset == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write))
                {
                    remote.Seek(remoteOffset, SeekOrigin.Begin);
                    Copy(local, remote, length);
                }
            });
        }

        private Stream OpenLocalForUpload(string localPath, long localOffset)
        {
            var local = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            local.Seek(localOffset, SeekOrigin.Begin);
            if (TransferType == SftpTransferType.Binary)
            {
                return local;
            }

            using (var reader = new StreamReader(local))
            {
                return new MemoryStream(Encoding.UTF8.GetBytes(reader.ReadToEnd().Replace("\r\n", "\n")));
            }
        }

        public void GetFile(string remotePath, string localPath)
        {
            GetFile(remotePath, localPath, 0, 0, -1);
        }

        public void GetFile(string remotePath, string localPath, long remoteOffset, long localOffset, long length)
        {
            Transfer(SftpState.Reading, () =>
            {
                using (var remote = _client.Open(remotePath, FileMode.Open, FileAccess.Read))
                using (var local = new FileStream(localPath, localOffset == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write))
                {
                    remote.Seek(remoteOffset, SeekOrigin.Begin);
                    local.Seek(localOffset, SeekOrigin.Begin);
                    Copy(remote, local, length);
                }
            });
        }

        private void Transfer(SftpState state, Action transfer)
        {
            Run(() =>
            {
                _abortRequested = false;
                _state = state;
                try
                {
                    transfer();
                }
                finally
                {
                    _state = SftpState.Ready;
                }
            });
        }

        private void Copy(Stream source, Stream target, long length)
        {
            StreamCopier.Copy(source, target, length, () => _abortRequested,
                total => TransferProgressChanged?.Invoke(this, new SftpTransferProgressChangedEventArgs(total)));
        }

        public void AbortTransfer()
        {
            _abortRequested = true;
        }

        public void Disconnect()
        {
            Run(() => _client?.Disconnect());
            _connected = false;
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

        private void Run(Action action)
        {
            Run(() =>
            {
                action();
                return 0;
            });
        }

        private T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SftpPathNotFoundException ex)
            {
                throw new SftpException(ex.Message, NetworkSessionExceptionStatus.ProtocolError, SftpErrorCode.NoSuchFile, ex);
            }
            catch (SftpPermissionDeniedException ex)
            {
                throw new SftpException(ex.Message, NetworkSessionExceptionStatus.ProtocolError, SftpErrorCode.PermissionDenied, ex);
            }
            catch (SshOperationTimeoutException ex)
            {
                throw new SftpException(ex.Message, NetworkSessionExceptionStatus.Timeout, SftpErrorCode.Failure, ex);
            }
            catch (SshConnectionException ex)
            {
                throw new SftpException(ex.Message, NetworkSessionExceptionStatus.ConnectionClosed, SftpErrorCode.Failure, ex);
            }
            catch (SshException ex)
            {
                throw new SftpException(ex.Message, NetworkSessionExceptionStatus.ProtocolError, SftpErrorCode.Failure, ex);
            }
            catch (OperationCanceledException ex)
            {
                throw new SftpException(ex.Message, NetworkSessionExceptionStatus.OperationAborted, SftpErrorCode.Failure, ex);
            }
            catch (ProxySocketException ex)
            {
                var resolution = (ex.InnerException as SocketException)?.SocketErrorCode == SocketError.HostNotFound;
                throw new SftpException(ex.Message, resolution ? NetworkSessionExceptionStatus.NameResolutionFailure
                    : ex.Status == ProxySocketExceptionStatus.Timeout ? NetworkSessionExceptionStatus.ConnectionTimeout
                    : NetworkSessionExceptionStatus.ConnectFailure, SftpErrorCode.Failure, ex);
            }
            catch (SocketException ex)
            {
                throw new SftpException(ex.Message, NetworkSessionExceptionStatus.ConnectFailure, SftpErrorCode.Failure, ex);
            }
        }
    }
}
