// Stand-in for the phone, as a console program: starts the app, prints the screen after every step and reads a person's
// commands (see Phone.Do). While the app asks for something (a photo, a file, a scan, a signature) the next line is the answer.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Xamarin.Forms.Internals;

namespace DeviceStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var phone = new Phone();
            phone.Said += s => Console.WriteLine(">> " + s);
            MainLoop.UnhandledException += (s, e) => Console.WriteLine(">> app error: " + e.ExceptionObject);
            phone.Start();
            Console.Write(phone.Show());

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (true)
            {
                string line;
                // keep the app's loop running while waiting for the person
                while (!lines.TryTake(out line, 50))
                {
                    if (lines.IsCompleted) return 0;
                    if (MainLoop.RunPending() && phone.Asking == null) { phone.Settle(); Console.Write(phone.Show()); }
                }
                line = line.Trim();
                if (line == "quit") return 0;
                if (phone.Asking != null) { phone.Answer(line); phone.Settle(); Console.Write(phone.Show()); continue; }
                var error = phone.Do(line);
                if (error != null) Console.WriteLine(">> " + error);
                Console.Write(phone.Show());
            }
        }
    }
}
