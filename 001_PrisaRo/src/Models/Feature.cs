/*
 * Permission and option flags read from two cached digit strings, one for the user and one global.
 * Each Feature instance owns a 1-based position in one of them. IsSet treats any character there
 * other than '0' as on, and GetValue parses that character as a digit. When the string is too
 * short to reach the position, the instance's default is used. The strings, the license package
 * and the time-clock flag are each loaded lazily from Einstellung on first read.
 * ReadFeaturesFromResponse refreshes all of them from a server XML reply and writes them back to
 * storage. It also drops the current stamp objective when access to projects or service orders has
 * just been revoked. The subclasses read a time setting's digit either as a bitmask of allowed
 * modes or as a default mode.
 */
using PrisaRo.Data;
using PrisaRo.Dependencies;
using PrisaRo.Interfaces;
using System;
using System.Xml;
using Xamarin.Forms;

namespace PrisaRo.Models
{
    public class Feature
    {
        public static Feature.Pakete Paket
        {
            get
            {
                // Undefiniert is the enum's first member and therefore the static field's initial
                // value. That makes the first read load from storage. If the stored value is
                // empty, the field stays Undefiniert and storage is read again on the next access.
                if (_Paket == Pakete.Undefiniert)
                {
                    var value = Einstellung.Lesen(Einstellung.Keys.Paket);
                    if (value != "")
                    {
                        // The stored text must be an integer, otherwise int.Parse throws. The
                        // number is cast without checking that it names a defined package.
                        _Paket = (Pakete)int.Parse(value);
                    }
                }

                return _Paket;
            }
            set => _Paket = value;
        }

        private static Pakete _Paket;
        private static bool? _Stempeluhr;

        /// <summary>
        /// An unloaded or missing package counts as the basic package.
        /// </summary>
        public static bool IsGrundPaket => Paket == Pakete.Grund || Paket == Pakete.Undefiniert;
        public static bool IsChefPaket => Paket == Pakete.Chef;
        public static bool IsServicePaket => Paket == Pakete.Service;
        public static bool IsProjektPaket => Paket == Pakete.Projekt;
        public static bool IsFotoPaket => Paket == Pakete.Foto;

        public static bool Stempeluhr
        {
            get
            {
                if (!_Stempeluhr.HasValue)
                {
                    // The stored value must be an integer string here, since there is no
                    // empty-value check like the one in Paket. Any nonzero number means on.
                    _Stempeluhr = int.Parse(Einstellung.Lesen(Einstellung.Keys.Stempeluhr)) != 0;
                }

                return _Stempeluhr.Value;
            }
            private set
            {
                // Comparing against the nullable cache means the first assignment always counts as
                // a change. For example, with the cache still null, setting false triggers both
                // StampStatus calls.
                if (_Stempeluhr != value)
                {
                    _Stempeluhr = value;
                    StampStatus.Current?.NotifyIsStempeluhrVerfuegbar();
                    StampStatus.Current?.UpdateStatus();
                }
            }
        }

        private static string _Features;

        private static string Features
        {
            get
            {
                // The check is for null rather than empty, so a stored empty string is cached and
                // not read again.
                if (_Features == null)
                {
                    _Features = Einstellung.Lesen(Einstellung.Keys.Features);
                }

                return _Features;
            }
            set => _Features = value;
        }

        private static string _FeaturesGlobal;

        private static string FeaturesGlobal
        {
            get
            {
                if (_FeaturesGlobal == null)
                {
                    _FeaturesGlobal = Einstellung.Lesen(Einstellung.Keys.FeaturesGlobal);
                }

                return _FeaturesGlobal;
            }
            set => _FeaturesGlobal = value;
        }

        /// <summary>
        /// This is the fallback used when the feature string is shorter than Bit. IsSet treats
        /// values above zero as on, so -1 and 0 both mean off there, while GetValue returns the
        /// number itself.
        /// </summary>
        private int DefaultValue { get; set; }

