/*
 * Tests RemotePcServer through its network port and CustomFileSystemProvider through a small
 * subclass. Run gives each server test a new server, together with the port the test expects it to
 * take. That port is the first entry of Constants.RemotePcServerPorts that can be bound, found
 * before the server starts. Run then forces a collection so that the server's finalizer releases
 * the port. Listens checks a port by opening a TCP connection to it. Provider makes the base
 * class's protected file-system methods public, so ProviderWorksOnTheLocalFolder can call them
 * directly against a temporary folder.
 */
namespace RebexFtpComponent.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using FtpTransferCore;
    using Rebex.IO.FileSystem;
    using Xunit;

    /// <summary>
    ///   RemotePcServer as the host starts it, seen through its port; its CustomFileSystemProvider.
    /// </summary>
    [Collection("Servers")]
    public class RemotePcServerTests
    {
        /// <summary>
        /// The product name is passed to every server and is also part of the path where the host
        /// key is expected.
        /// </summary>
        private const string ProductName = "RemotePcServerTests";

        [Fact]
        public void ServerBindsTheFirstFreePortAndWritesItsHostKey()
        {
            var keyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalneVel Data\\" + ProductName + "\\1.0\\\\RemotePcServer.key");
            // The old key is deleted first, so the key read at the end must have been written by
            // this run.
            File.Delete(keyPath);
            // The first free port is held by a listener, so the server must skip it. Run's
            // FreePort then returns the next port, because a bind on a listening port fails.
            var taken = new TcpListener(IPAddress.Loopback, FreePort());
            taken.Start();
            Run((server, port) =>
            {
                server.StartServer();
                Assert.True(Listens(port));
            });
            taken.Stop();

            using (var key = RSA.Create())
            {
                // The key file must hold an RSA key in PEM form that is at least 2048 bits long.
                key.ImportFromPem(File.ReadAllText(keyPath));
                Assert.True(key.KeySize >= 2048);
            }
        }

        [Fact]
        public void NewPasswordOrFoldersReplaceTheUserAndStopTheServer()
        {
            // Each NewFolder call gets a new GUID parent, so the two "Docs" entries are different
            // paths with the same last name.
            var folders = new List<string> { NewFolder("Docs"), NewFolder("Docs"), "/" };
            Run((server, port) =>
            {
                // Each step starts the server again, applies the preferences, and then checks
                // whether the change stopped it.
                void Update(string password, IList<string> paths, bool keepsRunning)
                {
                    server.StartServer();
                    server.UpdateUserPreferences(password, paths);
                    Assert.Equal(keepsRunning, Listens(port));
                }

                // In order: the first preferences are new; an equal copy of the list changes
                // nothing, so the lists are compared by content; a new password stops the server;
                // repeating it does not; dropping "/" stops it; and repeating that does not.
                Update("secret", folders, false);
                Update("secret", folders.ToList(), true);
                Update("other", folders, false);
                Update("other", folders, true);
                Update("other", folders.Take(2).ToList(), false);
                Update("other", folders.Take(2).ToList(), true);
            });
        }

        [Fact]
        public void ServerListensFromStartUntilStop()
        {
            Run((server, port) =>
            {
                server.StartServer();
                Assert.True(Listens(port));
                server.StopServer();
                Assert.False(Listens(port));
            });
        }

        [Fact]
        public void ProviderWorksOnTheLocalFolder()
        {
            var folder = NewFolder("shared");
            // The provider works on the new temporary folder, and a DirectoryNode with an empty
            // name and no parent is its root.
            var fs = new Provider(folder);
            var root = new DirectoryNode(string.Empty, null);
            var sub = fs.NewDirectory(new DirectoryNode("sub", root));
            var file = fs.NewFile(new FileNode("b.txt", root));
            // Disposing the StreamWriter closes the provider's stream and flushes "hello" before
            // the length is read. StreamWriter writes UTF-8 without a BOM, so the length is 5
            // bytes.
            using (var writer = new StreamWriter(fs.Open(file, NodeContentAccess.Write)))
            {
                writer.Write("hello");
            }

            Assert.Equal(5, fs.Length(file));
            Assert.Equal("hello", new StreamReader(fs.Open(file, NodeContentAccess.Read)).ReadToEnd());
            Assert.Equal("b.txt", fs.Children(root, NodeType.File).Single().Name);
            Assert.Equal("sub", fs.Children(root, NodeType.Directory).Single().Name);
            Assert.IsType<FileNode>(fs.Child("b.txt", root));
            Assert.IsType<DirectoryNode>(fs.Child("sub", root));
            Assert.True(fs.Has(file.Path, NodeType.File));
            Assert.True(fs.Has(sub.Path, NodeType.Directory));

            // Rename returns a new node for c.txt, and the later calls must use that node because
            // the old one still names b.txt.
            var renamed = fs.Move(file, "c.txt");
            var time = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            fs.Times(renamed, new NodeTimeInfo(time, time, time));
            fs.Attributes(renamed, new NodeAttributes(FileAttributes.ReadOnly));
            // LastWriteTime is converted to UTC before the comparison, so the check holds whatever
            // DateTimeKind the provider returns.
            Assert.Equal(time, fs.Times(renamed).LastWriteTime.ToUniversalTime());
            // The read-only flag is checked on the real file on disk, not through the provider.
            Assert.True(File.GetAttributes(Path.Combine(folder, "c.txt")).HasFlag(FileAttributes.ReadOnly));

            // Both the read-only file and the directory must be removable, leaving the folder
            // empty.
            fs.Remove(renamed);
            fs.Remove(sub);
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        private static void Run(Action<RemotePcServer, int> test)
        {
            var port = FreePort();
            // The server is created and used inside a separate delegate, so no local variable in
            // Run still refers to it when GC.Collect runs.
            new Action(() => test(new RemotePcServer(ProductName, 1), port))();

            // RemotePcServer has no Dispose: the collected server frees its port.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// First throws if no listed port can be bound. The probe socket is disposed right away,
        /// which releases the port again.
        /// </summary>
        private static int FreePort()
        {
            // Binds as the stand-in does: a port bound but not listened on is free.
            return Constants.RemotePcServerPorts.First(port => Succeeds(() =>
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Bind(new IPEndPoint(IPAddress.Any, port));
                }
            }));
        }

        private static bool Listens(int port)
        {
            // A refused connection raises SocketException, which Succeeds turns into false.
            return Succeeds(() => new TcpClient(ServersFixture.Host, port).Dispose());
        }

        /// <summary>
        /// Only SocketException counts as failure; any other exception still fails the test.
        /// </summary>
        private static bool Succeeds(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name)).FullName;
        }

        /// <summary>
        /// Each member is a public one-line wrapper around a protected CustomFileSystemProvider
        /// method. NewDirectory and NewFile take the parent from the node that is passed in.
        /// </summary>
        private sealed class Provider : CustomFileSystemProvider
        {
            public Provider(string path)
                : base(path)
            {
            }

            public IEnumerable<NodeBase> Children(DirectoryNode parent, NodeType type) => GetChildren(parent, type);
            public NodeBase Child(string name, DirectoryNode parent) => GetChild(name, parent);
            public bool Has(NodePath path, NodeType type) => Exists(path, type);
            public long Length(NodeBase node) => GetLength(node);
            public Stream Open(NodeBase node, NodeContentAccess access) => GetContent(node, new NodeContentParameters(access)).Stream;
            public DirectoryNode NewDirectory(DirectoryNode child) => CreateDirectory(child.Parent, child);
            public FileNode NewFile(FileNode child) => CreateFile(child.Parent, child);
            public NodeBase Move(NodeBase node, string name) => Rename(node, name);
            public NodeBase Times(NodeBase node, NodeTimeInfo time) => SetTimeInfo(node, time);
            public NodeTimeInfo Times(NodeBase node) => GetTimeInfo(node);
            public NodeBase Attributes(NodeBase node, NodeAttributes attributes) => SetAttributes(node, attributes);
            public NodeBase Remove(NodeBase node) => Delete(node);
        }
    }
}
