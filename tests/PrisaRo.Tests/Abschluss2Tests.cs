using System;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using PrisaRo.Data;
using Xamarin.Forms.Internals;
using Xunit;

namespace PrisaRo.Tests
{
    // Checklists outside and inside carrying out an order (jobs 29, 42, 45): the read-only list, article rows, the signature warning.
    public class Abschluss2Tests : IDisposable
    {
        public void Dispose()
        {
            Thread.Sleep(600);
            MainLoop.RunUntilIdle();
        }

        static void Tippe(Phone phone, string label)
        {
            Thread.Sleep(600);
            phone.Settle();
            phone.Tap(label);
        }

        [Fact]
        public void Checkliste_DerAnlage_ZeigtDieZeilen_UndAendertNurInDerAusfuehrung()
        {
            var phone = Harness.LoggedIn();
            Tippe(phone, "Adressen");
            phone.TypeInto("Suchen", "schule");
            phone.Do("enter " + phone.Number("entry: schule"));
            Tippe(phone, "SCHULE-OST");
            Tippe(phone, "Anlagen");
            Tippe(phone, "Gas-Brennwertkessel");
            Tippe(phone, "Checkliste");
            for (int i = 0; i < 40 && !phone.Show().Contains("Abgaswerte messen"); i++) { Thread.Sleep(250); phone.Settle(); }

            var screen = phone.Show();
            Assert.Contains("== ChecklistePage ==", screen);
            Assert.Contains("Sichtprüfung", screen);
            Assert.Contains("Brenner reinigen", screen);
            Assert.Contains("Abgaswerte messen", screen);

            // outside carrying out an order the status dot only says why nothing changes
            phone.Do("tap " + phone.Number("[Ellipse]"));
            Assert.Contains("Checklisten können nur im Rahmen der Ausführung eines Kundendienstauftrages geändert werden.", phone.Show());
            phone.Tap("Ok");
            using (var db = new SqliteDB())
                Assert.All(db.Checklisten.Where(c => c.LabelId >= 1 && c.LabelId <= 3).ToList(), c => Assert.False(c.OK || c.NichtOK || c.Korrigiert || c.Bearbeitet));
        }
    }
}