        public static bool ReadFeaturesFromResponse(XmlDocument responseXml, bool allowEmptyGlobalFeatures = true)
        {
            // Both featurestrings nodes must be present. SelectSingleNode returns null for a
            // missing node, so InnerText would throw. The paket and stempeluhr nodes further down
            // are optional.
            var features = responseXml.SelectSingleNode("labelmobile/content/features/featurestrings/benutzer").InnerText;
            var featuresGlobal = responseXml.SelectSingleNode("labelmobile/content/features/featurestrings/global").InnerText;
            if (!allowEmptyGlobalFeatures)
            {
                // In strict mode, a global string that is empty or contains no '1' (for example
                // "0000") is rejected. It returns false before anything is stored, so the previous
                // features stay in effect.
                if (featuresGlobal == "" || featuresGlobal.IndexOf('1') == -1)
                {
                    return false;
                }
            }

            // These are captured before the strings are replaced, so a revoked access can be
            // detected after the new values are in place.
            var accessProjekte = Feature.ProjekteFeatures.AccessProjekte.IsSet();
            var accessKDAuftraege = Feature.KundendienstFeatures.AccessKundendienst.IsSet();

            Features = features;
            FeaturesGlobal = featuresGlobal;
            // Persisting the strings lets the lazy getters load them in a later session.
            Einstellung.Schreiben(Einstellung.Keys.Features, Features);
            Einstellung.Schreiben(Einstellung.Keys.FeaturesGlobal, FeaturesGlobal);

            var paketNode = responseXml.SelectSingleNode("labelmobile/content/paket");
            if (paketNode != null)
            {
                var paket = paketNode.InnerText;
                Paket = (Pakete)int.Parse(paket);
                Einstellung.Schreiben(Einstellung.Keys.Paket, paket);
                DependencyService.Get<IPreferences>().SetStringForKey(paket, "Paket");
            }

            var stempeluhrNode = responseXml.SelectSingleNode("labelmobile/content/stempeluhr");
            if (stempeluhrNode != null)
            {
                var stempeluhr = stempeluhrNode.InnerText;
                // This goes through the private setter, which notifies StampStatus only if the
                // value changed.
                Stempeluhr = int.Parse(stempeluhr) != 0;
                Einstellung.Schreiben(Einstellung.Keys.Stempeluhr, stempeluhr);
            }

            var currentObjective = StampStatus.Current?.CurrentObjective;
            if (currentObjective != null)
            {
                // The objective is cleared only when access was on before this reply and is off
                // now. For example, the AccessProjekte character goes from '1' to '0' while a
                // Projekt is current. For projects, the remembered last project id is also reset
                // to "0".
                if (currentObjective is Projekt && accessProjekte && !Feature.ProjekteFeatures.AccessProjekte.IsSet())
                {
                    StampStatus.Current.SetCurrentObjective(null);
                    Einstellung.Schreiben(Einstellung.Keys.LetztesProjektLabelId, "0");
                }
                else if (currentObjective is KDAuftr && accessKDAuftraege && !Feature.KundendienstFeatures.AccessKundendienst.IsSet())
                {
                    StampStatus.Current.SetCurrentObjective(null);
                }
            }

            // True means the strings were accepted and stored.
            return true;
        }

        /// <summary>
        /// These setters change only the in-memory cache. Unlike ReadFeaturesFromResponse, they do
        /// not write to Einstellung.
        /// </summary>
        public static void SetFeatureString(string featureString)
        {
            Features = featureString;
        }

        public static string GetFeatureString()
        {
            return Features;
        }

        public static void SetFeaturesGlobal(string featureString)
        {
            FeaturesGlobal = featureString;
        }

        public static string GetFeaturesGlobal()
        {
            return FeaturesGlobal;
        }
 
        //Bit in der Einstellung, das die Eigenschaft beschreibt.
        protected int Bit { get; set; }

