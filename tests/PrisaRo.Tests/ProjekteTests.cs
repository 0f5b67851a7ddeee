/*
 * Drives the app's projects screen through the phone harness: each test logs in, opens the
 * projects list and then searches, taps and closes dialogs by their screen text. Afterwards it
 * checks the rendered screen, the settings store, the local database and the test server's state.
 * Suche finds the search entry by its screen number, types into it and submits, and InDenProjekten
 * and ProjektGeoeffnet build on it as starting points. In the basic package a tap on a project
 * brings up the time-clock popup instead of the details, so tests that want the details page set
 * Feature.Paket to the project package before the tap. Features rewrites the stored feature
 * strings through the same parsing call the app uses for a server answer.
 */
using System.Linq;
using System.Threading;
using System.Xml;
using DeviceStandIn;
using PrisaRo.Data;
using PrisaRo.Models;
using Xunit;
using static PrisaRo.Tests.Harness;

namespace PrisaRo.Tests
{
    // Projects (jobs 20, 21, 24): find and open a project, work in it, mark it as favourite; the package stays basic on the
    // phone, a test that goes past the check sets Feature.Paket itself.
    public class ProjekteTests
    {
        static void Suche(Phone phone, string text)
        {
            // Show renders one element per line as 'n) kind: text'; the first trimmed line
            // containing ') entry: ' is taken as the search field, and a screen without such a
            // line makes First throw, which fails the test.
            var feld = phone.Show().Split('\n').Select(l => l.Trim()).First(l => l.Contains(") entry: "));
            // The number before the first ')' addresses the field, e.g. '3) entry: ' gives '3',
            // which both the type and the enter command use.
            var nummer = feld.Substring(0, feld.IndexOf(')'));
            phone.Do("type " + nummer + " " + text);
            // Typing alone does not search; the enter command submits the text so the list is
            // rebuilt from the search.
            phone.Do("enter " + nummer);
        }

        static Phone InDenProjekten()
        {
            var phone = Harness.LoggedIn();
            // From the start screen after login this opens the projects list, which every test
            // here starts from.
            Tippe(phone, "Projekte");
            return phone;
        }

        /// <summary>
        /// Opens one project past the package check: after the search it taps the row labelled
        /// projektnr and closes the dialog that follows, leaving the phone on that project's
        /// details page.
        /// </summary>
        static Phone ProjektGeoeffnet(string suchwort, string projektnr)
        {
            var phone = InDenProjekten();
            // The package is set before the tap, so the tap on the project leads on to the details
            // instead of stopping at the basic package's time-clock popup.
            Feature.Paket = Feature.Pakete.Projekt;
            Suche(phone, suchwort);
            Tippe(phone, projektnr);
            Tippe(phone, "Schließen");
            return phone;
        }

        // the user feature string and the time-clock switch, stored the way the app stores the server's answer
        static void Features(string benutzer, string stempeluhr = "1")
        {
            var answer = new XmlDocument();
            // The global string is read back from the settings and written unchanged, so only the
            // user string and the time-clock switch change; benutzer and stempeluhr are put into
            // the XML as they are, so they must hold no markup.
            answer.LoadXml("<labelmobile><content><features><featurestrings><benutzer>" + benutzer + "</benutzer><global>" + Einstellung.Lesen(Einstellung.Keys.FeaturesGlobal)
                + "</global></featurestrings></features><stempeluhr>" + stempeluhr + "</stempeluhr></content></labelmobile>");
            // A false return means the answer was not taken, and the test stops here before any
            // tap relies on the new bits.
            Assert.True(Feature.ReadFeaturesFromResponse(answer));
        }

        /// <summary>
        /// Looks for an entry of user 1 in the projekte module whose ref is the project's database
        /// id, not its number; e.g. Job24 checks id 2 for the project shown as P-24021.
        /// </summary>
        static bool IstFavoritAufDemServer(int projekt) => Harness.Server.State.Element("favoriten").Elements()
            .Any(f => (string)f.Attribute("persnr") == "1" && (string)f.Attribute("module") == "projekte" && (string)f.Attribute("ref") == projekt.ToString());

