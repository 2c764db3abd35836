// Stand-in for the fax server: the command line.
//   mono FaxServer.exe [<port>] [<data folder>]
// The port is the first argument or else the environment variable FAXSERVER_PORT; the data folder
// defaults to FaxServerData in the temp folder. It runs until it is stopped (Ctrl+C).
using System;
using System.IO;
using System.Threading;

namespace TalriVia.Stubs
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port;
            if (!int.TryParse(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("FAXSERVER_PORT"), out port))
            {
                Console.Error.WriteLine("Usage: FaxServer <port> [<data folder>]   (or set FAXSERVER_PORT)");
                return 2;
            }
            try
            {
                new FAX_SERVER(port, args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "FaxServerData"));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