        /// <summary>
        /// Global selects which string is read: FeaturesGlobal when true, Features otherwise.
        /// </summary>
        protected bool Global { get; set; }

        /// <summary>
        /// The constructor is protected, so instances are created only inside Feature, its nested
        /// classes and its subclasses. The default of -1 means off for IsSet and -1 for GetValue
        /// when the position is missing.
        /// </summary>
        protected Feature(int bit, int defaultValue = -1, bool global = false)
        {
            this.Bit = bit;
            this.Global = global;
            this.DefaultValue = defaultValue;
        }

        public static bool IsZeitVorOrtPauseAnzeigenSet => GlobalFeatures.ZeitVorOrtPauseAnzeigen.IsSet();

        /// <summary>
        /// Bit is 1-based, so bit 3 reads index 2, and the length check keeps that index in range.
        /// Any character other than '0' counts as set, so '2' is on.
        /// </summary>
        public bool IsSet()
        {
            if (Global)
            {
                if (FeaturesGlobal.Length >= Bit)
                {
                    return FeaturesGlobal[Bit - 1] != '0';
                }
                else
                {
                    return DefaultValue > 0;
                }
            }
            else
            {
                if (Features.Length >= Bit)
                {
                    return Features[Bit - 1] != '0';
                }
                else
                {
                    return DefaultValue > 0;
                }
            }
        }

        /// <summary>
        /// This returns the single digit at the position. With Features "0320", bit 2 gives 3. A
        /// non-digit character gives 0, because TryParse sets its out value to 0 on failure. The
        /// default is returned only when the string is too short.
        /// </summary>
        public int GetValue()
        {
            var res = DefaultValue;
            if (Global)
            {
                if (FeaturesGlobal.Length >= Bit)
                {
                    Int32.TryParse(FeaturesGlobal[Bit - 1].ToString(), out res);
                }
            }
            else
            {
                if (Features.Length >= Bit)
                {
                    Int32.TryParse(Features[Bit - 1].ToString(), out res);
                }
            }
            return res;
        }

        public class CustomFeatures 
        {
            public static readonly Feature IsDeveloper = new Feature(33);
            public static readonly Feature ShowFreigegebeneDokumente = new Feature(2);

            public static readonly Feature ShowAlleDokumente = new Feature(31);

            public static readonly Feature ShowEinkaufspreise = new Feature(21);

            public static readonly Feature Teambuchung = new Feature(34);

            public static readonly Feature BuchenFuerAndereMitarbeiter = new Feature(35);

            public static readonly Feature AbholIdentErzeugen = new Feature(39);

            public static readonly Feature ShowKarteikarte = new Feature(6);

            public static readonly Feature ChangeKarteikarte = new Feature(7);

            public static readonly Feature KIHilfsfunktionen = new Feature(48);

            public static readonly Feature KIChat = new Feature(49);
            
            public static readonly Feature ShowLagerscanner = new Feature(51);
        }

        public class AdressenFeatures
        {
            public static readonly Feature AccessAdressen = new Feature(3);

            public static readonly Feature ShowAnlagen = new Feature(4);

            public static readonly Feature ChangeAnlagen = new Feature(5);
        }

        public class AufgabenFeatures
        {
            public static readonly Feature AccessAufgaben = new Feature(8);

            public static readonly Feature ShowAufgabenOfOthers = new Feature(9);

            public static readonly Feature ChangeAufgabenOfOthers = new Feature(10);
        }

        public class KalenderFeatures
        {
            public static readonly Feature AccessKalender = new Feature(11);

            public static readonly Feature ShowTermineOfOthers = new Feature(12);

            public static readonly Feature AddTermineForOthers = new Feature(13);
            
            public static readonly Feature ChangeTermineOfOthers = new Feature(14);
        }

        public class ProjekteFeatures
        {
            /// <summary>
            /// ReadFeaturesFromResponse compares this flag before and after an update to decide
            /// whether to drop a current Projekt.
            /// </summary>
            public static readonly Feature AccessProjekte = new Feature(1);

