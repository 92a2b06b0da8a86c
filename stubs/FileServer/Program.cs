// Stand-in for the chain's HTTP file server, used by AutoSync's sync jobs here: the command line.
// Usage: mono FileServer.exe <port> <rootFolder> <user> <password>
using System;
using System.Threading;

namespace AutoSync.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Usage: FileServer.exe <port> <rootFolder> <user> <password>");
                return 2;
            }

            var server = new FileServer(int.Parse(args[0]), args[1], args[2], args[3]);
            server.Start();
            Console.WriteLine("Serving " + server.RootFolder + " on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
