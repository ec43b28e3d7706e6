// Plain stand-in for Rebex's FileServer (Rebex's libraries need a paid licence, and no served package
// serves SFTP from a virtual file system): it really binds, listens on and releases its port, and keeps
// its users and keys, but it speaks no SFTP.
namespace Rebex.Net.Servers
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using Rebex.IO.FileSystem;

    public enum FileServerProtocol
    {
        Sftp
    }

    public class FileServerUser
    {
        private readonly string _password;

        public FileServerUser(string name, string password)
        {
            Name = name;
            _password = password;
        }

        public string Name { get; private set; }

        public FileSystemProvider FileSystem { get; private set; }

        public bool CheckPassword(string password)
        {
            return _password == password;
        }

        public void SetFileSystem(FileSystemProvider fileSystem, string virtualRoot)
        {
            FileSystem = fileSystem;
        }
    }

    public class FileServerUserCollection : Collection<FileServerUser>
    {
        public bool Contains(string userName)
        {
            return this.Any(user => user.Name == userName);
        }
    }

    public class FileServer
    {
        private Socket _socket;
        private int _port;

        public FileServer()
        {
            Users = new FileServerUserCollection();
            Keys = new List<SshPrivateKey>();
        }

        public FileServerUserCollection Users { get; private set; }

        public IList<SshPrivateKey> Keys { get; private set; }

        public bool IsRunning { get; private set; }

        public void Bind(int port, FileServerProtocol protocol)
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                _socket.Bind(new IPEndPoint(IPAddress.Any, port));
            }
            catch (SocketException ex)
            {
                _socket.Dispose();
                _socket = null;
                throw new InvalidOperationException(ex.Message, new WinsockException(ex.SocketErrorCode));
            }

            _port = port;
        }

        public void Start()
        {
            _socket.Listen(16);
            IsRunning = true;
        }

        public void Stop()
        {
            _socket.Dispose();
            IsRunning = false;
            Bind(_port, FileServerProtocol.Sftp);
        }

        // Carries the Winsock code as ErrorCode (10048 for a port in use), as RemotePcServer reads it; on
        // Linux a SocketException's ErrorCode is the native errno.
        private sealed class WinsockException : SocketException
        {
            public WinsockException(SocketError error)
                : base((int)error)
            {
            }

            public override int ErrorCode
            {
                get { return (int)SocketErrorCode; }
            }
        }
    }
}