            public static readonly Feature ShowEntireDatenblatt = new Feature(15);

            public static readonly Feature ShowAdressen = new Feature(16);

            public static readonly Feature ShowAnsprechpartner = new Feature(17);
        }

        public class KundendienstFeatures
        {             
            public static readonly Feature ShowFreigegebeneDokumente = new Feature(18);

            /// <summary>
            /// This flag is compared the same way, to drop a current KDAuftr once access is lost.
            /// </summary>
            public static readonly Feature AccessKundendienst = new Feature(19);

            public static readonly Feature ShowAuftraegeOfOthers = new Feature(20);

            /// <summary>
            /// This shares user position 21 with CustomFeatures.ShowEinkaufspreise, so both read
            /// the same character. Only the fallback for a shorter string differs: it is on here
            /// and off there.
            /// </summary>
            public static readonly Feature ShowAuftraegeInTheFuture = new Feature(21, 1);

            public static readonly Feature ChangeMitarbeiter = new Feature(22);

            public static readonly Feature AddAuftrag = new Feature(23);

            public static readonly Feature AddAuftragForOthers = new Feature(24);

            public static readonly Feature ShowMaterialerfassung = new Feature(25);

            public static readonly Feature ForceUnterschriftTechniker = new Feature(26);

            public static readonly Feature ShowFahrtZeit = new Feature(27);

            public static readonly Feature IsOrtOptional = new Feature(28);

            public static readonly Feature ShowAlleDokumente = new Feature(32);

            /// <summary>
            /// A default of 1 keeps this permission on when the string is shorter than 36
            /// characters.
            /// </summary>
            public static readonly Feature EditEigeneTermine = new Feature(36, 1);

            public static readonly Feature EditFremdeTermine = new Feature(37, 1);

            public static readonly Feature ShowOpWarnung = new Feature(38, 1);

            public static readonly Feature AuftragstextKopierbar = new Feature(40, 1);

            /// <summary>
            /// A default of 0 gives the same IsSet result as -1 (off), but GetValue returns 0
            /// instead of -1.
            /// </summary>
            public static readonly Feature CreateFollowUpOrders = new Feature(41, 0);

            public static readonly Feature ChangePriority = new Feature(42, 0);

            public static readonly Feature ChangeStatus = new Feature(43, 0);

            public static readonly Feature ChangeAnlage = new Feature(45, 0);

            public static readonly Feature ChangeText = new Feature(46, 0);

            public static readonly Feature ChangeWeitereInformationen = new Feature(47, 0);

            public static readonly Feature ShowUnterminierteAuftraege = new Feature(50, 0);
        }

        public class GlobalFeatures
        {
            ///Gibt an, welche Features in den Globalen Einstellungen als "globale Einschränkungen" gesetzt sind.

            public static readonly Feature ShowArbeitsbereiche = new Feature(1, -1, true);

            public static readonly Feature ShowOrt = new Feature(2, -1, true);

            public static readonly Feature ShowTechnikerUnterschrift = new Feature(3, -1, true);

            public static readonly Feature VonBisZeitErfassen = new Feature(4, -1, true);

            public static readonly Feature GewerblichMandantenUebergreifend = new Feature(9, -1, true);

            public static readonly Feature ChecklisteBegruendungspflicht = new Feature(10, -1, true);

            public static readonly Feature Fehlerprotokollierung = new Feature(11, -1, true);

            /// <summary>
            /// Time-selection settings use a default of -1, which ZeitauswahlFeature reads as all
            /// modes allowed.
            /// </summary>
            public static readonly ZeitauswahlFeature KundendienstZeiten = new ZeitauswahlFeature(12, true);

            public static readonly ZeitStandardFeature KundendienstStandardZeit = new ZeitStandardFeature(13, true);

            public static readonly ZeitauswahlFeature ProjektZeiten = new ZeitauswahlFeature(14, true);

