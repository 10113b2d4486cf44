/*
 * Starts the stand-in sites: SiteStubs.exe PORT USER PASSWORD. Point the program at them with
 * http_proxy=http://127.0.0.1:PORT.
 */
using System;
using System.Threading;

namespace SiteStubs
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: SiteStubs.exe PORT USER PASSWORD");
                return 1;
            }
            var server = new StubServer(int.Parse(args[0]), args[1], args[2]);
            server.Start();
            Console.WriteLine("stub sites listening on port {0} for {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
