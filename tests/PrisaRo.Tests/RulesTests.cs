/*
 * Checks the rules the app's jobs depend on without driving screens: the settings store, feature
 * parsing from a server answer, and the German date and number helpers. Installed gives each
 * settings or feature test a freshly installed app with a started phone. Answer builds the XML
 * layout that Feature.ReadFeaturesFromResponse reads, with an error header of 0 and room for extra
 * content elements.
 */
using System;
using System.Xml;
using PrisaRo.Data;
using PrisaRo.Models;
using Xunit;

namespace PrisaRo.Tests
{
    // The rules the jobs rest on: settings, feature bits and package, German formats.
    public class RulesTests
    {
        static void Installed()
        {
            Harness.FreshInstall();
            Harness.StartPhone();
        }

        [Fact]
        public void Einstellung_ReadsBackWhatItWrote()
        {
            Installed();

            Einstellung.Schreiben(Einstellung.Keys.Kdnr, "10001");
            // Writing a key twice keeps only the last value, so 10002 is read back.
            Einstellung.Schreiben(Einstellung.Keys.Kdnr, "10002");
            Einstellung.Schreiben(Einstellung.Keys.Identnr, "7");

            Assert.Equal("10002", Einstellung.Lesen(Einstellung.Keys.Kdnr));
            // Reading with an explicit database path gives the same value as the default one.
            Assert.Equal("7", Einstellung.Lesen(Einstellung.Keys.Identnr, Harness.DbPath));
            // A key never written gives its default, 60 for the picture quality.
            Assert.Equal("60", Einstellung.Lesen(Einstellung.Keys.Bildqualitaet));
            // A database path that does not exist gives an empty string instead of throwing.
            Assert.Equal("", Einstellung.Lesen(Einstellung.Keys.Kdnr, Harness.DbPath + ".fehlt"));
        }

        static XmlDocument Answer(string benutzer, string global, string extra = "")
        {
            var answer = new XmlDocument();
            // Extra elements, such as the package or the time-clock switch, go inside content
            // after the feature strings.
            answer.LoadXml("<labelmobile><header><error>0</error></header><content><features><featurestrings>" +
                $"<benutzer>{benutzer}</benutzer><global>{global}</global></featurestrings></features>{extra}</content></labelmobile>");
            return answer;
        }

        [Fact]
        public void Feature_ReadsBitsPackageAndStampSwitch_FromTheAnswer()
        {
            Installed();

            // Bit n of a feature string is the character at index n-1; features past the end of
            // the string fall back to their own default, on or off.
            Assert.True(Feature.ReadFeaturesFromResponse(Answer("1010000000000000000", "01", "<paket>5</paket><stempeluhr>1</stempeluhr>")));

            Assert.True(Feature.ProjekteFeatures.AccessProjekte.IsSet());                 // bit 1
            Assert.False(Feature.AdressenFeatures.ShowAnlagen.IsSet());                   // bit 4 is 0
            Assert.True(Feature.AdressenFeatures.AccessAdressen.IsSet());                 // bit 3
            Assert.True(Feature.KundendienstFeatures.ShowAuftraegeInTheFuture.IsSet());   // bit 21 beyond the string: its default
            Assert.False(Feature.KundendienstFeatures.ShowAuftraegeOfOthers.IsSet());     // bit 20 beyond: no default
            Assert.False(Feature.GlobalFeatures.ShowArbeitsbereiche.IsSet());             // global bit 1 is 0
            Assert.True(Feature.GlobalFeatures.ShowOrt.IsSet());                          // global bit 2
            // Package 5 maps to Pakete.Service, and the number is stored as text under the Paket
            // key.
            Assert.Equal(Feature.Pakete.Service, Feature.Paket);
            Assert.True(Feature.Stempeluhr);
            Assert.Equal("1010000000000000000", Einstellung.Lesen(Einstellung.Keys.Features));
            Assert.Equal("5", Einstellung.Lesen(Einstellung.Keys.Paket));
        }

        [Fact]
        public void Feature_WithoutPackage_StaysBasic_AndEmptyGlobalFeaturesAreRefusedWhenAsked()
        {
            Installed();

            // With no paket element the package stays Undefiniert, which counts as the basic
            // package.
            Assert.True(Feature.ReadFeaturesFromResponse(Answer("1", "1")));
            Assert.Equal(Feature.Pakete.Undefiniert, Feature.Paket);
            Assert.True(Feature.IsGrundPaket);

            // A global string of zeros counts as empty; with false as the second argument the
            // answer is refused and the stored user string stays '1' from the answer before.
            Assert.False(Feature.ReadFeaturesFromResponse(Answer("0", "000"), false));
            Assert.Equal("1", Einstellung.Lesen(Einstellung.Keys.Features));
        }

        [Fact]
        public void Tools_GermanDatesAndNumbers()
        {
            var montag = new DateTime(2024, 2, 5, 8, 3, 0);

            Assert.Equal("März", Tools.IntToGermanMonthString(3));
            // Months outside 1 to 12 give an empty string rather than throwing.
            Assert.Equal("", Tools.IntToGermanMonthString(13));
            Assert.Equal("Mo", Tools.DateTimeToGermanWeekAbbreviation(montag));
            Assert.Equal("Mo, 05.02.2024 08:03", montag.DayDateAndTimeString());
            Assert.Equal("05.02.2024 08:03 Uhr", Tools.ToDateAndTimeString(montag, true));
            Assert.Equal("2:05 Std.", new TimeSpan(2, 5, 0).ToStundenMinutenString());
            // Hours print without padding and minutes with two digits; a negative span keeps its
            // sign, e.g. -30 minutes gives -0:30.
            Assert.Equal("-0:30 Std.", TimeSpan.FromMinutes(-30).ToStundenMinutenString());
            Assert.Equal(1.5, "1,5".Obj2Dbl());
            // Both comma and point are taken as the decimal separator, so '1,5' and '1.5' both
            // read as 1.5.
            Assert.Equal(1.5, "1.5".Obj2Dbl());
            // An empty string gives 0.
            Assert.Equal(0, "".Obj2Dbl());
            Assert.Equal(42, " 42 ".Obj2Int());
            // Surrounding spaces are trimmed, and null gives 0 rather than throwing.
            Assert.Equal(0, ((object)null).Obj2Int());
        }
    }
}