        [Fact]
        public void Job20_FindAProject_TheBasicPackageOpensTheTimeClock_PastItTheDetails()
        {
            var phone = InDenProjekten();
            // Before any search the list shows P-24021, the favourite kept on the device.
            Assert.Contains("[P-24021]", phone.Show());

            Suche(phone, "Garage");
            // A search with no hit leaves no project row, so no '[P-2' prefix remains on the
            // screen.
            Assert.DoesNotContain("[P-2", phone.Show());
            Suche(phone, "Schule");
            Tippe(phone, "P-24017");

            // In the basic package the tap does not open the details but the time-clock popup,
            // which offers work on that project.
            Assert.Contains("== StempeluhrPopup ==", phone.Show());
            Assert.Contains("[Arbeit (P P-24017)]", phone.Show());
            Tippe(phone, "Schließen");
            Assert.Contains("Letztes Projekt", phone.Show());
            // Closing the popup keeps the project as the last one: its database id 1 is stored
            // under LetztesProjektLabelId and offered as Letztes Projekt.
            Assert.Equal("1", Einstellung.Lesen(Einstellung.Keys.LetztesProjektLabelId));

            // From here on the same tap and close reach the details page.
            Feature.Paket = Feature.Pakete.Projekt;
            Tippe(phone, "P-24017");
            Tippe(phone, "Schließen");

            var screen = phone.Show();
            Assert.Contains("== ProjektDetailsPage ==", screen);
            Assert.Contains("Austausch der Heizkörper im Altbau", screen);
            Assert.Contains("Verantwortlicher: Olaf Office", screen);
            Assert.Contains("[Auftraggeber STADT]", screen);
            Assert.Contains("Schulweg 1, 70190 Stuttgart", screen);
        }

        [Fact]
        public void Job21_WorkInAProject_StampAddressesDocumentsQrAndNewOrder()
        {
            var phone = InDenProjekten();
            Feature.Paket = Feature.Pakete.Projekt;
            Suche(phone, "Schule");
            Tippe(phone, "P-24017");
            Tippe(phone, "Arbeit (P P-24017)");
            // Tapping the work entry stamps it; the button then carries the project's name and a
            // start time, and the check stops at '(seit' because that time depends on when the
            // test runs.
            Assert.Contains("[Arbeit (P P-24017, Sanierung Heizung Grundschule Ost) (seit", phone.Show());

            Tippe(phone, "Adressen");
            Assert.Contains("[Hausverwaltung]", phone.Show());
            Assert.Contains("Sabine Kern", phone.Show());
            // Each 'back' returns from a sub-page to the details page, where the next action
            // button is found.
            phone.Do("back");
            Tippe(phone, "Dokumente");
            Assert.Contains("[Lieferschein]", phone.Show());
            phone.Do("back");
            Tippe(phone, "QR-Code");
            Assert.Contains("== QrCodePage ==", phone.Show());
            Assert.Contains("P-24017", phone.Show());
            phone.Do("back");
            Tippe(phone, "Neuer Auftrag");
            // Ok confirms the prompt raised by Neuer Auftrag; the order edit page that follows has
            // the project filled in.
            Tippe(phone, "Ok");

            Assert.Contains("== KDEditPage ==", phone.Show());
            Assert.Contains("Projekt:\nP-24017", phone.Show());
        }

        [Fact]
        public void Job24_MarkAProjectAsFavouriteAndBack_TheFavouritesListFollows()
        {
            var phone = InDenProjekten();
            Feature.Paket = Feature.Pakete.Projekt;
            Tippe(phone, "P-24021");
            Tippe(phone, "Schließen");

            // Tapping the filled favourites icon removes the mark: the toolbar then shows
            // toolbar_star.png and the server holds no favourite of user 1 for project 2.
            Tippe(phone, "favoriten_selected.png");
            Assert.Contains("[toolbar_star.png]", phone.Show());
            Assert.False(IstFavoritAufDemServer(2));
            Tippe(phone, "Projekte");
            Assert.Contains("Favoriten", phone.Show());
            // With no favourite left the favourites list shows no rows.
            Assert.DoesNotContain("row:", phone.Show());

            // The search finds the project again so it can be marked; the star tap adds the
            // favourite on the server and it shows in the favourites list.
            Suche(phone, "Becker");
            Tippe(phone, "P-24021");
            Tippe(phone, "Schließen");
            Tippe(phone, "toolbar_star.png");
            Assert.True(IstFavoritAufDemServer(2));
            Tippe(phone, "Projekte");
            Tippe(phone, "Favoriten anzeigen");
            Assert.Contains("[P-24021]", phone.Show());
        }