            public static readonly ZeitStandardFeature ProjektStandardZeit = new ZeitStandardFeature(15, true);

            public static readonly Feature FahrtzeitInArbeitswerte = new Feature(16, -1, true);

            /// <summary>
            /// This reads the same global position 16 as FahrtzeitInArbeitswerte, so the two always
            /// agree.
            /// </summary>
            public static readonly Feature ArbeitswerteAnzeigen = new Feature(16, -1, true);
            
            public static readonly Feature KeineFolgeauftraege = new Feature(17, -1, true);
            
            public static readonly Feature AusgefuehrteArbeitPflicht = new Feature(18, 1, true);

            public static readonly Feature ZeitVorOrtPauseAnzeigen = new Feature(19, 1, true);

            public static readonly Feature HinweisZurBuchungAnzeigen = new Feature(20, 1, true);

            public static readonly Feature AnmerkungenEinblenden = new Feature(21, 0, true);

            public static readonly Feature ArbeitsbereichPflicht = new Feature(22, 0, true);

            public static readonly Feature HinweisFehlendeKundenunterschrift = new Feature(23, 0, true);

        }

        /// <summary>
        /// The member order fixes the numbers 0 to 7 that are parsed from storage and from the
        /// server reply. Reordering the members changes which package each number means.
        /// </summary>
        public enum Pakete
        {
            Undefiniert,
            Basis,
            Profi,
            Foto,
            Projekt,
            Service,
            Chef,
            Grund,
        }
    }

    /// <summary>
    /// Reads a single digit as the default time-entry mode.
    /// </summary>
    public class ZeitStandardFeature : Feature
    {
        public ZeitStandardFeature(int bit, bool global = false) : base(bit, -1, global)
        {
        }

        /// <summary>
        /// The values are compared as ints against GetValue. Keine matches only the -1 fallback.
        /// </summary>
        enum StandardWert
        {
            Keine = -1,
            Dauer = 0,
            Uhrzeit = 1,
            Arbeitswerte =2
        }

        public Leistung.ZeitModus GetDefaultZeitModus()
        {
            // The mapping works as follows. A missing position gives -1, which means None. 0 means
            // Dauer, 1 means VonBisZeit and 2 means Arbeitswerte, while 3 to 9 fall to None. A
            // non-digit character parses as 0 and becomes Dauer.
            int value = this.GetValue();

            switch (value)
            {
                case (int)StandardWert.Keine:
                    return Leistung.ZeitModus.None; 
                case (int)StandardWert.Dauer:
                    return Leistung.ZeitModus.Dauer;
                case (int)StandardWert.Uhrzeit:
                    return Leistung.ZeitModus.VonBisZeit;
                case (int)StandardWert.Arbeitswerte:
                    return Leistung.ZeitModus.Arbeitswerte;
                default:
                    return Leistung.ZeitModus.None;
            }
        }
    }

    /// <summary>
    /// Reads a single digit as a set of allowed time-entry modes. Each mode is checked by its
    /// number in Bits.
    /// </summary>
    public class ZeitauswahlFeature : Feature
    {
        public ZeitauswahlFeature(int bit, bool global = false) : base(bit, -1, global)
        {
        }

        public enum Bits
        {
            Dauer = 1,
            Uhrzeit = 2,
            Arbeitswert = 3,            
        }

        private bool IsSet(Bits bit)
        {
            // Only -1, meaning the position is missing, allows every mode. A stored '0' gives 0
            // and is passed on to Tools.IsBitSet like any other digit.
            var value = GetValue();
            if (value == -1)
            {
                return true;
            }
            else
            {
                return Tools.IsBitSet(value, (int)bit);
            }
        }

        public bool IsDauerSet() => IsSet(Bits.Dauer);

        public bool IsUhrzeitSet() => IsSet(Bits.Uhrzeit);

        public bool IsArbeitswertSet() => IsSet(Bits.Arbeitswert);
    }
}
