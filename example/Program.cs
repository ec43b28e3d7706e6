/*
 * Runs either as a command-line FTP, FTPS or SFTP client or as a host for the remote-PC server. In
 * client mode, Main builds connection settings from the arguments. Create gets the matching
 * component from ComponentFactory and wires its certificate or fingerprint event to a console
 * prompt. Main then connects, optionally uploads a file to the current remote directory, lists
 * that directory, downloads the file back and compares the bytes. In serve mode, Serve runs a
 * RemotePcServer until Enter is pressed.
 */
namespace Example
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using FtpTransferCore.ClientSettings;
    using FtpTransferCore.FtpComponentContract;
    using FtpTransferCore.FtpComponentContract.EventArgs;
    using RebexFtpComponent;

    /// <summary>
    ///   Does the host application's part: creates a component through ComponentFactory, asks the user
    ///   to answer its certificate and fingerprint checks and runs its calls; or starts the remote-PC server.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Serve mode needs the password and at least one folder, so three arguments;
            // everything after the password is taken as the folder list.
            if (args.Length >= 3 && args[0] == "serve")
            {
                return Serve(args[1], args.Skip(2).ToList());
            }

            // Client mode needs protocol, host, port, user and password; an unknown protocol or
            // fewer than five arguments prints the usage and exits with code 2.
            if (args.Length < 5 || !new[] { "ftp", "ftps", "sftp" }.Contains(args[0]))
            {
                Console.Error.WriteLine("usage: ftp|ftps|sftp HOST PORT USER PASSWORD [FILE]");
                Console.Error.WriteLine("       serve PASSWORD FOLDER...");
                return 2;
            }

            // The port is parsed with the invariant culture; a non-numeric port throws
            // FormatException here, before any component exists.
            var settings = new FtpConnectionSettings
            {
                Host = args[1],
                Port = int.Parse(args[2], CultureInfo.InvariantCulture),
                UserName = args[3],
                Password = args[4]
            };

            // The using block disposes the component even when a call below throws, in which case
            // CloseConnection is skipped.
            using (var component = Create(args[0], settings))
            {
                component.OpenConnection();
                Console.WriteLine("RootDirectory: {0}", component.RootDirectory);
                Console.WriteLine("ServerOsName: {0}", component.ServerOsName);
                var directory = component.GetCurrentDirectory();
                var file = args.Length > 5 ? args[5] : null;
                // A trailing slash is trimmed before joining, so a current directory of "/" gives
                // "/a.txt" and "/home/u/" gives "/home/u/a.txt"; without a file argument both
                // paths stay null.
                var remoteFile = file == null ? null : directory.TrimEnd('/') + "/" + Path.GetFileName(file);
                if (file != null)
                {
                    component.UploadFile(file, remoteFile);
                    Console.WriteLine("Uploaded {0} to {1}", file, remoteFile);
                }

                // The listing runs after the upload, so the uploaded file appears in it.
                foreach (var item in component.GetDirectoryListing(directory))
                {
                    Console.WriteLine("{0,-32} {1,12} {2:u}", item.Name + (item.IsDirectory ? "/" : string.Empty), item.Size, item.ModifiedTime);
                }

                if (file != null)
                {
                    // The copy goes next to the local file with a ".downloaded" suffix, and both
                    // files are read whole for the comparison.
                    var copy = file + ".downloaded";
                    component.DownloadFile(remoteFile, copy);
                    Console.WriteLine("Downloaded {0} to {1}: {2}", remoteFile, copy,
                        File.ReadAllBytes(copy).SequenceEqual(File.ReadAllBytes(file)) ? "same bytes" : "DIFFERENT BYTES");
                }

                component.CloseConnection();
            }

            return 0;
        }

        /// <summary>
        /// Any protocol other than "ftps" or "sftp" falls through to plain FTP; Main only passes
        /// the three names it has checked.
        /// </summary>
        private static IFtpComponent Create(string protocol, IFtpConnectionSettings settings)
        {
            if (protocol == "ftps")
            {
                var ftps = ComponentFactory.Instance.CreateFtpsComponent(settings);
                ftps.ValidatingCertificate += OnValidatingCertificate;
                return ftps;
            }

            if (protocol == "sftp")
            {
                var sftp = ComponentFactory.Instance.CreateSftpComponent(settings);
                // The fingerprint is shown and the user decides on every connect; no answer, or
                // anything but "y", rejects it.
                sftp.ValidateFingerprint += (sender, e) =>
                {
                    Console.WriteLine("Server fingerprint: {0}", e.Fingerprint);
                    e.Accept = Confirm("Accept this fingerprint?");
                };
                return sftp;
            }

            return ComponentFactory.Instance.CreateFtpComponent(settings);
        }

        private static void OnValidatingCertificate(object sender, ValidatingCertificateEventArgs e)
        {
            Console.WriteLine("Certificate owner:  {0}", Describe(e.Owner));
            Console.WriteLine("Certificate issuer: {0}", Describe(e.Issuer));
            Console.WriteLine("Valid from {0:u} to {1:u}", e.EffectiveDate, e.ExpirationDate);
            Console.WriteLine("Certificate valid: {0}, owner valid: {1}, issuer valid: {2}, dates valid: {3}",
                e.IsCertificateValid, e.IsOwnerValid, e.IsIssuerValid, e.IsDateTimeValid);
            // Because of the short-circuit, a certificate the component reports as valid is
            // accepted without a prompt, and the user is asked only about the others.
            e.IsAccepted = e.IsCertificateValid || Confirm("Accept this certificate?");
        }

        private static bool Confirm(string question)
        {
            Console.Write("{0} [y/N] ", question);
            var answer = Console.ReadLine();
            // ReadLine gives null at end of input, which counts as no; only "y" in either case,
            // with surrounding whitespace allowed, counts as yes.
            return answer != null && answer.Trim().Equals("y", StringComparison.OrdinalIgnoreCase);
        }

        private static string Describe(IdentityInfo identity)
        {
            return string.Format("CN={0}, O={1}, OU={2}, C={3}, L={4}, E={5}", identity.CommonName, identity.Organization,
                identity.OrganizationUnit, identity.CountryOrRegion, identity.OrganizationName, identity.EmailAddress);
        }

        private static int Serve(string password, System.Collections.Generic.IList<string> folders)
        {
            var server = new RemotePcServer("Example", 1);
            // Preferences are set before StartServer; the method then blocks on a console line and
            // stops the server once Enter is pressed.
            server.UpdateUserPreferences(password, folders);
            server.StartServer();
            Console.WriteLine("Remote PC server started for {0}; press Enter to stop.", string.Join(", ", folders));
            Console.ReadLine();
            server.StopServer();
            Console.WriteLine("Remote PC server stopped.");
            return 0;
        }
    }
}
