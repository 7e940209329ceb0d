// Stand-in of the till: the start. Loads the plug-in with the till's services and reads commands until quit.
using System;
using Resto.Front.Api;

namespace FrontHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: FrontHost.exe <staff PIN>");
                return 1;
            }

            var till = new Till(args[0], Console.In, Console.Out, Console.Error);
            PluginContext.Operations = till;
            PluginContext.Notifications = till;
            PluginContext.Log = till;

            using (new Resto.Front.Api.DralaVan.DralaVan())
            {
                Console.WriteLine(Till.Usage);
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    till.Execute(line);
                }
            }
            return 0;
        }
    }
}