        [Fact]
        public void SearchAndFavourites_ListTheirProjects_OnlyFavouritesAreKeptOnTheDevice()
        {
            var phone = InDenProjekten();
            Assert.Contains("1 / 1", phone.Show());

            Suche(phone, "Stuttgart");
            var screen = phone.Show();
            Assert.Contains("[P-24017]", screen);
            Assert.Contains("[P-23099]", screen);
            Assert.Contains("[L-001]", screen);
            Assert.DoesNotContain("[P-24021]", screen);
            Assert.Contains("[Favoriten anzeigen]", screen);
            // Search hits are only shown, not kept: project 1 (P-24017) is absent from the local
            // database while the favourite project 2 is stored.
            Assert.NotNull(Projekt.GetFromDb(2));
            Assert.Null(Projekt.GetFromDb(1));

            // The favourites list holds P-24021 only, not the search hits.
            Tippe(phone, "Favoriten anzeigen");
            Assert.Contains("[P-24021]", phone.Show());
            Assert.DoesNotContain("[P-24017]", phone.Show());
        }

        [Fact]
        public void ProjectTap_FollowsPackageTimeClockAndTheServersAnswer()
        {
            var phone = InDenProjekten();
            Suche(phone, "Linden");
            Tippe(phone, "P-23099");
            Tippe(phone, "Schließen");
            // In the basic package the tap goes to the time-clock popup, and closing it stores
            // project 3 as the last project.
            Assert.Equal("3", Einstellung.Lesen(Einstellung.Keys.LetztesProjektLabelId));

            // past the package the server refuses the inactive project: it is no longer the last one nor kept on the device
            Feature.Paket = Feature.Pakete.Projekt;
            // No Schließen follows here because the server's refusal is shown in place of the
            // details page.
            Tippe(phone, "P-23099");
            Assert.Contains("Das Projekt ist nicht aktiv oder nicht für die mobile Erfassung freigegeben. (65)", phone.Show());
            Assert.DoesNotContain("== ProjektDetailsPage ==", phone.Show());
            Assert.Equal("0", Einstellung.Lesen(Einstellung.Keys.LetztesProjektLabelId));
            Assert.Null(Projekt.GetFromDb(3));

            // basic package without the time clock: the projects are not available
            Feature.Paket = Feature.Pakete.Undefiniert;
            // The stored user string is written back unchanged with the time-clock switch at 0, so
            // only the switch differs from before.
            Features(Einstellung.Lesen(Einstellung.Keys.Features), "0");
            Tippe(phone, "P-23099");
            Assert.Contains("Die Projekte sind in Ihrem Paket nur in Verbindung mit der Stempeluhr verfügbar.", phone.Show());
            // The switch goes back to 1 so the settings match the other tests' starting state.
            Features(Einstellung.Lesen(Einstellung.Keys.Features));
        }

        [Fact]
        public void DetailsActions_FollowTheirFeatureBitsAndPackage()
        {
            var phone = InDenProjekten();
            // bits 15 (entire data sheet), 16 (project addresses), 23 (new order), 39 (Abhol-Ident) off
            var bits = Einstellung.Lesen(Einstellung.Keys.Features).ToCharArray();
            // Feature numbers count from 1, so feature n sits at index n-1 of the string; e.g.
            // feature 15 is index 14.
            foreach (var bit in new[] { 15, 16, 23, 39 })
                bits[bit - 1] = '0';
            Features(new string(bits));
            // With the photo package set, the tap on the project leads to the details page, where
            // the cleared bits hide their sections and actions.
            Feature.Paket = Feature.Pakete.Foto;
            Suche(phone, "Schule");
            Tippe(phone, "P-24017");
            Tippe(phone, "Schließen");

            var screen = phone.Show();
            Assert.Contains("== ProjektDetailsPage ==", screen);
            // The favourites icons are missing here as well, in both their marked and unmarked
            // form.
            foreach (var hidden in new[] { "[Auftraggeber", "[Objektadresse", "Schulweg 1", "[Adressen]", "[Neuer Auftrag]", "star.png]", "favoriten_selected.png]" })
                Assert.DoesNotContain(hidden, screen);
            // Abhol-Ident still shows as a button but refuses with a message, because its bit 39
            // is cleared.
            Tippe(phone, "Abhol-Ident");
            Assert.Contains("Sie sind für Abhol-Ident nicht berechtigt.", phone.Show());
        }
    }
}
