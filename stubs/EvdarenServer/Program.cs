// Replacement of the Evdaren ePOS service: the start.
using System;
using System.Threading;

namespace EvdarenServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: EvdarenServer.exe <prefix, e.g. http://127.0.0.1:8089/> <clientId> <apiKey>");
                return 1;
            }
            new EvdarenService(args[0], args[1], args[2], Console.Out).Start();
            Console.WriteLine($"Evdaren service replacement listening on {args[0]}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
