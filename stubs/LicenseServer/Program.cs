// Stand-in for the remote licence server (ServerInfo.ServerAddress + ServerInfo.AdminAjaxPage).
// Sign-in is a plain stand-in, the licence store always refuses (it issues, releases and lists no
// licence), and updates are served from its own data file (LicenseServerData.xml).
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace LicenseServer
{
    /// <summary>
    /// Command line entry of the licence server stand-in.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Starts the server on the given port and keeps it running until the process is killed.
        /// </summary>
        /// <param name="args">args[0]: the port; optional args[1]: the data file path.</param>
        /// <returns>1 on a usage error or when the server cannot start; otherwise it does not return.</returns>
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out int port)
                || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("Usage: LicenseServer.exe PORT [DATA_FILE]");
                Console.Error.WriteLine("  PORT       loopback TCP port to listen on (http://127.0.0.1:PORT/)");
                Console.Error.WriteLine("  DATA_FILE  accounts and product versions (default: LicenseServerData.xml beside the exe)");
                return 1;
            }

            string dataFile = args.Length > 1
                ? args[1]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenseServerData.xml");

            Server server;
            try
            {
                server = new Server(dataFile);
                server.Start(port);
            }
            catch (Exception ex)
            {
                // An unreadable data file or a port in use.
                Console.Error.WriteLine("Cannot start the license server stand-in: " + ex.Message);
                return 1;
            }
            Console.WriteLine("License server stand-in listening on " + server.Address);

            // No stdin when run in the background: block until the process is killed.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
