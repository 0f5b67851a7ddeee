using System;
using System.IO;
using System.Linq;
using DeviceStandIn;
using Xamarin.Forms.Internals;
using Xunit;

// The app keeps its state in statics (App, DB, settings), as on the phone: the tests run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrisaRo.Tests
{
    /// <summary>One backend for the run, and the app's data folder, emptied for each phone that starts.</summary>
    public static class Harness
    {
        /// <summary>
        /// The process id in the name keeps two test runs at once from sharing a folder.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "prisaro-tests-" + Environment.ProcessId);
        public static readonly string AppData = Path.Combine(Root, "app");
        public static readonly LabelServer.Server Server;

        static Harness()
        {
            Server = LabelServer.Server.Start(0, Path.Combine(Root, "server"));
            // These are set in the static constructor, so they are in place before any test
            // touches Harness and before the app reads them.
            Environment.SetEnvironmentVariable("PRISARO_ADMIN_URL", Server.AdminUrl);
            Environment.SetEnvironmentVariable("PRISARO_FILES_URL", Server.FilesUrl);
            Environment.SetEnvironmentVariable("PRISARO_DATA", AppData);
            Directory.CreateDirectory(AppData);
            // Files still held open at exit leave the folder behind rather than failing the exit.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { Server.Stop(); try { Directory.Delete(Root, true); } catch (IOException) { } };
        }

        public static string DbPath => Path.Combine(AppData, "LabelMobile.db");

        /// <summary>An app data folder as after installing the app (or with the files <paramref name="prepare"/> leaves).</summary>
        public static void FreshInstall(Action prepare = null)
        {
            // let the last phone finish what it timed (e.g. the 500 ms guard after a page push), then drop the rest
            MainLoop.RunUntilIdle(TimeSpan.FromMilliseconds(600), TimeSpan.FromSeconds(10));
            // Timers of the last phone still pending here are dropped, so none fires into the next
            // one.
            MainLoop.Reset();
            // a push blocks the next for half a second; the loop of the last phone that would clear it is gone, as on a new start
            typeof(Modules.ModuleTemplate.ModulePage).GetProperty(nameof(Modules.ModuleTemplate.ModulePage.IsAlreadyPushing)).SetValue(null, false);
            // work the last phone left running in the background may still write there
            for (int i = 0; Directory.Exists(AppData); i++)
            {
                // This is retried every 100 ms while i < 50, about 5 s. After that the IOException
                // escapes and fails the test.
                try { Directory.Delete(AppData, true); }
                catch (IOException) when (i < 50) { System.Threading.Thread.Sleep(100); }
            }
            Directory.CreateDirectory(AppData);
            // The package is static and lives outside the data folder, so emptying the folder
            // alone would keep it.
            Models.Feature.Paket = Models.Feature.Pakete.Undefiniert;
            // Runs on the empty folder, before any phone starts, so the app finds those files at
            // its first start.
            prepare?.Invoke();
        }

        /// <summary>Starts the app as Android does and returns the phone showing its first page.</summary>
        public static Phone StartPhone()
        {
            var phone = new Phone();
            phone.Start();
            return phone;
        }

        /// <summary>Types into the entry that shows <paramref name="placeholder"/>, as a person reading the screen does.</summary>
        public static void TypeInto(this Phone phone, string placeholder, string text) => phone.Do("type " + phone.Number("entry: (" + placeholder + ")") + " " + text);

        public static void Tap(this Phone phone, string label) => phone.Do("tap " + phone.Number("[" + label + "]"));

        /// <summary>The number of the first screen line that ends with <paramref name="text"/>.</summary>
        public static int Number(this Phone phone, string text)
        {
            // A screen line reads like "12) [Ok]". Requiring ") " skips lines without a number,
            // and the first matching line wins.
            var line = phone.Show().Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.EndsWith(text) && l.Contains(") "));
            Assert.True(line != null, "no '" + text + "' on the screen:\n" + phone.Show());
            return int.Parse(line.Substring(0, line.IndexOf(')')));
        }

        /// <summary>Taps as a person does: a moment after the last tap (ModulePage.PushAsync ignores a second push within half a second), once the app has settled.</summary>
        public static void Tippe(Phone phone, string label)
        {
            // 600 ms stays clear of the 500 ms push guard without watching for the label.
            System.Threading.Thread.Sleep(600);
            phone.Settle();
            phone.Tap(label);
        }

        /// <summary>Lets the app work until <paramref name="bis"/> holds, for a minute at the most (the caller asserts what it needs).</summary>
        public static void Warten(Phone phone, Func<bool> bis)
        {
            // 200 rounds of 50 ms make 10 s of sleeping, plus whatever Settle takes. If bis never
            // holds, this returns without failing.
            for (int i = 0; i < 200 && !bis(); i++) { System.Threading.Thread.Sleep(50); phone.Settle(); }
        }

        /// <summary>Logs in with the seed's first employee and returns the phone on the start screen.</summary>
        public static Phone LoggedIn(string identnr = "1", string password = "demo")
        {
            FreshInstall();
            var phone = StartPhone();
            phone.TypeInto("Passwort", password);
            phone.TypeInto("Identnummer", identnr);
            phone.TypeInto("Kundennummer", Server.Kdnr);
            // The fields are filled first, in this order, and only then is Anmelden tapped.
            phone.Tap("Anmelden");
            return phone;
        }
    }
}
