namespace RebexFtpComponent.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading;
    using FtpTransferCore.ClientSettings;
    using Xunit;

    /// <summary>
    ///   Starts the ProFTPD test servers of servers/ on 127.0.0.1 for the whole run and stops them after it.
    /// </summary>
    public sealed class ServersFixture : IDisposable
    {
        public const string Host = "127.0.0.1";
        public const int FtpPort = 2121;
        public const int ImplicitFtpsPort = 2990;
        public const int SftpPort = 2222;
        public const int SftpKeyAndPasswordPort = 2223;
        public const string UserName = "tester";
        public const string Password = "secret";

        private readonly Process _process;

        public ServersFixture()
        {
            StateDirectory = Path.Combine(Path.GetTempPath(), "rebexftpcomponent-tests-" + Guid.NewGuid().ToString("N"));
            var script = Path.Combine(AppContext.BaseDirectory, "servers", "start-servers.sh");
            _process = Process.Start(new ProcessStartInfo("bash", new[] { script, StateDirectory }));
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!new[] { FtpPort, ImplicitFtpsPort, SftpPort, SftpKeyAndPasswordPort }.All(IsListening))
            {
                Assert.True(DateTime.UtcNow < deadline && !_process.HasExited, "the test servers did not start");
                Thread.Sleep(200);
            }
        }

        public string StateDirectory { get; private set; }

        public static FtpConnectionSettings Settings(int port)
        {
            return new FtpConnectionSettings { Host = Host, Port = port, UserName = UserName, Password = Password };
        }

        public static string NewLocalFile(int size)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private static bool IsListening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(Host, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _process.Kill(true);
            _process.WaitForExit();
        }
    }

    [CollectionDefinition("Servers")]
    public class ServersCollection : ICollectionFixture<ServersFixture>
    {
    }
}
