// Stand-in for the vendor's backend: the command line start. dotnet run --project stubs/LabelServer -- --port 5080 --data /tmp/labelserver
using System;
using System.IO;
using System.Threading;

namespace LabelServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5080;
            string data = Path.Combine(Path.GetTempPath(), "labelserver");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--data") data = args[++i];
            }
            using var server = Server.Start(port, data);
            server.Log = Console.Out;
            Console.WriteLine($"LabelServer für Kundennummer {server.Kdnr}, Daten in {server.DataDir}");
            Console.WriteLine($"PRISARO_ADMIN_URL={server.AdminUrl}");
            Console.WriteLine($"PRISARO_FILES_URL={server.FilesUrl}");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            return 0;
        }
    }
}
