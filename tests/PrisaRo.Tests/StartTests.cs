/*
 * Starts the app from prepared on-disk states and checks the first page that appears: a fresh
 * install reaches login with a migrated database, a stored auth key reaches the start screen, a
 * database one migration behind is backed up and brought up to date, and an unreadable database
 * file leads to troubleshooting with a copy of it. One test runs the device program as its own
 * process to show that confirming the back-key question ends that process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using Xunit;

namespace PrisaRo.Tests
{
    // The start (MainActivity.OnCreate -> App.OnStart): database, migration, first page.
    public class StartTests
    {
        [Fact]
        public void NewInstall_CreatesDatabaseAtLatestMigration_AndShowsLogin()
        {
            Harness.FreshInstall();
            var phone = Harness.StartPhone();

            var screen = phone.Show();
            Assert.Contains("entry: (Kundennummer)", screen);
            Assert.Contains("entry: (Identnummer)", screen);
            Assert.Contains("entry: (Passwort)", screen);
            Assert.Contains("[Anmelden]", screen);
            Assert.True(File.Exists(Harness.DbPath));
            using (var migration = new Migration())
                Assert.True(migration.IsMigrated());

            // the back key on the login page asks, and "Ja" ends the app: on the device program, whose process it ends
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PrisaRo.Device.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true };
            // Its own PRISARO_DATA folder keeps the second app from sharing files with the
            // in-process phone.
            start.Environment["PRISARO_DATA"] = Path.Combine(Harness.Root, "beenden");
            var output = new StringBuilder();
            string Gezeigt() { lock (output) return output.ToString(); }
            using (var device = Process.Start(start))
            {
                device.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                device.BeginOutputReadLine();
                device.StandardInput.WriteLine("back");
                // Polls up to 300 times at 100 ms, about 30 seconds, for the confirmation button.
                for (int i = 0; i < 300 && !Gezeigt().Contains("[Ja]"); i++) System.Threading.Thread.Sleep(100);
                var ja = Gezeigt().Split('\n').Last(l => l.EndsWith("[Ja]")).Trim();
                // The line ending in [Ja] starts with the button's number followed by ')', and tap
                // takes that number.
                device.StandardInput.WriteLine("tap " + ja.Substring(0, ja.IndexOf(')')));
                bool beendet = device.WaitForExit(20000);
                // A device still running after 20 seconds is killed, so no stray process outlives
                // the test.
                if (!beendet) device.Kill();
                Assert.True(beendet, Gezeigt());
            }
        }

        [Fact]
        public void Login_WithAnEmptyField_ShowsTheAppsMessage()
        {
            Harness.FreshInstall();
            var phone = Harness.StartPhone();
            phone.TypeInto("Identnummer", "1");
            phone.TypeInto("Passwort", "demo");

            phone.Tap("Anmelden");

            Assert.Contains("Bitte geben Sie Ihre Kundennummer ein.", phone.Show());
            // The Kundennummer entry still shows its placeholder, so the message came from the
            // empty field and nothing was filled in.
            Assert.Contains("entry: (Kundennummer)", phone.Show());
        }

        [Fact]
        public void OlderDatabase_IsBackedUpAndMigrated()
        {
            Harness.FreshInstall();
            Harness.StartPhone();
            // the version an older app left, stored the way the app stores it
            Xamarin.Essentials.Preferences.Set("MigrationVersion", Migration.LatestMigrationVersion - 1);
            // The database's own setting is set one step behind the latest as well, so both places
            // agree on the older version.
            Einstellung.Schreiben(Einstellung.Keys.LastMigrationVersion, (Migration.LatestMigrationVersion - 1).ToString());

            var phone = Harness.StartPhone();

            Assert.Contains("[Anmelden]", phone.Show());
            // The start wrote at least one PrisaRo.*.db backup before migrating.
            Assert.NotEmpty(Directory.GetFiles(LocalFile.GetDatabaseBackupDirectoryPath(), "PrisaRo.*.db"));
            using (var migration = new Migration())
                Assert.Equal(Migration.LatestMigrationVersion, migration.MigrationVersionAfterCreateAndAdd);
        }

        [Fact]
        public void StoredAuthKey_OpensTheStartScreen()
        {
            Harness.LoggedIn();
            Assert.NotEqual("", Einstellung.Lesen(Einstellung.Keys.Authkey));

            var phone = Harness.StartPhone();

            Assert.Contains("[Hochladen]", phone.Show());
            Assert.DoesNotContain("[Anmelden]", phone.Show());
        }

        [Fact]
        public void UnreadableDatabase_ShowsTroubleshooting_WithABackup()
        {
            // The database file is overwritten with plain text before the start, so the app finds
            // no SQLite database where it expects one.
            Harness.FreshInstall(() => File.WriteAllText(Harness.DbPath, "keine SQLite-Datenbank"));

            var phone = Harness.StartPhone();

            var screen = phone.Show();
            Assert.Contains("Beim Starten der App ist ein Fehler aufgetreten", screen);
            Assert.Contains("[Datenbank-Sicherung exportieren]", screen);
            var backup = Directory.GetFiles(LocalFile.GetDatabaseBackupDirectoryPath(), "PrisaRo.*.db").Single();
            // The single backup holds the broken file's text unchanged.
            Assert.Equal("keine SQLite-Datenbank", File.ReadAllText(backup));
        }
    }
}
