using PrisaRo.Data.Database;
using PrisaRo.Data.FileSystem;
using PrisaRo.Dependencies;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrisaRo.Data
{
    /// <summary>
    /// Owns one SqliteDB context, which Raw shares, for its whole lifetime. Dispose the instance
    /// when the migration run is finished so the context is released.
    /// </summary>
    public class Migration : IDisposable
    {
        /// <summary>
        /// Must equal the highest key registered in MigrationsAfterCreateAndAdd. To add a step,
        /// register it as key 26 and raise this value to 26. A gap in the keys is skipped, but the
        /// counter still advances past it.
        /// </summary>
        public static readonly int LatestMigrationVersion = 25;
        /// <summary>
        /// Upper bound for the pre-sync loop, matched to the single key registered in
        /// MigrationsBeforeCreateAndAdd.
        /// </summary>
        public static readonly int LatestMigrationVersionBeforeCreateAndAdd = 1;
        
        /// <summary>
        /// Null means the stored value has not been read yet. The getter fills it on first access,
        /// and later reads come from this field.
        /// </summary>
        private int? _MigrationVersionBeforeCreateAndAdd;
        private int? _MigrationVersionAfterCreateAndAdd;
        /// <summary>
        /// Null means not loaded. After the first load it holds the saved script, or an empty
        /// string when none could be read.
        /// </summary>
        private string _DbGenScriptPrev;
        private string _DbGenScript;

        /// <summary>
        /// Lazily reads the persisted counter. The private setter updates the cache and writes both
        /// stores in one step.
        /// </summary>
        public int MigrationVersionBeforeCreateAndAdd
        {
            get
            {
                if (!_MigrationVersionBeforeCreateAndAdd.HasValue)
                {
                    _MigrationVersionBeforeCreateAndAdd = GetMigrationVersionBeforeCreateAndAdd();
                }

                return _MigrationVersionBeforeCreateAndAdd.Value;
            }
            private set
            {
                _MigrationVersionBeforeCreateAndAdd = value;
                // Persisting on every assignment means a crash after step n leaves the counter at
                // n. On the next start, ExecuteMigrations resumes with step n + 1 instead of
                // repeating finished steps.
                SetMigrationVersionBeforeCreateAndAdd(value);
            }
        }

        public int MigrationVersionAfterCreateAndAdd
        {
            get
            {
                if(!_MigrationVersionAfterCreateAndAdd.HasValue)
                {
                    _MigrationVersionAfterCreateAndAdd = GetMigrationVersionAfterCreateAndAdd();
                }

                return _MigrationVersionAfterCreateAndAdd.Value;
            }
            private set
            {
                _MigrationVersionAfterCreateAndAdd = value;
                SetMigrationVersionAfterCreateAndAdd(value);
            }
        }

        /// <summary>
        /// Maps a 1-based step number to its action. Step n runs when the stored counter is n - 1.
        /// </summary>
        private Dictionary<int, MigrationStep> MigrationsBeforeCreateAndAdd
        {
            get;
            set;
        }

        private Dictionary<int, MigrationStep> MigrationsAfterCreateAndAdd
        {
            get;
            set;
        }

        /// <summary>
        /// Wraps the same context as DbContext, so raw statements and EF changes share one database
        /// connection.
        /// </summary>
        private RawSQL Raw
        {
            get;
            set;
        }

        private SqliteDB DbContext 
        {
            get;
            set;
        }

        /// <summary>
        /// Create script saved after the last successful schema sync, or empty when none exists. It
        /// is compared with DbGenScript to decide whether a sync is needed.
        /// </summary>
        public string DbGenScriptPrev
        {
            get
            {
                if (_DbGenScriptPrev == null)
                {
                    _DbGenScriptPrev = GetPreviousDbGenScript();
                }

                return _DbGenScriptPrev;
            }
        }

        /// <summary>
        /// Create script that EF Core derives from the current model. It is generated once per
        /// instance and then cached.
        /// </summary>
        public string DbGenScript
        {
            get
            {
                if (_DbGenScript == null)
                {
                    // Trimmed so the comparison with the saved copy is not thrown off by leading
                    // or trailing whitespace. The saved copy is itself written from this trimmed
                    // text.
                    _DbGenScript = DbContext.Database.GenerateCreateScript().Trim();
                }

                return _DbGenScript;
            }
        }

        /// <summary>
        /// Builds the context and registers all steps. The order of the keys is the order in which
        /// steps run on an older database.
        /// </summary>
        public Migration()
        {
            DbContext = new SqliteDB();
            Raw = new RawSQL(DbContext);
            MigrationsBeforeCreateAndAdd = new Dictionary<int, MigrationStep>();

            // Runs before the schema sync. The sync therefore finds the new column names already
            // present and does not add them as empty columns, which would make the guarded renames
            // skip.
            MigrationsBeforeCreateAndAdd.Add(1, new MigrationStep(RenameAuftragsfelder));

            MigrationsAfterCreateAndAdd = new Dictionary<int, MigrationStep>();

            // Steps from here on run after the sync, so any column they write to or read from the
            // current model already exists.
            MigrationsAfterCreateAndAdd.Add(1, new MigrationStep(KundendienstMehrereLeistungen));
            MigrationsAfterCreateAndAdd.Add(2, new MigrationStep(StundenartOhneBerechnung));
            MigrationsAfterCreateAndAdd.Add(3, new MigrationStep(LeistungUploadStatus));
            MigrationsAfterCreateAndAdd.Add(4, new MigrationStep(LetztesProjektLabelId));
            MigrationsAfterCreateAndAdd.Add(5, new MigrationStep(KatalogIsDalvelia));
            MigrationsAfterCreateAndAdd.Add(6, new MigrationStep(Abschlusscheckliste));
            MigrationsAfterCreateAndAdd.Add(7, new MigrationStep(SavePaketToPreferences));
            MigrationsAfterCreateAndAdd.Add(8, new MigrationStep(MarkAllOrdersAsSignableByCustomer));
            MigrationsAfterCreateAndAdd.Add(9, new MigrationStep(SetLagerkennzeichen));
            MigrationsAfterCreateAndAdd.Add(10, new MigrationStep(DropAdnrColumnFromAdtel));
            MigrationsAfterCreateAndAdd.Add(11, new MigrationStep(RenameAdnrColumnToAnlageLabelIdInKarteieintrag));
            MigrationsAfterCreateAndAdd.Add(12, new MigrationStep(ZulagenMobilVerfuegbar));
            MigrationsAfterCreateAndAdd.Add(13, new MigrationStep(ZusatzarbeitInLeistung));
            MigrationsAfterCreateAndAdd.Add(14, new MigrationStep(MoveDataFromFotosToLocalFile));
            // Runs the same method as step 13 again. That method recomputes the flag from
            // Stundenart each time, so running it twice gives the same result.
            MigrationsAfterCreateAndAdd.Add(15, new MigrationStep(ZusatzarbeitInLeistung));
            MigrationsAfterCreateAndAdd.Add(16, new MigrationStep(DropFotosTable));
            MigrationsAfterCreateAndAdd.Add(17, new MigrationStep(Termineingrenzung));
            MigrationsAfterCreateAndAdd.Add(18, new MigrationStep(KdStatus));
            MigrationsAfterCreateAndAdd.Add(19, new MigrationStep(KdPrioritaeten));
            MigrationsAfterCreateAndAdd.Add(20, new MigrationStep(RemovePrioritaetColorFieldsFromVersion2_2_4));
            // Delegates to a static method on KDAuftrProperties instead of a method of this class.
            MigrationsAfterCreateAndAdd.Add(21, new MigrationStep(KDAuftrProperties.MigrateUploadStatus));
            MigrationsAfterCreateAndAdd.Add(22, new MigrationStep(MigrateDocuments));
            MigrationsAfterCreateAndAdd.Add(23, new MigrationStep(MigrateImageQuality));
            MigrationsAfterCreateAndAdd.Add(24, new MigrationStep(MigrateSignatureUploadStatus));
            MigrationsAfterCreateAndAdd.Add(25, new MigrationStep(MigrateScannerMode));
        }

        /// <summary>
        /// Static helper outside the step tables. It reads the suppression row for the time-clock
        /// popup, drops the table, and only writes the setting "1" when such a row existed.
        /// </summary>
        public static void MigrateStempelUhrPopupUnterdruecken()
        {
            using (var dbContext = new SqliteDB())
            {
                RawSQL rawSQL = new RawSQL(dbContext);
                var result = rawSQL.Select("SELECT * FROM PopupSupression WHERE Key='StempeluhrPopup'");
                // The table is dropped before the count check, so it is removed even when no row
                // matched.
                dbContext.DropTable("PopupSupression");

                if (result.Count == 0)
                {
                    return;
                }
            }

            // Written after the using block, so the context is already disposed when Einstellung
            // writes the setting.
            Einstellung.Schreiben(Einstellung.Keys.StempeluhrPopupUnterdruecken, "1");
        }

        /// <summary>
        /// Shifts the stored theme number up by one, for example "2" becomes "3". int.Parse throws
        /// when the setting is empty or not numeric. Each call shifts again, so a caller must run
        /// it only once per database.
        /// </summary>
        public static void MigrateThemeEnum()
        {
            int theme = int.Parse(Einstellung.Lesen(Einstellung.Keys.ThemeMode));
            // Wir verschieben alle erwischten Werte nach oben, der alte Wert 0 ist weg
            theme++;
            Einstellung.Schreiben(Einstellung.Keys.ThemeMode, theme.ToString());
        }

        /// <summary>
        /// Removes the EntityBackupId column from Anlagen. It then deletes every EntityBackup row
        /// whose Typename is Anlage and sets ModifiedInApp = 1 on the Anlage with the same LabelId.
        /// Backups without a matching Anlage are just deleted.
        /// </summary>
        public static void MigrateAnlageEntityBackupToAnlageModifiedInApp()
        {
            using(SqliteDB db = new SqliteDB())
            {
                RawSQL raw = new RawSQL(db);
                raw.DropColumn("Anlagen", "EntityBackupId");

                var anlageEntitys = db.EntityBackups.Where(eb => eb.Typename == nameof(Anlage)).ToList();
                foreach (var anlageEntity in anlageEntitys)
                {
                    db.EntityBackups.Remove(anlageEntity);
                    var anlage = db.Anlagen.FirstOrDefault(a => a.LabelId == anlageEntity.LabelId);

                    if (anlage != null)
                    {
                        anlage.ModifiedInApp = 1;
                    }
                }
                // A single SaveChanges commits all removals and flags together after the loop.
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Carries Versendet = 1 over into UploadStatus = 1 and then removes Versendet. The update
        /// has to come first because the drop destroys the source data.
        /// </summary>
        private void MigrateSignatureUploadStatus()
        {
            string sql = $"UPDATE Unterschriften SET UploadStatus=1 WHERE Versendet=1;";
            DbContext.Database.ExecuteSqlRaw(sql);

            if (DbContext.ColumnExists("Unterschriften", "Versendet"))
            {
                Raw.DropColumn("Unterschriften", "Versendet");
            }
        }

        /// <summary>
        /// Normalises the "bildqualitaet" setting to a number no higher than 70. Missing setting: a
        /// row with "60" is inserted. Empty or unparsable value: set to "60". Above 70: capped, so
        /// "85" becomes "70". A value such as "50" is left as it is.
        /// </summary>
        private void MigrateImageQuality()
        {
            Einstellung bildqualitaet = DbContext.Einstellungen.FirstOrDefault(e => e.Key == "bildqualitaet");
            
            if(bildqualitaet == null)
            {
                bildqualitaet = new Einstellung { Key = "bildqualitaet", Value = "60" };
                DbContext.Einstellungen.Add(bildqualitaet);
                DbContext.SaveChanges();

                return;
            }

            if (string.IsNullOrEmpty(bildqualitaet.Value))
            {
                bildqualitaet.Value = "60";
                DbContext.Update(bildqualitaet);
                DbContext.SaveChanges();

                return;
            }
            
            // float.TryParse without a culture argument parses with the current culture.
            if (!float.TryParse(bildqualitaet.Value, out float broken))
            {
                bildqualitaet.Value = "60";
                DbContext.Update(bildqualitaet);
                DbContext.SaveChanges();

                return;
            }

            if(broken > 70)
            {
                bildqualitaet.Value = "70";
                DbContext.Update(bildqualitaet);
                DbContext.SaveChanges();

                return;
            }
        }

        /// <summary>
        /// Replaces the stored scanner type names with their numeric codes: NoScanner becomes "0",
        /// CameraScanner "1", ScannerDevice "2". Any other value, such as one already converted,
        /// stays unchanged, so a second run changes nothing.
        /// </summary>
        private void MigrateScannerMode()
        {
            var scannerTypeSetting = DbContext.Einstellungen.FirstOrDefault(setting => setting.Key == "scanner_type");

            if (scannerTypeSetting == null)
            {
                return;
            }

            if(scannerTypeSetting.Value == "NoScanner")
            {
                scannerTypeSetting.Value = "0";
            }
            else if(scannerTypeSetting.Value == "CameraScanner")
            {
                scannerTypeSetting.Value = "1";
            }
            else if (scannerTypeSetting.Value == "ScannerDevice")
            {
                scannerTypeSetting.Value = "2";
            }

            // SaveChanges writes nothing when no branch above changed the value.
            DbContext.SaveChanges();
        }

        /// <summary>
        /// Marks as uploadable every MatDokument with LabelId 0 and Quelle 1 that has a ProjektId
        /// above 0 and a KdAuftragId of 0. All flags are saved in one SaveChanges.
        /// </summary>
        private void MigrateDocuments()
        {
            List<MatDokument> matDokumente = DbContext.MatDokumente.Where(d => d.LabelId == 0 && d.Quelle == 1 && d.ProjektId > 0 && d.KdAuftragId == 0).ToList();

            if (matDokumente.Count == 0)
            {
                return;
            }

            foreach (var matDokument in matDokumente)
            {
                matDokument.IsUploadable = true;
            }

            DbContext.SaveChanges();
        }
        /// <summary>
        /// Runs as step 16, after step 14 has copied the Fotos rows into LocalFiles. Swapping the
        /// two steps would lose those rows.
        /// </summary>
        private void DropFotosTable()
        {
            if (DbContext.TableExists("Fotos"))
            {
                DbContext.DropTable("Fotos");
            }
        }
        /// <summary>
        /// For each Leistung with LabelId 0, copies Regiekennzeichen from the Stundenart whose
        /// LabelId equals the Leistung's StundenartLabelId into IsZusatzarbeit. A Leistung without
        /// a matching Stundenart keeps its value.
        /// </summary>
        private void ZusatzarbeitInLeistung()
        {
            // All Stundenarten are loaded into memory once, so the loop matches them without a
            // query per Leistung.
            List<Stundenart> stundenarten = DbContext.Stundenarten.ToList();
            List<Leistung> leistungen = DbContext.Leistungen.Where(l => l.LabelId == 0).ToList();

            if (leistungen.Count > 0)
            {
                foreach (Leistung leistung in leistungen)
                {
                    Stundenart stundenart = stundenarten.FirstOrDefault(s => s.LabelId == leistung.StundenartLabelId);

                    if (stundenart != null)
                    {
                        leistung.IsZusatzarbeit = stundenart.Regiekennzeichen;
                    }
                }

                DbContext.SaveChanges();
            }
        }

        /// <summary>
        /// When AdTel has both columns, copies Adnr into AddressLabelId for every row and then
        /// drops Adnr. Any exception is swallowed, so ExecuteMigrations still advances the counter
        /// past this step.
        /// </summary>
        private void DropAdnrColumnFromAdtel()
        {
            try
            {
                if (DbContext.ColumnExists("AdTel", "Adnr") && DbContext.ColumnExists("AdTel", "AddressLabelId"))
                {
                    // Holds the connection open across the copy and the table rebuild in
                    // DropColumn, which starts a transaction on that connection.
                    DbContext.Database.OpenConnection();
                    DbContext.Database.ExecuteSqlRaw($"UPDATE AdTel SET AddressLabelId = Adnr");
                    Raw.DropColumn("AdTel", "Adnr");
                    DbContext.Database.CloseConnection();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Sets MobilVerfuegbar to 1 on every Zulage row.
        /// </summary>
        private void ZulagenMobilVerfuegbar()
        {
            string sql = $"UPDATE Zulagen SET MobilVerfuegbar=1;";
            DbContext.Database.ExecuteSqlRaw(sql);
        }

        /// <summary>
        /// One statement flags every article with Lagerkennzeichen = 1 and copies Menge into
        /// Sollmenge, so a row with Menge 5 gets Sollmenge 5.
        /// </summary>
        private void SetLagerkennzeichen()
        {
            string sql = $"UPDATE MatArtikel SET Lagerkennzeichen=1, Sollmenge=Menge;";
            DbContext.Database.ExecuteSqlRaw(sql);
        }

        /// <summary>
        /// Copies Adnr into AnlageLabelId for every Karteieintrag and then drops Adnr. Once Adnr is
        /// gone the early return makes later runs do nothing. AnlageLabelId must already exist,
        /// which the schema sync before this step provides.
        /// </summary>
        private void RenameAdnrColumnToAnlageLabelIdInKarteieintrag()
        {
            try
            {
                if (!DbContext.ColumnExists("Karteieintraege", "Adnr"))
                {
                    return;
                }
                DbContext.Database.OpenConnection();
                DbContext.Database.ExecuteSqlRaw($"UPDATE Karteieintraege SET AnlageLabelId = Adnr");
                Raw.DropColumn("Karteieintraege", "Adnr");
                DbContext.Database.CloseConnection();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Drops each of the three colour columns only if it is still present. The checks are
        /// independent, so a partly cleaned table is handled too.
        /// </summary>
        private void RemovePrioritaetColorFieldsFromVersion2_2_4()
        {
            if (DbContext.ColumnExists("Prioritaeten", "Farbe"))
            {
                Raw.DropColumn("Prioritaeten", "Farbe");
            }

            if (DbContext.ColumnExists("Prioritaeten", "Schriftfarbe"))
            {
                Raw.DropColumn("Prioritaeten", "Schriftfarbe");
            }

            if (DbContext.ColumnExists("Prioritaeten", "IsDefaultColor"))
            {
                Raw.DropColumn("Prioritaeten", "IsDefaultColor");
            }
        }

        /// <summary>
        /// Renames seven KDAuftraege columns. Each rename happens only when the old name exists and
        /// the new one does not, so a rerun or a database that already uses the new names is left
        /// alone. It needs a SQLite build that supports ALTER TABLE ... RENAME COLUMN.
        /// </summary>
        private void RenameAuftragsfelder()
        {
            if(DbContext.ColumnExists("KDAuftraege", "MonteurId") && !DbContext.ColumnExists("KDAuftraege", "MonteurLabelId"))
            {
                Raw.RenameColumn("KDAuftraege", "MonteurId", "MonteurLabelId");
            }

            if (DbContext.ColumnExists("KDAuftraege", "AdrBauId") && !DbContext.ColumnExists("KDAuftraege", "AdrBauLabelId"))
            {
                Raw.RenameColumn("KDAuftraege", "AdrBauId", "AdrBauLabelId");
            }

            if (DbContext.ColumnExists("KDAuftraege", "AdrRgId") && !DbContext.ColumnExists("KDAuftraege", "AdrRgLabelId"))
            {
                Raw.RenameColumn("KDAuftraege", "AdrRgId", "AdrRgLabelId");
            }

            if (DbContext.ColumnExists("KDAuftraege", "PrioritaetId") && !DbContext.ColumnExists("KDAuftraege", "PrioritaetNummer"))
            {
                Raw.RenameColumn("KDAuftraege", "PrioritaetId", "PrioritaetNummer");
            }

            if (DbContext.ColumnExists("KDAuftraege", "AnlageId") && !DbContext.ColumnExists("KDAuftraege", "AnlageLabelId"))
            {
                Raw.RenameColumn("KDAuftraege", "AnlageId", "AnlageLabelId");
            }

            if (DbContext.ColumnExists("KDAuftraege", "Datum") && !DbContext.ColumnExists("KDAuftraege", "Auftragsdatum"))
            {
                Raw.RenameColumn("KDAuftraege", "Datum", "Auftragsdatum");
            }

            if (DbContext.ColumnExists("KDAuftraege", "ProjektId") && !DbContext.ColumnExists("KDAuftraege", "ProjektLabelId"))
            {
                Raw.RenameColumn("KDAuftraege", "ProjektId", "ProjektLabelId");
            }
        }

        /// <summary>
        /// Runs in three phases: pre-sync steps, the schema sync if the scripts differ, then
        /// post-sync steps. A step that throws stops the run before its counter is incremented, so
        /// the next start retries that same step.
        /// </summary>
        public async Task ExecuteMigrations()
        {
            // The getter returns the cached counter, so each loop test only reads a field. The
            // setter below persists each increment.
            while (MigrationVersionBeforeCreateAndAdd < LatestMigrationVersionBeforeCreateAndAdd)
            {
                if(MigrationsBeforeCreateAndAdd.ContainsKey(MigrationVersionBeforeCreateAndAdd + 1))
                {
                    MigrationStep step = MigrationsBeforeCreateAndAdd[MigrationVersionBeforeCreateAndAdd + 1];
                    
                    // A MigrationStep carries either a synchronous action or an async function.
                    // The action is preferred when set, otherwise the function is awaited.
                    if (step.MigrationAction != null)
                    {
                        step.MigrationAction();
                    }
                    else
                    {
                        await step.MigrationAsyncFunction();
                    }
                }

                // Incremented even when no step is registered for the number, so gaps in the keys
                // are skipped without error.
                MigrationVersionBeforeCreateAndAdd += 1;
            }

            // Only a textual difference between the new and saved scripts triggers the sync. The
            // sync stores the new script on success, so the next start skips this block.
            if (AreTablesColumnsOrIndexesMissing())
            {
                CreateAndAddMissingTablesColumnsAndIndexes();
            }

            while (MigrationVersionAfterCreateAndAdd < LatestMigrationVersion)
            {
                if (MigrationsAfterCreateAndAdd.ContainsKey(MigrationVersionAfterCreateAndAdd + 1))
                {
                    MigrationStep step = MigrationsAfterCreateAndAdd[MigrationVersionAfterCreateAndAdd + 1];

                    if (step.MigrationAction != null)
                    {
                        step.MigrationAction();
                    }
                    else
                    {
                        await step.MigrationAsyncFunction();
                    }
                }

                MigrationVersionAfterCreateAndAdd += 1;
            }
        }
        /// <summary>
        /// Returns false whenever the schemas differ. Otherwise it returns true only if both
        /// counters equal their latest values. Reading DbGenScript here generates the create script
        /// if it is not cached yet.
        /// </summary>
        public bool IsMigrated()
        {
            if(AreTablesColumnsOrIndexesMissing())
            {
                return false;
            }

            return MigrationVersionBeforeCreateAndAdd == LatestMigrationVersionBeforeCreateAndAdd && MigrationVersionAfterCreateAndAdd == LatestMigrationVersion;
        }

        /// <summary>
        /// Marks every step as done without running it and stores the current script as the
        /// baseline for later comparisons. It uses the static setters, which leave this instance's
        /// cached counters unchanged; a new Migration instance reads the new values.
        /// </summary>
        public void SetMigrationVersionToLatestVersion()
        {
            SaveDbGenScript();
            SetMigrationVersionBeforeCreateAndAdd(LatestMigrationVersionBeforeCreateAndAdd);
            SetMigrationVersionAfterCreateAndAdd(LatestMigrationVersion);
        }

        /// <summary>
        /// Stores the script in a file in the data directory and removes the Preferences copy.
        /// GetPreviousDbGenScript reads the file first and uses Preferences only when the file is
        /// absent.
        /// </summary>
        private void SaveDbGenScript()
        {
            Preferences.Remove("DbGenScript");
            File.WriteAllText(Path.Combine(LocalDirectory.DataDirectoryPath, "DbGenScript.txt"), DbGenScript);
        }

        /// <summary>
        /// Writes the counter to both stores. GetMigrationVersionBeforeCreateAndAdd reconciles them
        /// by taking the larger value.
        /// </summary>
        private static void SetMigrationVersionBeforeCreateAndAdd(int migrationVersion)
        {
            Preferences.Set("MigrationVersionBeforeCreateAndAdd", migrationVersion);
            Einstellung.Schreiben(Einstellung.Keys.LastMigrationVersionBeforeCreateAndAdd, migrationVersion.ToString());
        }

        private static void SetMigrationVersionAfterCreateAndAdd(int migrationVersion)
        {
            Preferences.Set("MigrationVersion", migrationVersion);
            Einstellung.Schreiben(Einstellung.Keys.LastMigrationVersion, migrationVersion.ToString());
        }

        /// <summary>
        /// Reads both stores and returns the larger value. Example: setting "3" and preference 5
        /// gives 5. An empty or non-numeric setting falls back to the preference, which defaults to
        /// 0, so a fresh install starts at step 1.
        /// </summary>
        private static int GetMigrationVersionBeforeCreateAndAdd()
        {
            string fromSetting = Einstellung.Lesen(Einstellung.Keys.LastMigrationVersionBeforeCreateAndAdd);
            int fromPref = Preferences.Get("MigrationVersionBeforeCreateAndAdd", 0);

            if(!string.IsNullOrEmpty(fromSetting) && int.TryParse(fromSetting, out int fromSettingInt))
            {
                return Math.Max(fromSettingInt, fromPref);
            }
            else
            {
                return fromPref;
            }
        }

        /// <summary>
        /// Same rule as the pre-sync reader, but for the post-sync counter and the MigrationVersion
        /// preference. It is public so callers can check progress without creating an instance.
        /// </summary>
        public static int GetMigrationVersionAfterCreateAndAdd()
        {
            string fromSetting = Einstellung.Lesen(Einstellung.Keys.LastMigrationVersion);
            int fromPref = Preferences.Get("MigrationVersion", 0);

            if (!string.IsNullOrEmpty(fromSetting) && int.TryParse(fromSetting, out int fromSettingInt))
            {
                return Math.Max(fromSettingInt, fromPref);
            }
            else
            {
                return fromPref;
            }
        }
        #region Eigene MigrationsAktionen
        /// <summary>
        /// For every Prioritaet, moves LabelId into Nummer and sets LabelId to 0. A row with
        /// LabelId 7 ends with Nummer '7' and LabelId '0'.
        /// </summary>
        private void KdPrioritaeten()
        {
            List <Dictionary<string, object>> rows = Raw.Select($"SELECT Id, LabelId, Nummer FROM Prioritaeten");

            foreach(Dictionary<string, object> row in rows)
            {
                // SQLite integers come back from the reader as long. A NULL value would arrive as
                // DBNull and fail this cast.
                long rowLabelId = (long)row["LabelId"];
                Raw.Database.ExecuteSqlRaw(
                                    $"UPDATE Prioritaeten SET Nummer = '{rowLabelId}', LabelId='0' " +
                                    $"WHERE Id = {(long)row["Id"]}");
            }
        }

        /// <summary>
        /// Drops Leistungen.StatusLabelId. Where StatusId and Statusnummer both exist, it converts
        /// old status ids to numbers by multiplying by 100 and then drops StatusId. Example:
        /// StatusId 3 becomes Statusnummer '300'.
        /// </summary>
        private void KdStatus()
        {
            if (DbContext.ColumnExists("Leistungen", "StatusLabelId"))
            {
                Raw.DropColumn("Leistungen", "StatusLabelId");
            }

            if(DbContext.ColumnExists("KDAuftraege", "StatusId") && DbContext.ColumnExists("KDAuftraege", "Statusnummer"))
            {
                List<Dictionary<string, object>> rows = Raw.Select($"SELECT Id, StatusId, Statusnummer FROM KDAuftraege");

                foreach (Dictionary<string, object> row in rows)
                {
                    long newStatus = ((long)row["StatusId"]) * 100;
                    Raw.Database.ExecuteSqlRaw(
                                        $"UPDATE KDAuftraege SET Statusnummer = '{newStatus}' " +
                                        $"WHERE Id = {(long)row["Id"]}");
                }
                // Dropped only after every row has been rewritten, because each update reads
                // StatusId from the rows selected above.
                Raw.DropColumn("KDAuftraege", "StatusId");
            }

            if(DbContext.ColumnExists("Logbucheintraege", "StatusId") && DbContext.ColumnExists("Logbucheintraege", "Statusnummer"))
            {
                List<Dictionary<string, object>> rows = Raw.Select($"SELECT Id, StatusId, Statusnummer FROM Logbucheintraege");

                foreach (Dictionary<string, object> row in rows)
                {
                    long newStatus = ((long)row["StatusId"]) * 100;
                    Raw.Database.ExecuteSqlRaw(
                                        $"UPDATE Logbucheintraege SET Statusnummer = '{newStatus}' " +
                                        $"WHERE Id = {(long)row["Id"]}");
                }
                Raw.DropColumn("Logbucheintraege", "StatusId");
            }

            {
                // This block has no guard, so it runs every time the step runs. Each KDStatus gets
                // Statusnummer = LabelId × 100 and LabelId '0', so LabelId 4 becomes 400.
                List<Dictionary<string, object>> rows = Raw.Select($"SELECT Id, LabelId, Statusnummer FROM KDStati");

                foreach (Dictionary<string, object> row in rows)
                {
                    long rowLabelId = ((long)row["LabelId"]) * 100;
                    Raw.Database.ExecuteSqlRaw(
                                        $"UPDATE KDStati SET Statusnummer = '{rowLabelId}', LabelId = '0' " +
                                        $"WHERE Id = {(long)row["Id"]}");
                }
            }
        }
        /// <summary>
        /// Replaces the TerminVon and TerminBis columns with fresh nullable TEXT columns while
        /// keeping their values. The old columns are renamed to …Alt, the new ones are added, the
        /// values are copied row by row, and the …Alt columns are dropped.
        /// </summary>
        private void Termineingrenzung()
        {
            if (DbContext.ColumnExists("KDAuftraege", "TerminVon") && !DbContext.ColumnExists("KDAuftraege", "TerminVonAlt"))
            {
                Raw.RenameColumn("KDAuftraege", "TerminVon", "TerminVonAlt");
            }

            if (DbContext.ColumnExists("KDAuftraege", "TerminBis") && !DbContext.ColumnExists("KDAuftraege", "TerminBisAlt"))
            {
                Raw.RenameColumn("KDAuftraege", "TerminBis", "TerminBisAlt");
            }

            if (!DbContext.ColumnExists("KDAuftraege", "TerminVon"))
                Raw.AddColumn("KDAuftraege", Migration.ColumnDefinition.AddableColumnDefinition.GetNullableColumnDefinition("TerminVon", SQLType.Text));

            if (!DbContext.ColumnExists("KDAuftraege", "TerminBis"))
                Raw.AddColumn("KDAuftraege", Migration.ColumnDefinition.AddableColumnDefinition.GetNullableColumnDefinition("TerminBis", SQLType.Text));

            
                // The select names both …Alt columns, so it needs the renames above to have
                // happened in this run or an earlier one.
                List<Dictionary<string, object>> rows = Raw.Select($"SELECT Id, TerminVonAlt, TerminBisAlt, TerminVon, TerminBis FROM KDAuftraege");

                foreach (Dictionary<string, object> row in rows)
                {
                    // The {0}, {1} and {2} placeholders become query parameters in ExecuteSqlRaw.
                    // Values that are not strings, such as DBNull, turn into null through the as
                    // cast.
                    Raw.Database.ExecuteSqlRaw(
                                        "UPDATE KDAuftraege SET TerminVon = {0}, TerminBis = {1} " +
                                        "WHERE Id = {2}", row["TerminVonAlt"] as string, row["TerminBisAlt"] as string, (long)row["Id"]);
                }
           


            if (DbContext.ColumnExists("KDAuftraege", "TerminVonAlt"))
            {
                Raw.DropColumn("KDAuftraege", "TerminVonAlt");
            }

            if (DbContext.ColumnExists("KDAuftraege", "TerminBisAlt"))
            {
                Raw.DropColumn("KDAuftraege", "TerminBisAlt");
            }
        }

        /// <summary>
        /// Copies every Fotos row into LocalFiles with one INSERT ... SELECT, so no row passes
        /// through EF entities.
        /// </summary>
        private void MoveDataFromFotosToLocalFile()
        {
            if (DbContext.TableExists("Fotos"))
            {
                using (DbCommand cmd = DbContext.Database.GetDbConnection().CreateCommand())
                {
                    string localDirectoryPath = LocalDirectory.DataDirectoryPath;
                    // Columns are matched by position, so both lists must stay in the same order.
                    // Filename feeds OriginalName, Quelle feeds EntityTypeSource, Hash feeds Guid,
                    // and Versendet feeds UploadStatus. The constants set Type 0, IsUploadable 1
                    // and DownloadStatus 1, and DATE('now') stores today's UTC date as YYYY-MM-DD.
                    cmd.CommandText = @"INSERT INTO LocalFiles( RelativePath, LabelId, OriginalName, 
                    EntityTypeSource, TimeStampGuid, ProjektLabelId, LeistungId, BuchungArbeitszeitLabelId, 
                    AufgabeLabelId, ArtikelId, AdresseLabelId, AnlageLabelId, KdAuftragLabelId, Description, 
                    Guid, Type, IsUploadable, LastAccessedDate, UploadStatus, DownloadStatus) 
                    SELECT "
                    + "RelativatePath, "
                    + "LabelId, "
                    + "Filename, "
                    + "Quelle, "
                    + "TimestampGuid, "
                    + "ProjektId, "
                    + "LeistungId, "
                    + "BuchungArbeitszeitLabelId, "
                    + "AufgabeId, "
                    + "ArtikelId, "
                    + "AdresseId, "
                    + "AnlageId, "
                    + "KdAuftragId, "
                    + "Beschreibung, "
                    + "Hash, "
                    + "0, "
                    + "1, "
                    + " DATE('now'), "
                    + "Versendet, "
                    + "1 "
                    + "FROM Fotos";
                    DbContext.Database.OpenConnection();
                    // The DbCommand above only holds the SQL text; the statement itself runs
                    // through ExecuteSqlRaw.
                    DbContext.Database.ExecuteSqlRaw(cmd.CommandText);
                    DbContext.Database.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Moves signature, email, office-info and completion data from each Leistung that has a
        /// KdLfdnr onto the KDAuftraege row with that LabelId. It creates a placeholder order when
        /// none exists, links both signatures to the order, and then drops the moved columns from
        /// Leistungen. stelle records progress, and any exception is rethrown with its value so the
        /// message names the failing read or statement.
        /// </summary>
        private void KundendienstMehrereLeistungen()
        {
            int stelle = 0;
            try
            {
                string serverFull = Einstellung.Lesen(Einstellung.Keys.AnfrageDomain);
                if (String.IsNullOrEmpty(serverFull))
                    serverFull = "https://s?.mobile.example";
                string server   = serverFull.Substring(serverFull.IndexOf("://") + 3);
                server = server.Substring(0, server.IndexOf("."));
                stelle = 1;
                using (DbCommand cmd = DbContext.Database.GetDbConnection().CreateCommand())
                {
                    // Columns are read by position below, so the order of this select list must
                    // match the GetInt32 and GetString indexes.
                    cmd.CommandText     = "SELECT Id, KdLfdnr, MonteurId, Datum, UnterschriftTechnikerId, UnterschriftKundeId, " +
                                        "StatusLabelId, KundenEmailSenden, KundenEmail, IsFertig, BueroInfo " +
                                        "FROM Leistungen WHERE KdLfdnr != 0;";
                    DbContext.Database.OpenConnection();
                    stelle = 2;
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int     rLeId       = reader.GetInt32(0);   stelle = 3;
                            int     rKdLfdnr    = reader.GetInt32(1);   stelle = 4;
                            int     rMonteurId  = reader.GetInt32(2);   stelle = 5;
                            string  rDatum      = reader.GetString(3);  stelle = 6;
                            int     rUntTkId    = reader.GetInt32(4);   stelle = 7;
                            int     rUntKdId    = reader.GetInt32(5);   stelle = 8;
                            int     rStatusLbId = reader.GetInt32(6);   stelle = 10;
                            int     rKdEmlSnd   = reader.GetInt32(7);   stelle = 11;
                            // Only KundenEmail and BueroInfo tolerate NULL and become empty
                            // strings. A NULL in any other column makes its typed getter throw,
                            // and the stelle value then names that column.
                            string  rKdEmail    = reader.IsDBNull(8) ? "" : reader.GetString(8);
                            stelle = 12;
                            int     rIsFertig   = reader.GetInt32(9);   stelle = 13;
                            string  rBInfo      = reader.IsDBNull(10) ? "" : reader.GetString(10); stelle = 14;
                            int     abschlStat  = rStatusLbId;
                            // A finished Leistung whose status is still Offen gets the
                            // Folgearbeiten completion status. Every other combination keeps the
                            // status number as it is. For example, IsFertig 1 with Offen gives
                            // Folgearbeiten, and IsFertig 0 with Offen stays Offen.
                            if ((rIsFertig > 0) && (rStatusLbId == Statusnummern.Offen)) abschlStat = KDAuftr.AbschlussStati.Folgearbeiten;
                            stelle = 15;
                            // Checks whether an order with this LabelId already exists. Only if
                            // none does is a placeholder inserted, so that the UPDATE further down
                            // has a row to change.
                            if (!DbContext.HasRows("SELECT Id FROM KDAuftraege WHERE LabelId='" + rKdLfdnr + "';"))
                            {
                                stelle = 16;
                                // Sends one log entry per Leistung with the customer and device
                                // identifiers, the server and port, and the values about to be
                                // moved. DummyKD says whether a placeholder order was created.
                                Tools.OnlineLog("DbMigrKdLeistungen", new Dictionary<string, string>
                                               { { "Info",          Einstellung.Lesen(Einstellung.Keys.Kdnr) + " " + Einstellung.Lesen(Einstellung.Keys.Identnr)
                                                                                                             + " " + server + ":" + Einstellung.Lesen(Einstellung.Keys.AnfragePort) }
                                               , { "LeistId",       rLeId.ToString() }
                                               , { "KdLfdnr",       rKdLfdnr.ToString() }
                                               , { "UntTkId",       rUntTkId.ToString() }
                                               , { "UntKdId",       rUntKdId.ToString() }
                                               , { "AbschlStatus",  abschlStat.ToString() }
                                               , { "Hochladb",      rIsFertig.ToString() }
                                               , { "DummyKD",       "True" }
                                               }, false);
                                // Ein Dummy-Kundendienstauftrag wird angelegt, damit die folgenden UPDATEs füe die Unterschriften korrekt arbeiten
                                string  i = "INSERT INTO KDAuftraege(" +
                                        "    LabelId, " +
                                        "    Aktiv, Auftrnr, " +
                                        "    Datum, " +
                                        "    Hauptauftrag, " +
                                        "    Folgeauftrag, " +
                                        "    ProjektId, " +
                                        "    MonteurId, " +
                                        "    AdrBauId, " +
                                        "    AdrRgId, " +
                                        "    StatusId, " +
                                        "    PrioritaetId, " +
                                        "    AnlageId, " +
                                        "    WartterminId, " +
                                        "    RechnungId, " +
                                        "    Mattext, " +
                                        "    Anfahrt, " +
                                        "    Qualifikation, " +
                                        "    Auslagernr, " +
                                        "    BezeichnerAnrufer, " +
                                        "    BezeichnerFremdnummer1, " +
                                        "    BezeichnerFremdnummer2, " +
                                        "    BezeichnerFremdnummer3, " +
                                        "    BezeichnerZusatzcombo, " +
                                        "    Anrufer, " +
                                        "    Fremdnummer1, " +
                                        "    Fremdnummer2, " +
                                        "    Fremdnummer3, " +
                                        "    Zusatzcombo, " +
                                        "    Auftragtext, " +
                                        "    AusgefArbeiten, " +
                                        "    Anmerkung, " +
                                        "    Zusatz, " +
                                        "    Bueroinfo, " +
                                        "    Arbeitsbereich, " +
                                        "    Termin, " +
                                        "    TerminVon, " +
                                        "    TerminBis, " +
                                        "    Erledigtdatum, " +
                                        "    Endedatum, " +
                                        "    Zeitvorgabe, " +
                                        "    Terminanmerkung, " +
                                        "    KundenEmail, " +
                                        "    FarbeId, " +
                                        "    AnzDoks, " +
                                        "    AnzBilder, " +
                                        "    AnzAufgaben, " +
                                        "    AnzAufgabenOffen, " +
                                        "    AnzChecklisten, " +
                                        "    AnzStunden, " +
                                        "    Zeitstempel, " +
                                        "    AbschlussStatus" +
                                        ")" +
                                        "VALUES " +
                                        "(" +
                                        "    {0}, " + // LabelId
                                        "    0, " + // Aktiv
                                        "    NULL, " + // Auftrnr
                                        "    {1}, " + // Datum
                                        "    NULL, " + // Hauptauftrag
                                        "    NULL, " + // Folgeauftrag
                                        "    0, " + // ProjektId
                                        "    {2}, " + // MonteurId
                                        "    0, " + // AdrBauId
                                        "    0, " + // AdrRgId
                                        "    0, " + // StatusId
                                        "    0, " + // PrioritaetId
                                        "    0, " + // AnlageId
                                        "    0, " + // WartterminId
                                        "    0, " + // RechnungId
                                        "    NULL, " + // Mattext
                                        "    NULL, " + // Anfahrt
                                        "    NULL, " + // Qualifikation
                                        "    0, " + // Auslagernr
                                        "    NULL, " + // BezeichnerAnrufer
                                        "    NULL, " + // BezeichnerFremdnummer1
                                        "    NULL, " + // BezeichnerFremdnummer2
                                        "    NULL, " + // BezeichnerFremdnummer3
                                        "    NULL, " + // BezeichnerZusatzcombo
                                        "    NULL, " + // Anrufer
                                        "    NULL, " + // Fremdnummer1
                                        "    NULL, " + // Fremdnummer2
                                        "    NULL, " + // Fremdnummer3
                                        "    NULL, " + // Zusatzcombo
                                        "    NULL, " + // Auftragtext
                                        "    NULL, " + // AusgefArbeiten
                                        "    NULL, " + // Anmerkung
                                        "    NULL, " + // Zusatz
                                        "    NULL, " + // Bueroinfo
                                        "    0, " + // Arbeitsbereich
                                        "    NULL, " + // Termin
                                        "    {1}, " + // TerminVon
                                        "    {1}, " + // TerminBis
                                        "    '0001-01-01 00:00:00', " + // Erledigtdatum
                                        "    {1}, " + // Endedatum
                                        "    NULL, " + // Zeitvorgabe
                                        "    NULL, " + // Terminanmerkung
                                        "    NULL, " + // KundenEmail
                                        "    0, " + // FarbeId
                                        "    0, " + // AnzDoks
                                        "    0, " + // AnzBilder
                                        "    0, " + // AnzAufgaben
                                        "    0, " + // AnzAufgabenOffen
                                        "    0, " + // AnzChecklisten
                                        "    '', " + // AnzStunden
                                        "    '0001-01-01 00:00:00', " + // Zeitstempel
                                        "    0" + // AbschlussStatus
                                        ");";
                                // Parameter {0} fills LabelId with KdLfdnr, {1} puts the Leistung
                                // date into Datum, TerminVon, TerminBis and Endedatum, and {2}
                                // fills MonteurId. Every other field gets the constant written
                                // next to it.
                                DbContext.Database.ExecuteSqlRaw(i, rKdLfdnr, rDatum, rMonteurId);
                                stelle = 17;
                            }
                            else
                            {
                                stelle = 18;
                                Tools.OnlineLog("DbMigrKdLeistungen", new Dictionary<string, string>
                                               { { "Info",          Einstellung.Lesen(Einstellung.Keys.Kdnr) + " " + Einstellung.Lesen(Einstellung.Keys.Identnr)
                                                                                                             + " " + server + ":" + Einstellung.Lesen(Einstellung.Keys.AnfragePort) }
                                               , { "LeistId",       rLeId.ToString() }
                                               , { "KdLfdnr",       rKdLfdnr.ToString() }
                                               , { "UntTkId",       rUntTkId.ToString() }
                                               , { "UntKdId",       rUntKdId.ToString() }
                                               , { "AbschlStatus",  abschlStat.ToString() }
                                               , { "Hochladb",      rIsFertig.ToString() }
                                               , { "DummyKD",       "False" }
                                               }, false);
                            }
                            // Der Eintrag in die jetzt vorhandene Ziel-Tabelle KDAuftraege wird durchgeführt
                            stelle = 19;
                            // Writes the moved values onto the order. IsHochladbar receives the
                            // Leistung's IsFertig value and AbschlussStatus receives the status
                            // derived above.
                            string  u = "UPDATE KDAuftraege SET UnterschriftTechnikerId={0}, UnterschriftKundeId={1}"
                                + ", KundenEmailSenden={2}, KundenEmail={3}, AbschlussStatus={4}"
                                + ", BueroInfo={5}, IsHochladbar={6} WHERE LabelId={7};";
                            DbContext.Database.ExecuteSqlRaw(u, rUntTkId, rUntKdId, rKdEmlSnd, rKdEmail, abschlStat, rBInfo, rIsFertig, rKdLfdnr);
                            stelle = 20;
                            // The signatures are looked up by the Ids stored on the Leistung and
                            // pointed at the order's LabelId. Each one is saved on its own, so an
                            // earlier link survives a later failure.
                            Unterschrift techn = DbContext.Unterschriften.FirstOrDefault(unt => unt.Id == rUntTkId);
                            stelle = 21;
                            if (techn != null)
                            {
                                techn.KdLabelId = rKdLfdnr;
                                DbContext.SaveChanges();
                            }
                            stelle = 22;
                            Unterschrift kunde = DbContext.Unterschriften.FirstOrDefault(unt => unt.Id == rUntKdId);
                            stelle = 23;
                            if (kunde != null)
                            {
                                kunde.KdLabelId = rKdLfdnr;
                                DbContext.SaveChanges();
                            }
                            stelle = 24;
                        }
                        stelle = 25;
                    }
                    stelle = 26;
                }
                stelle = 27;
                // The columns are dropped only after the reader is closed and every row has been
                // copied. Each DropColumn rebuilds the whole table.
                Raw.DropColumn("Leistungen", "KundenEmail");
                stelle = 28;
                Raw.DropColumn("Leistungen", "KundenEmailSenden");
                stelle = 29;
                Raw.DropColumn("Leistungen", "UnterschriftTechnikerId");
                stelle = 30;
                Raw.DropColumn("Leistungen", "UnterschriftKundeId");
                stelle = 31;
                Raw.DropColumn("Leistungen", "BueroInfo");
                stelle = 32;

                foreach (LocalFile foto in DbContext.LocalFiles)
                {
                    if (foto.LeistungId == 0)
                    {
                        stelle = 35;
                    }
                    else
                    {
                        Leistung leistung = DbContext.Leistungen.FirstOrDefault(l => l.Id == foto.LeistungId);
                        stelle = 33;
                        if (leistung != null)
                        {
                            stelle = 34;
                        }
                    }
                }
                DbContext.SaveChanges();
                stelle = 36;
            }
            catch (Exception ex)
            {
                throw new Exception("Ausnahme in KundendienstMehrereLeistungen an Stelle " + stelle + ": " + ex.Message);
            }
        }
        /// <summary>
        /// Sets OhneBerechnung to -1 on every Stundenart and then on every Leistung, saving after
        /// each of the two loops.
        /// </summary>
        private void StundenartOhneBerechnung()
        {
            foreach (Stundenart stunart in DbContext.Stundenarten)
            {
                stunart.OhneBerechnung = -1;
            }
            DbContext.SaveChanges();
            foreach (Leistung leistung in DbContext.Leistungen)
            {
                leistung.OhneBerechnung = -1;
            }
            DbContext.SaveChanges();
        }
        /// <summary>
        /// Copies IsHochgeladen = 1 into UploadStatus '1' row by row and then drops IsHochgeladen.
        /// Any exception, including a missing column, is swallowed, and the counter still advances.
        /// </summary>
        private void LeistungUploadStatus()
        {
            try
            {
                string select = $"SELECT Id, IsHochgeladen FROM Leistungen;";
                foreach (var row in Raw.Select(select))
                {
                    long leistungId = (long)row["Id"];

                    if ((long)row["IsHochgeladen"] == 1)
                    {
                        string update = $"UPDATE Leistungen SET UploadStatus='1' WHERE Id='{leistungId}';";
                        DbContext.Database.ExecuteSqlRaw(update);
                    }
                }

                Raw.DropColumn("Leistungen", "IsHochgeladen");
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Stores the LabelId of whichever project the query returns first as
        /// LetztesProjektLabelId, or "0" when there are no projects.
        /// </summary>
        private void LetztesProjektLabelId()
        {
            Projekt projekt = DbContext.Projekte.FirstOrDefault();
            if (projekt != null)
            {
                Einstellung.Schreiben(Einstellung.Keys.LetztesProjektLabelId, projekt.LabelId.ToString());
            }
            else
            {
                Einstellung.Schreiben(Einstellung.Keys.LetztesProjektLabelId, "0");
            }
        }
        /// <summary>
        /// Uses its own context. A Katalog gets IsDalvelia = 1 when any DalveliaArt has a Katnr
        /// equal to its Nummer, and 0 otherwise. That takes one lookup query per catalog, and one
        /// SaveChanges at the end.
        /// </summary>
        private void KatalogIsDalvelia()
        {

            using (SqliteDB db = new SqliteDB())
            {
                foreach (Katalog katalog in db.Kataloge)
                {
                    DalveliaArt dalveliaArt = db.DalveliaArtikel.FirstOrDefault(a => a.Katnr == katalog.Nummer);
                    if (dalveliaArt != null)
                    {
                        katalog.IsDalvelia = 1;
                    }
                    else
                    {
                        katalog.IsDalvelia = 0;
                    }
                }
                db.SaveChanges();
            }
        }
        /// <summary>
        /// Sets IsSignableByCustomer on every order. The Count check skips the loop and the save on
        /// an empty table.
        /// </summary>
        private void MarkAllOrdersAsSignableByCustomer()
        {
            if(DbContext.KDAuftraege.Count() > 0)
            {
                foreach (KDAuftr auftrag in DbContext.KDAuftraege)
                    auftrag.IsSignableByCustomer = true;
                DbContext.SaveChanges();
            }
        }
        /// <summary>
        /// When the Paket setting is not empty, passes its value to the IPreferences service
        /// registered with DependencyService, with "Paket" as the second argument.
        /// </summary>
        private void SavePaketToPreferences()
        {
            string paket = Einstellung.Lesen(Einstellung.Keys.Paket);
            if (!string.IsNullOrEmpty(paket))
            {
                DependencyService.Get<IPreferences>().SetStringForKey(paket, "Paket");
            }
        }
        /// <summary>
        /// Drops the Beschriftung column from Checklisten, ignoring any failure. It then deletes,
        /// through a separate context, every checklist whose Art is KDABSCHLUSS.
        /// </summary>
        private void Abschlusscheckliste()
        {
            try
            {
                Raw.DropColumn("Checklisten", "Beschriftung");
            }
            catch (Exception)
            {
            }
            using (SqliteDB db = new SqliteDB())
            {
                db.Checklisten.RemoveRange(db.Checklisten.Where(c => c.Art == KDCheck.ChecklisteArt.KDABSCHLUSS));
                db.SaveChanges();
            }
        }
        #endregion

        /// <summary>
        /// Prefers the script file. When the file is absent it falls back to the Preferences copy,
        /// trimmed. Any read error yields an empty string, which never equals a generated script,
        /// so the schema sync then runs.
        /// </summary>
        private string GetPreviousDbGenScript()
        {
            string result = "";
            try
            {
                string path = Path.Combine(LocalDirectory.DataDirectoryPath, "DbGenScript.txt");
                if (File.Exists(path))
                {
                    result = File.ReadAllText(path);
                }
                else
                {
                    result = Preferences.Get("DbGenScript", string.Empty).Trim();
                }
            }
            catch
            {
            }
            return result;
        }
        /// <summary>
        /// A plain string comparison, so any textual change in the generated script triggers a
        /// sync, even one that adds no table or column.
        /// </summary>
        private bool AreTablesColumnsOrIndexesMissing()
        {
            return !DbGenScript.Equals(DbGenScriptPrev);
        }

        /// <summary>
        /// Brings the live schema up to the generated script without dropping anything. Missing
        /// tables are created at once, and missing columns of existing tables are added at once.
        /// Constraints and indexes are queued and run after all tables and columns exist. Success
        /// saves the script as the new baseline; failure logs, rethrows and leaves the old
        /// baseline, so the next start tries again.
        /// </summary>
        private void CreateAndAddMissingTablesColumnsAndIndexes()
        {
            string sql;
            string[] sqlPerLine, single;
            string tableCreateOrAlter, tableName, sqlCreateOrAlter, indexNameOrCreateOrAlter;
            List<string> postSqls = new List<string>();

            try
            {
                // Splitting on ';' gives one part per statement. Parts without "CREATE ", such as
                // the trailing text, are ignored.
                foreach (string tablePart in DbGenScript.Split(';'))
                {
                    if (tablePart.Contains("CREATE "))
                    {
                        sqlCreateOrAlter = SqliteKonform(tablePart.Substring(tablePart.IndexOf("CREATE "))) + ";";
                        // "CREATE " is seven characters, so the next five give the statement kind.
                        // "CREATE TABLE Foo (" gives "TABLE", and "CREATE UNIQUE INDEX" gives
                        // "UNIQU".
                        indexNameOrCreateOrAlter = sqlCreateOrAlter.Substring(7, 5);
                        // The third space-separated token: "CREATE TABLE Foo (" gives "Foo". For
                        // index statements it is not a table name, but it is only used in the
                        // TABLE case.
                        tableName = sqlCreateOrAlter.Split(' ')[2];
                        sqlPerLine = sqlCreateOrAlter.Split('\n');

                        switch (indexNameOrCreateOrAlter)
                        {
                            case "TABLE":
                                if (!DbContext.TableExists(tableName))
                                {
                                    DbContext.Database.ExecuteSqlRaw(sqlCreateOrAlter);
                                    continue;
                                }

                                // Skips the first line, which holds "CREATE TABLE name (", and the
                                // last line, which holds the closing bracket. The loop relies on
                                // one column or constraint per line in between.
                                for(int i = 1; i < (sqlPerLine.Length - 1); i++)
                                {
                                    tableCreateOrAlter = sqlPerLine[i].Trim();
                                    single = tableCreateOrAlter.Split(' ');

                                    // The trailing comma is removed so the line can stand alone in
                                    // an ALTER TABLE. single was split earlier, but its first
                                    // token is the same either way.
                                    if (tableCreateOrAlter.EndsWith(","))
                                    {
                                        tableCreateOrAlter = tableCreateOrAlter.Substring(0, tableCreateOrAlter.Length - 1);
                                    }

                                    // A line starting with CONSTRAINT names the constraint in its
                                    // second token. That name is checked instead of a column name,
                                    // and the statement is queued.
                                    if (single[0] == "CONSTRAINT")
                                    {
                                        if (!DbContext.ConstraintExists(tableName, single[1]))
                                        {
                                            postSqls.Add($"ALTER TABLE {tableName} ADD {tableCreateOrAlter}");
                                        }
                                    }
                                    else if (!DbContext.ColumnExists(tableName, single[0]))
                                    {
                                        // SqliteKonform has given every NOT NULL column a default.
                                        // SQLite refuses to add a NOT NULL column without a
                                        // non-null default, so without it this ALTER would fail on
                                        // tables that exist.
                                        sql = $"ALTER TABLE {tableName} ADD {tableCreateOrAlter}";
                                        DbContext.Database.ExecuteSqlRaw(sql);
                                    }
                                }
                            break;

                            case "INDEX":
                                // "CREATE INDEX " is 13 characters, so the insert gives "CREATE
                                // INDEX IF NOT EXISTS name ..." and leaves existing indexes alone.
                                postSqls.Add(sqlCreateOrAlter.Insert(13, "IF NOT EXISTS "));
                            break;

                            case "UNIQU":
                                // "CREATE UNIQUE INDEX " is 20 characters, so the guard lands
                                // right after INDEX.
                                postSqls.Add(sqlCreateOrAlter.Insert(20, "IF NOT EXISTS "));
                            break;
                        }
                    }
                }

                // Runs only after every table and column exists, because queued constraints and
                // indexes refer to them.
                foreach (string postSql in postSqls)
                {
                    DbContext.Database.ExecuteSqlRaw(postSql);
                }

                // Reached only when every statement succeeded, so a failed sync never becomes the
                // baseline.
                SaveDbGenScript();
            }
            catch (Exception ex)
            {
                // Logs the identifiers, the error and both scripts so the mismatch can be
                // examined, then rethrows so ExecuteMigrations stops before the post-sync steps.
                string methodName = "SqliteDB CheckDB";
                Dictionary<string, string> data = new Dictionary<string, string>
                            { { "Info"              , Einstellung.Lesen(Einstellung.Keys.Kdnr) + " " + Einstellung.Lesen(Einstellung.Keys.Identnr) + " "
                                                    + Tools.GetServerPrefix(Einstellung.Lesen(Einstellung.Keys.AnfrageDomain)) + ":"
                                                    + Einstellung.Lesen(Einstellung.Keys.AnfragePort) }
                            , { "Exc"               , ex.Message }
                            , { "DbGenScript"       , DbGenScript }
                            , { "DbGenScriptPrev"   , DbGenScriptPrev }
                            };
                Tools.OnlineLog(methodName, data, false);
                throw ex;
            }
        }

        /// <summary>
        /// Removes double quotes, so table and column tokens match the bare names used by
        /// TableExists and ColumnExists. It also appends defaults to NOT NULL INTEGER, TEXT and
        /// REAL columns, so "Menge INTEGER NOT NULL" becomes "Menge INTEGER NOT NULL DEFAULT '0'".
        /// The replacements apply to every occurrence, including in tables created fresh.
        /// </summary>
        private string SqliteKonform(string pstr_SQL)
        {
            // Die Anführungszeichen herausnehmen
            return pstr_SQL.Replace("\"", "")
                           .Replace("INTEGER NOT NULL", "INTEGER NOT NULL DEFAULT '0'")
                           .Replace("TEXT NOT NULL", "TEXT NOT NULL DEFAULT ''")
                           .Replace("REAL NOT NULL", "REAL NOT NULL DEFAULT '0.0'");
        }

        /// <summary>
        /// Raw SQL helper bound to one context and its DatabaseFacade. Statements run on that
        /// context's connection.
        /// </summary>
        public class RawSQL
        {
            public SqliteDB DbContext
            {
                get;
                set;
            }

            public DatabaseFacade Database
            {
                get;
                set;
            }

            public RawSQL(SqliteDB dbContext)
            {
                DbContext = dbContext;
                Database = DbContext.Database;
            }

            /// <summary>
            /// Returns each row as a dictionary from column name to value. NULL arrives as
            /// DBNull.Value, and integers come back as long. A result with two columns of the same
            /// name makes Dictionary.Add throw. The connection is left open after the call.
            /// </summary>
            public List<Dictionary<string, object>> Select(string selectQuery)
            {
                List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();

                using (DbCommand cmd = Database.GetDbConnection().CreateCommand())
                {
                    cmd.CommandText = selectQuery;
                    Database.OpenConnection();
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Dictionary<string, object> row = new Dictionary<string, object>();

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                row.Add(reader.GetName(i), reader.GetValue(i));
                            }

                            results.Add(row);
                        }
                    }
                }

                return results;
            }

            /// <summary>
            /// Appends the column SQL produced by the definition's ToString to an ALTER TABLE ...
            /// ADD statement.
            /// </summary>
            public void AddColumn(string table, ColumnDefinition.AddableColumnDefinition columnDefinition)
            {
                string query = $"ALTER TABLE {table} ADD {columnDefinition}";
                Database.ExecuteSqlRaw(query);
            }

            public bool DropColumn(string table, string column)
            {
                List<ColumnDefinition> columnDefinitions = GetColumnDefinitions(table);
                ColumnDefinition columnToRemove = columnDefinitions.FirstOrDefault(a => a.Name == column);

                if(columnToRemove == null)
                {
                    return true;
                }

                columnDefinitions.Remove(columnToRemove);

                // Each definition renders as SQL, for example "Id INTEGER NOT NULL PRIMARY KEY",
                // and the parts are joined with commas into the new table body.
                string columnsString = string.Join(",", columnDefinitions);
                List<string> columns = DbContext.GetColumns(table);
                columns.Remove(column);
                string columnsToInsert = string.Join(",", columns);

                using (DbCommand cmd = Database.GetDbConnection().CreateCommand())
                {
                    try
                    {
                        cmd.Transaction = this.Database.GetDbConnection().BeginTransaction();

                        cmd.CommandText = $"ALTER TABLE {table} RENAME TO {table}_backup";
                        cmd.ExecuteNonQuery();
                        
                        cmd.CommandText = $"CREATE TABLE {table}({columnsString})";
                        cmd.ExecuteNonQuery();

                        // The INSERT has no column list, so it relies on columnsToInsert having
                        // the same order as the recreated table.
                        cmd.CommandText = $"INSERT INTO {table} SELECT {columnsToInsert} FROM {table}_backup";
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = $"DROP TABLE {table}_backup";
                        cmd.ExecuteNonQuery();

                        cmd.Transaction.Commit();
                    }
                    catch (Exception)
                    {
                        cmd.Transaction.Rollback();
                        return false;
                    }

                    return true;
                }
            }
            
            public List<ColumnDefinition> GetColumnDefinitions(string table)
            {
                List<ColumnDefinition> columnDefinitions = new List<ColumnDefinition>();
                using (DbCommand cmd = Database.GetDbConnection().CreateCommand())
                {
                    cmd.CommandText = $"pragma table_info('{table}')";
                    Database.OpenConnection();
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while(reader.Read())
                        {
                            columnDefinitions.Add(ColumnDefinition.GetColumnDefinitionFromDbDataReader(reader));
                        }
                    }
                }

                return columnDefinitions;
            }

            private void ChangeColumn(string table, string column, ColumnDefinition columnDefinition)
            {
            }

            /// <summary>
            /// Needs a SQLite build that supports RENAME COLUMN. The names go into the statement
            /// unquoted.
            /// </summary>
            public void RenameColumn(string table, string oldColumn, string newColumn)
            {
                string query = $"ALTER TABLE {table} RENAME COLUMN {oldColumn} TO {newColumn}";
                Database.ExecuteSqlRaw(query);
            }
        }

        /// <summary>
        /// A fixed set of SQL type names. The private constructor limits instances to the static
        /// fields, and ToString returns the name used in column SQL.
        /// </summary>
        public class SQLType
        {
            private string Type
            {
                get;
                set;
            }
            private SQLType(string type)
            {
                Type = type;       
            }

            public override string ToString()
            {
                return Type;
            }

            public static SQLType Int = new SQLType("INT");
            public static SQLType Text = new SQLType("TEXT");
        }

        private class SQLOperation
        {
            private string Operation
            {
                get;
                set;
            }
            private SQLOperation(string operation)
            {
                Operation = operation;
            }

            public override string ToString()
            {
                return Operation;
            }

            public static SQLOperation Add = new SQLOperation("ADD");        
        }

    /// <summary>
    /// Describes one column and renders it as the SQL used in CREATE TABLE and ALTER TABLE ADD.
    /// </summary>
    public class ColumnDefinition
        {
            public string Name
            {
                get; set;
            }

            private string Type
            {
                get; set;
            }
            private bool NotNull
            {
                get; set;
            }
            private string DefaultValue
            {
                get; set;
            }
            private bool PrimaryKey
            {
                get; set;
            }

            private ColumnDefinition()
            {

            }

            public static ColumnDefinition GetPrimaryKeyColumnDefinition(string name, SQLType type)
            {
                return new ColumnDefinition { Name = name, Type = type.ToString(), DefaultValue=null, PrimaryKey=true, NotNull=true };
            }

            public static ColumnDefinition GetColumnDefinitionFromDbDataReader(DbDataReader reader)
            {
                ColumnDefinition columnDefinition = new ColumnDefinition();

                if(!reader.IsDBNull(1))
                {
                    columnDefinition.Name = reader.GetString(1);
                }

                if (!reader.IsDBNull(2))
                {
                    columnDefinition.Type = reader.GetString(2); 
                }

                if (!reader.IsDBNull(3))
                {
                    columnDefinition.NotNull = reader.GetBoolean(3);
                }

                if (!reader.IsDBNull(4))
                {
                    // dflt_value holds the default as SQL text, for example '0' with its quotes,
                    // so ToString can write it back unchanged.
                    columnDefinition.DefaultValue = reader.GetString(4);
                }

                if (!reader.IsDBNull(5))
                {
                    columnDefinition.PrimaryKey = reader.GetBoolean(5);
                }

                return columnDefinition;
            }
            
            /// <summary>
            /// Builds "name type", then NOT NULL or NULL, an optional DEFAULT and an optional
            /// PRIMARY KEY. Name Menge, type INTEGER, NotNull set and default '0' gives "Menge
            /// INTEGER NOT NULL DEFAULT '0'".
            /// </summary>
            public override string ToString()
            {
                string columnDefinition = $"{Name} {Type}";

                if (NotNull)
                {
                    columnDefinition += " NOT NULL";
                }
                else
                {
                    columnDefinition += " NULL";
                }

                if (DefaultValue != null)
                {
                    columnDefinition += $" DEFAULT {DefaultValue}";
                }

                if (PrimaryKey)
                {
                    columnDefinition += " PRIMARY KEY";
                }


                return columnDefinition;
            }

            /// <summary>
            /// Column definitions suitable for ALTER TABLE ADD: never a primary key. A NOT NULL
            /// column must come with a default, matching SQLite's rule for added columns.
            /// </summary>
            public class AddableColumnDefinition : ColumnDefinition
            {
                private AddableColumnDefinition()
                {
                }

                public static AddableColumnDefinition GetNullableColumnDefinition(string name, SQLType type)
                {
                    return GetNullableColumnDefinition(name, type, null);
                }

                public static AddableColumnDefinition GetNullableColumnDefinition(string name, SQLType type, string defaultValue)
                {
                    return new AddableColumnDefinition { Name = name, Type = type.ToString(), DefaultValue = defaultValue, PrimaryKey = false, NotNull = false };
                }

                public static AddableColumnDefinition GetNotNullableColumnDefinition(string name, SQLType type, string defaultValue)
                {
                    if (defaultValue == null)
                    {
                        // Enforces that rule up front, so a NOT NULL definition without a default
                        // fails here instead of in SQLite.
                        throw new ArgumentNullException(nameof(defaultValue));
                    }

                    return new AddableColumnDefinition { Name = name, Type = type.ToString(), DefaultValue = defaultValue, PrimaryKey = false, NotNull = true };
                }
            }
        }

        /// <summary>
        /// Disposes the shared context. Raw wraps the same context, so neither can be used
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            DbContext.Dispose();
        }
    }
}
