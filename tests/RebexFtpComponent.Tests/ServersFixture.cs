/*
 * Starts the local test servers through a shell script, once for every test class in the "Servers"
 * collection, and stops them in Dispose. The constructor first opens an HTTP listener on the
 * address used by ExceptionConverter's internet check. It then creates a unique state directory
 * and passes it to the script. Next it polls every expected port until all of them accept
 * connections, failing after 30 seconds or as soon as the script exits. The ports are fixed
 * offsets from PortBase: with the default 2100, FtpPort is 2121 and SftpPort 2122. Tests read
 * certificates, logs and home folders from StateDirectory.
 */
namespace RebexFtpComponent.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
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
        /// <summary>
        /// TEST_PORT_BASE moves every port at once; for example, 3000 gives FTP on 3021, SOCKS on
        /// 3081 and the internet check on 3080. A value that is not a number makes int.Parse throw.
        /// </summary>
        public static readonly int PortBase = int.Parse(Environment.GetEnvironmentVariable("TEST_PORT_BASE") ?? "2100");
        public static readonly int FtpPort = PortBase + 21;
        public static readonly int ImplicitFtpsPort = PortBase + 90;
        public static readonly int SftpPort = PortBase + 22;
        public static readonly int SftpKeyAndPasswordPort = PortBase + 23;
        public static readonly int FtpProxyPort = PortBase + 25;
        public static readonly int SocksProxyPort = PortBase + 81;
        public static readonly int HttpProxyPort = PortBase + 82;
        public const string UserName = "tester";
        public const string Password = "secret";

        private readonly Process _process;
        private readonly HttpListener _internet = new HttpListener();

        public ServersFixture()
        {
            // A local HTTP listener answers ExceptionConverter's internet check in the place of the internet.
            ExceptionConverter.InternetCheckAddress = string.Format("http://{0}:{1}/", Host, PortBase + 80);
            _internet.Prefixes.Add(ExceptionConverter.InternetCheckAddress);
            _internet.Start();
            // Only one request is awaited at a time, and AnswerInternetCheck waits for the next
            // one after answering each request.
            _internet.BeginGetContext(AnswerInternetCheck, null);
            // The directory name carries a new GUID, so separate runs never share server state or
            // log files.
            StateDirectory = Path.Combine(Path.GetTempPath(), "rebexftpcomponent-tests-" + Guid.NewGuid().ToString("N"));
            var script = Path.Combine(AppContext.BaseDirectory, "servers", "start-servers.sh");
            // The script path and the state directory are passed as separate arguments, so spaces
            // in either one are kept intact.
            _process = Process.Start(new ProcessStartInfo("bash", new[] { script, StateDirectory }));
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // The last RemotePcServerPorts entry is awaited as well, so the loop does not end
            // until something is listening on it too.
            while (!new[] { FtpPort, ImplicitFtpsPort, SftpPort, SftpKeyAndPasswordPort, FtpProxyPort, SocksProxyPort, HttpProxyPort, FtpTransferCore.Constants.RemotePcServerPorts.Last() }.All(IsListening))
            {
                // The check runs before each sleep, so a script that has exited stops the wait at
                // the next poll instead of after the full 30 seconds.
                Assert.True(DateTime.UtcNow < deadline && !_process.HasExited, "the test servers did not start");
                Thread.Sleep(200);
            }
        }

        public string StateDirectory { get; private set; }

        public string HomeDirectory
        {
            get { return Path.Combine(StateDirectory, "home", UserName); }
        }

        public static FtpConnectionSettings Settings(int port)
        {
            return new FtpConnectionSettings { Host = Host, Port = port, UserName = UserName, Password = Password };
        }

        /// <summary>
        /// Seeding Random with the size makes two files of the same size hold the same bytes, while
        /// each call still gets its own path; a size of 0 gives an empty file.
        /// </summary>
        public static string NewLocalFile(int size)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Returns true only if something accepts the TCP connection; a refused connection gives
        /// false.
        /// </summary>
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

        private void AnswerInternetCheck(IAsyncResult result)
        {
            try
            {
                // Each request is answered by closing the response with its default status, and
                // then the listener waits for the next request.
                _internet.EndGetContext(result).Response.Close();
                _internet.BeginGetContext(AnswerInternetCheck, null);
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// The listener is closed first, which ends the answer loop through the caught exceptions.
        /// Kill(true) ends the script's whole process tree, and WaitForExit blocks until the
        /// process has exited.
        /// </summary>
        public void Dispose()
        {
            _internet.Close();
            _process.Kill(true);
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// xUnit shares one ServersFixture among all classes marked [Collection("Servers")] and does
    /// not run them in parallel with each other.
    /// </summary>
    [CollectionDefinition("Servers")]
    public class ServersCollection : ICollectionFixture<ServersFixture>
    {
    }
}
