/*
 * Gives the tests one FTP server for the whole collection. The constructor copies stubs/ftp into a
 * temp folder and starts pyftpdlib on the FtpServer setting's port. It then blocks until a TCP
 * connect to that host and port succeeds, so no test runs before the server accepts connections;
 * Dispose kills the process when the collection ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BC_VUP_Cloud.Tests
{
    /// <summary>
    /// Starts the FTP stand-in (pyftpdlib) at the address the FtpServer setting names, serving a copy of
    /// stubs/ftp in Served, where tests may add firmware files.
    /// </summary>
    public class StandIns : IDisposable
    {
        /// <summary>
        /// Static, so the search runs once and UpdateTests can reach the stub scripts without an
        /// instance.
        /// </summary>
        public static readonly string Stubs = FindStubs();
        public readonly string Served = Path.Combine(Path.GetTempPath(), "bc_vup_cloud-tests", "ftp");
        readonly Process Ftp;

        public StandIns()
        {
            Directory.CreateDirectory(Served);
            foreach (string file in Directory.GetFiles(Path.Combine(Stubs, "ftp")))
            {
                // Overwriting replaces copies that earlier runs changed, but extra files that
                // tests wrote into Served stay.
                File.Copy(file, Path.Combine(Served, Path.GetFileName(file)), true);
            }
            Uri server = new Uri(Properties.Settings.Default.FtpServer);
            Ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -p " + server.Port + " -d \"" + Served + "\"") { UseShellExecute = false });
            // The filter lets tries 0 to 49 retry after 100 ms; the 51st failure escapes the
            // constructor, so the server gets about five seconds to start listening.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient(server.Host, server.Port)) { }
                    return;
                }
                catch (SocketException) when (tries < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            Ftp.Kill();
        }

        static string FindStubs()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                // BaseDirectory ends in a separator, and GetDirectoryName("/a/b/") returns "/a/b",
                // so without the trim the first step would not move up to the parent.
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return Path.Combine(folder, "stubs");
        }
    }

    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}
