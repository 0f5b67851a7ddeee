/*
 * Stores application settings as name/value string rows in the Einstellungen table of a SQLite
 * database reached through SqliteDB. The nested Keys class defines each setting as a static Key
 * that pairs the stored row name with a default string, and callers pass these Key objects to the
 * static Lesen and Schreiben methods instead of raw names. Reading falls back to a key's default
 * when no row exists, and can target another database file through a path. Writing always opens
 * the default database and inserts or updates one row per key, saving each key separately.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;

namespace PrisaRo.Data
{
    /// <summary>
    /// Einstellung in der Datenbank
    /// <para>Meist Serversettings, welche auf allen Geräten zur Verfügung stehen sollen</para>
    /// </summary>
    public class Einstellung
    {
        /// <summary>
        /// NotMapped keeps this descriptor container out of the entity model, so only Key and Value
        /// of Einstellung become columns.
        /// </summary>
        [NotMapped]
        public class Keys
        {
            /// <summary>
            /// The string argument of each field is the row name stored in the Key column, so
            /// changing it makes previously saved values unreachable; the C# field name itself is
            /// never stored.
            /// </summary>
            public static Key DatabasePath = new Key("db_path");
            public static Key LastMigrationVersion = new Key("last_migration_version");
            public static Key LastMigrationVersionBeforeCreateAndAdd = new Key("last_migration_version_before_create_and_add");

            public static Key Kdnr = new Key("kdnr");
            public static Key Identnr = new Key("identnr");
            public static Key Persname = new Key("persname");
            public static Key Geraetnr = new Key("geraetnr");
            public static Key Geraetname = new Key("geraetname");
            public static Key AnfrageDomain = new Key("anfragedomain");
            public static Key AnfragePort = new Key("anfrageport");
            public static Key Authkey = new Key("authkey");
            public static Key Mandant = new Key("mandkey");
            public static Key Features = new Key("features");
            public static Key FeaturesGlobal = new Key("featuresglobal");
            public static Key Paket = new Key("paket");

            public static Key KdsAbgleichDatetime = new Key("kds_abgleich");
            public static Key NewsAbgleichDatetime = new Key("news_abgleich");
            public static Key LabelCompileDatetime = new Key("label_compile_datum");
            public static Key LabelMajorVersionNumber = new Key("label_major_versionnumber");
            public static Key LabelMinorVersionNumber = new Key("label_versionsnummer");

            public static Key MaxBildbreite = new Key("max_bildbreite");
            public static Key MaxBildhoehe = new Key("max_bildhoehe");
            /// <summary>
            /// A second constructor argument is returned when no row exists, for example
            /// Lesen(Keys.Bildqualitaet) yields "60" on an empty table; keys without one fall back
            /// to an empty string.
            /// </summary>
            public static Key Bildqualitaet = new Key("bildqualitaet", "60");
            public static Key InGalerieSpeichern = new Key("in_galerie_speichern");

            public static Key Liefermengeneinheiten = new Key("liefermengeneinheiten");
            public static Key Buchungenmonate = new Key("buchungenmonate", "1");
            public static Key TageRueckwirkend = new Key("tage_rueckwirkend");
            public static Key MaximalBisMonatsanfang = new Key("maximal_bis_monatsanfang");
            public static Key EditierenZulassen = new Key("editieren_zulassen");
            public static Key TageImVoraus = new Key("tage_im_voraus");
            public static Key ZwPruefung = new Key("zwpruefung");
            public static Key LetztesProjektLabelId = new Key("letztes_projekt_label_id");
            public static Key ArbeitswertInMinuten = new Key("arbeitswert_in_minuten");
            public static Key ZuletztGewaehlterKatalog = new Key("zuletzt_gewaehlter_katalog");
            public static Key KdMarketingschluesselNummer = new Key("kd_marketingschluessel_nr", "0");
            public static Key UnterschriftHinweis = new Key("unterschrifthinweis");
            public static Key Fotodokumentationspflicht = new Key("fotodokumentation", "0");
            
            /// <summary>
            /// Most flag defaults use "0" or "1", but a few keys further down use "false" or
            /// "true", so code that parses a flag has to match the format of that particular key.
            /// </summary>
            public static Key Stempeluhr = new Key("stempeluhr", "0");
            public static Key ZeitmeldungenMitGPS = new Key("zeitmeldungen_standorterfassung");
            public static Key GPSWarningAlreadyShown = new Key("gps_warning_already_shown", "0");
            public static Key StempeluhrPopupUnterdruecken = new Key("stempeluhr_popup_unterdruecken", "0");
            public static Key StempeluhrAuftragsOderProjektArbeitMoeglich = new Key("stempeluhr_auftrags_projektarbeit_moeglich");

            public static Key InactiveChecklisteItemsAusblenden = new Key("hide_inactive_clitems");
            /// <summary>
            /// Diese Einstellung dient nur dazu den LabelSelectedTheme Wert festzustellen
            /// und die Label Libary dann bei init aufzurufen.
            /// Sie wird nicht direkt von der LabelLibary verwendet.
            /// <para>Wert: 0 = Hell(Standard), 1=Dunkel, 2=Follow System</para>
            /// </summary>
            public static Key ThemeMode = new Key("theme_mode", "1");

            public static Key ProjListeShowBeschreibung = new Key("projliste_show_beschreibung", "0");
            public static Key ProjListeShowStatus = new Key("projliste_show_status", "0");
            public static Key ProjListeShowVerantwortlichen = new Key("projliste_show_verantwortlichen", "0");

            public static Key KdListeShowAnlagenstandort = new Key("kdliste_show_anlagenstandort", "0");
            public static Key KdListeShowSchluessel = new Key("kdliste_show_schluessel", "0");
            public static Key KdListeShowVerantwortlichen = new Key("kdliste_show_verantwortlichen", "0");

            public static Key MaterialSofortVerbaut = new Key("material_sofort_verbaut", "0");
            public static Key KeinMaterialMitMenge0 = new Key("kein_material_menge_0", "0");

            public static Key NumberLoggedInDevices = new Key("anzahl_geraete", "1");
            public static Key MaximalStampMinutes = new Key("max_stamp_minutes");

            /// <summary>
            /// The default 1440 equals 24 × 60 minutes, that is one day.
            /// </summary>
            public static Key MaximalStampMinutesInThePast = new Key("max_stamp_minutes_past", "1440");
            public static Key MaximalStampMinutesInTheFuture = new Key("max_stamp_minutes_future", "0");
            public static Key RoundToStartOfWorkTimeDifference = new Key("round_to_start_of_work", "0");
            public static Key AufgabeEmailSenden = new Key("aufgabe_email_senden", "0");
            public static Key AufgabeKeineEigeneEmailSenden = new Key("aufgabe_keine_eigene_email_senden", "0");
            public static Key AufgabeTeamEmailSenden = new Key("aufgabe_email_senden_team", "0");
            /// <summary>
            /// The unset value here is the text "false" rather than "0".
            /// </summary>
            public static Key HaveThumbnailsForMigratedImagesBeenCreated = new Key("have_thumbnails_for_migrated_images_been_created", "false");

            public static Key AbholidentKeineBestellungAnlegen = new Key("abhilident_keine_best", "0");
            public static Key ForceRotateSignaturePage = new Key("forceRotateSignaturePage", "1");
            /// <summary>
            /// The default is a word rather than a number, so not every Key holds a flag or a
            /// count.
            /// </summary>
            public static Key CheckKorrText = new Key("checkkorr", "Korrigiert");
            
            public static Key KdAnruferBezeichner = new Key("kd_anrufer_bezeichner");
            public static Key KdFremdnummer1Bezeichner = new Key("kd_fremdnummer1_bezeichner");
            public static Key KdFremdnummer2Bezeichner = new Key("kd_fremdnummer2_bezeichner");
            public static Key KdFremdnummer3Bezeichner = new Key("kd_fremdnummer3_bezeichner");
            public static Key KdZusatzauswahlBezeichner = new Key("kd_zusatzauswahl_bezeichner");
            public static Key KdAnruferMinLaenge = new Key("kd_anrufer_minLaenge");
            public static Key KdFremdnummer1MinLaenge = new Key("kd_fremdnummer1_minLaenge");
            public static Key KdFremdnummer2MinLaenge = new Key("kd_fremdnummer2_minLaenge");
            public static Key KdFremdnummer3MinLaenge = new Key("kd_fremdnummer3_minLaenge");
            /// <summary>
            /// Like the thumbnail key above, this default is the text "true", not "1".
            /// </summary>
            public static Key ScannerUseExtendedCode39 = new Key("scanner_use_extended_code_39", "true");

            /// <summary>
            /// Wenn aktiv so werden bei Kunden- und Projektmenteheiten alle bisherigen Leistungen
            /// für dieselbe Mensch-Anlage und erfasste Zeiten <= InRechnungZeit angeführt. 
            /// Angezeigt werden darin: Bez, Arbeitswert, Einheit, Anzahl, MenAnla, InRechnung, PreisAp, Summe in EUR ohne Material
            /// </summary>
            public static Key LeistungShowInRechnungZeit = new Key("leistung_show_inrechnungzeit", "0");
            public static Key KmAusZeitwirtschaft = new Key("km_aus_zeitwirtschaft", "0");
            public static Key KmAusZeitwirtschaftNurWennKmInAnlOdAdr = new Key("km_aus_zeitwirtschaft_nur_wenn_km_in_anl_od_adr", "0");
            public static Key FahrtstreckeErfassbar = new Key("fahrtstrecke_erfassbar", "0");

            public static Key KIVerfuegbar = new Key("ki_aktiv", "0");
            public static Key KIUebersetzenVerfuegbar = new Key("ki_uebersetzen_verfuegbar", "0");
            public static Key KIVerbessernVerfuegbar = new Key("ki_verbessern_verfuegbar", "0");
            public static Key KIVorschlagVerfuegbar = new Key("ki_vorschlag_verfuegbar", "0");

            public static Key VersionAndBuildNumber = new Key("version_and_build_number");
            public static Key IsMaui = new Key("is_maui", "0");

            public static Key MobilerKatalogNurArtikelNr = new Key("mobilerkatalog_nurartikelnr", "0");
            public static Key MobilerKatalogEindeutig = new Key("mobilerkatalog_eindeutig", "0");

            /// <summary>
            /// Key overrides neither Equals nor GetHashCode, so two Key objects with the same Name
            /// are different dictionary keys; results from Lesen must be looked up with the same
            /// static instances that were passed in.
            /// </summary>
            [NotMapped]
            public class Key
            {
                public string DefaultValue { get; set; }
                /// <summary>
                /// With defaultValue omitted the default is an empty string, never null.
                /// </summary>
                public Key(string name, string defaultValue = "")
                {
                    Name = name;
                    DefaultValue = defaultValue;
                }

                /// <summary>
                /// Name can be assigned only in this constructor or by a derived class, so a Key's
                /// row name stays fixed for outside code.
                /// </summary>
                public string Name { get; protected set; }
            }
        }

        /// <summary>
        /// KeyAttribute makes the setting name the primary key, so each name has at most one row;
        /// Lesen and Schreiben depend on this when they take the first match.
        /// </summary>
        [Key]
        [Required]
        public string Key { get; set; }

        /// <summary>
        /// Value is always a string, and numbers, flags and texts are stored and returned without
        /// conversion.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Reads several settings at once and returns a dictionary keyed by the Key instances
        /// passed in. A Key that appears twice in the collection only overwrites its own entry.
        /// </summary>
        public static Dictionary<Keys.Key, string> Lesen(ICollection<Keys.Key> keys, string dbPfad = null)
        {
            Dictionary<Keys.Key, string> output = new Dictionary<Keys.Key, string>();
            foreach (Keys.Key key in keys)
            {
                // Filling in the defaults first makes sure every requested key is in the result
                // even when the early return below skips the database.
                output[key] = key.DefaultValue;
            }

            // When the given path does not exist, the defaults are returned without opening a
            // database. This includes an empty string, since File.Exists("") is false, so the
            // parameterless SqliteDB below is reached only when dbPfad is null.
            if (dbPfad != null && !File.Exists(dbPfad))
                return output;

            using (var db = !string.IsNullOrEmpty(dbPfad) ? new SqliteDB(dbPfad) : new SqliteDB())
            {
                foreach (Keys.Key key in keys)
                {
                    // Each key is a separate query on the same context, so n keys mean n lookups.
                    Einstellung setting = db.Einstellungen.FirstOrDefault(setting => setting.Key == key.Name);
                    if (setting == null)
                    {
                        output[key] = key.DefaultValue;
                        continue;
                    }

                    // An existing row wins even when its Value is null or empty; the default
                    // applies only when the row is absent.
                    output[key] = setting.Value;
                }
            }

            return output;
        }

        public static string Lesen(Keys.Key key, string dbPfad = null)
        {
            // For a missing database file this overload returns an empty string, not
            // key.DefaultValue, so Keys.Bildqualitaet yields "" here but "60" from the collection
            // overload.
            if(dbPfad != null && !File.Exists(dbPfad))
                return "";

            using (var db = !string.IsNullOrEmpty(dbPfad) ? new SqliteDB(dbPfad) : new SqliteDB())
            {
                Einstellung setting = db.Einstellungen.FirstOrDefault(setting => setting.Key == key.Name);
                if (setting == null)
                    return key.DefaultValue;

                return setting.Value;
            }
        }

        /// <summary>
        /// Inserts or updates the row named key.Name in the default database. There is no path
        /// parameter, so a setting read from another file through dbPfad cannot be written back
        /// with this method.
        /// </summary>
        public static void Schreiben(Keys.Key key, string value)
        {
            using (var db = new SqliteDB())
            {
                Einstellung setting = db.Einstellungen.FirstOrDefault(setting => setting.Key == key.Name);
                // With no row yet, a new entity holding the given value, which may be null, is
                // added.
                if(setting == null)
                {
                    setting = new Einstellung
                    {
                        Key = key.Name,
                        Value = value
                    };
                    db.Einstellungen.Add(setting);
                }
                else
                {
                    setting.Value = value;
                    // Update marks the whole tracked row as modified before saving.
                    db.Einstellungen.Update(setting);
                }
                // Each call commits at once in its own context.
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Sends each pair through the single-key Schreiben, so every pair opens its own context
        /// and commits on its own. If one of them throws, the pairs already handled stay saved and
        /// the rest are not written.
        /// </summary>
        public static void Schreiben(IDictionary<Keys.Key, string> pairs)
        {
            foreach (var item in pairs)
            {
                Schreiben(item.Key, item.Value);
            }
        }
    }
}
