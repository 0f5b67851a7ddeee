/*
 * Starts the app by opening the SQLite database at the path handed to the constructor, then
 * migrating it, or marking a new or uninitialized one as already at the latest migration version.
 * It then writes startup settings and picks the first page: the login page when no auth key is
 * stored, module selection otherwise. Any exception during start or resume goes to a recovery path
 * that backs up the database files, replaces the database with an empty one and shows a
 * troubleshooting page. DbPfad, DB, PhotosPicker and the theme are statics shared by the whole
 * app, so the constructor must run before OnStart. Setting AppTheme pushes the change to
 * registered listeners and to pages on the navigation stack.
 */
using PrisaRo.Data;
using PrisaRo.Dependencies;
using PrisaRo.Modules.Einstellungen.Problembehandlung;
using PrisaRo.Modules.Login;
using PrisaRo.Modules.ModuleSelection;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Models;
using Xamarin.Forms;
using System.IO;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using System.Collections.Generic;
using PrisaRo.Data.FileSystem;
using PrisaRo.Selectables;
using System.Text;

namespace PrisaRo
{
    public partial class App : Application
    {
        public enum BaseModules
        {
            adressen,
            aufgaben,
            projekte,
            kalender
        }

        public static BaseModules BaseModule { get; set; }

        //Datenbank
        public static string DbPfad;
        /// <summary>
        /// OnStart and ResetDatabase replace this with a new instance instead of reopening the
        /// existing one.
        /// </summary>
        public static SqliteDB DB;

        public static IPhotosPicker PhotosPicker;
        private static Theme _appTheme;
        public static Theme AppTheme
        {
            get => _appTheme;
            // Registered delegates are notified first and pages on the navigation stack second, so
            // a page that is also registered gets OnThemeChanged twice. The null checks let the
            // theme be set before MainPage exists.
            set 
            { 
                _appTheme = value;
                foreach (var themeChangedDelegate in ThemeChangedDelegates)
                {
                    themeChangedDelegate.OnThemeChanged();
                }

                if (Current.MainPage?.Navigation?.NavigationStack != null)
                {
                    var navigationStack = Current.MainPage.Navigation.NavigationStack;
                    foreach (var page in navigationStack)
                    {
                        // The type is looked up by its full name, so the cast below only runs for
                        // pages that really implement the interface.
                        if (page.GetType()
                                .GetInterface(typeof(IThemeChangedDelegate).ToString()) 
                            != null)
                        {
                            ((IThemeChangedDelegate)page).OnThemeChanged();
                        }
                    }
                }
            }
        }
        public enum Theme
        {
            Light,
            Dark
        }

        /// <summary>
        /// Listeners notified by the AppTheme setter, in the order they were added.
        /// </summary>
        public static List<IThemeChangedDelegate> ThemeChangedDelegates = new List<IThemeChangedDelegate>();

        public App(string dbPfad, IPhotosPicker photosPicker)
        {
            InitializeComponent();
            
            DbPfad = dbPfad;
            // Makes the legacy code-page encodings available to Encoding.GetEncoding for the rest
            // of the process.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            PhotosPicker = photosPicker;
        }

        /// <summary>
        /// Optional listener that OnResume calls after the migration check, whether or not that
        /// check failed.
        /// </summary>
        public IDocumentPreviewDelegate DocumentPreviewDelegate;

        /// <summary>
        /// Copies the database into the backup directory under a name stamped with yyyyMMddHHmm. If
        /// the SQLite -shm and -wal side files exist, they are copied with the same stamp. Copy
        /// errors propagate to the caller.
        /// </summary>
        private void BackupDatabase()
        {
            //Datenbank backupen
            if (File.Exists(DbPfad))
            {
                string DbPfad_Backup = Path.Combine(LocalFile.GetDatabaseBackupDirectoryPath(), "PrisaRo." + DateTime.Now.ToString("yyyyMMddHHmm") + ".db");
                // A backup with the same minute stamp is never overwritten, so two calls within
                // one minute leave only the first copy.
                if (!File.Exists(DbPfad_Backup))
                {
                    File.Copy(DbPfad, DbPfad_Backup);

                    if (File.Exists(DbPfad + "-shm"))
                    {
                        string DbPfad_Backup_shm = Path.Combine(LocalFile.GetDatabaseBackupDirectoryPath(), "PrisaRo." + DateTime.Now.ToString("yyyyMMddHHmm") + ".db-shm");
                        File.Copy(DbPfad + "-shm", DbPfad_Backup_shm);
                    }

                    // The -wal file holds committed changes that are not yet checkpointed into the
                    // main file, so a backup without it could miss recent writes.
                    if (File.Exists(DbPfad + "-wal"))
                    {
                        string DbPfad_Backup_wal = Path.Combine(LocalFile.GetDatabaseBackupDirectoryPath(), "PrisaRo." + DateTime.Now.ToString("yyyyMMddHHmm") + ".db-wal");
                        File.Copy(DbPfad + "-wal", DbPfad_Backup_wal);
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once when the database is already migrated. Otherwise it takes a backup only
        /// if one of the two stored migration versions lags behind the latest, and then runs the
        /// migrations inside the same disposable Migration.
        /// </summary>
        private async Task EnsureMigrated()
        {
            using (var migration = new Migration())
            {
                if (migration.IsMigrated()) return;

                if (migration.MigrationVersionBeforeCreateAndAdd < Migration.LatestMigrationVersionBeforeCreateAndAdd ||
                    migration.MigrationVersionAfterCreateAndAdd < Migration.LatestMigrationVersion)
                {
                    BackupDatabase();
                }

                await migration?.ExecuteMigrations();
            }
        }

        /// <summary>
        /// Keeps the customer number, ident number and version across the reset. If reading them
        /// throws, it falls back to empty strings and the default version. Preferences.Clear also
        /// wipes the Xamarin.Essentials preferences. The new SqliteDB is assigned to DB before the
        /// kept values are written back and the migration version is set to latest.
        /// </summary>
        private void ResetDatabase()
        {
            string kdnr = "";
            string identnr = "";
            string versionAndBuild = Einstellung.Keys.VersionAndBuildNumber.DefaultValue;
            try
            {   //um Sicherzustellen, dass der erste Start nach dem Update dann funktioniert, wenn die Datenbank korrupt ist, koennen wir evtl noch nicht die Einstellungen in der DB lesen
                kdnr = Einstellung.Lesen(Einstellung.Keys.Kdnr);
                identnr = Einstellung.Lesen(Einstellung.Keys.Identnr);
                versionAndBuild = Einstellung.Lesen(Einstellung.Keys.VersionAndBuildNumber);
            }
            catch (Exception) { }

            //Ersetzt die Datenbank mit einer leeren, frei von Fehlern.
            if (File.Exists(DbPfad))
            {
                File.Delete(DbPfad);
            }
            Preferences.Clear();

            DB = new SqliteDB(DbPfad, true);
            Einstellung.Schreiben(Einstellung.Keys.DatabasePath, DbPfad);
            Einstellung.Schreiben(Einstellung.Keys.Kdnr, kdnr);
            Einstellung.Schreiben(Einstellung.Keys.Identnr, identnr);
            Einstellung.Schreiben(Einstellung.Keys.VersionAndBuildNumber, versionAndBuild);
            using (Migration migration = new Migration())
            {
                migration.SetMigrationVersionToLatestVersion();
            }
        }

        /// <summary>
        /// This is async void, so all work is inside one try. Any exception ends in the backup,
        /// reset and troubleshooting path instead of reaching the caller.
        /// </summary>
        protected async override void OnStart()
        {
            // Captured before the SqliteDB constructor runs, so it tells whether a database file
            // was present from an earlier run.
            bool dbexistiert = File.Exists(DbPfad);
            try
            {
                IAppVersion appVersion = DependencyService.Get<IAppVersion>();
                string versionAndBuildNumber = $"{appVersion.GetAppVersion()}.{appVersion.GetAppBuild()}";

                DB = new SqliteDB(DbPfad);
                if (dbexistiert)
                {
                    // An existing file with no stored database path is deleted and rebuilt as new.
                    // It gets no backup and no migration.
                    if (Einstellung.Lesen(Einstellung.Keys.DatabasePath) == "")
                    {
                        File.Delete(DbPfad);
                        DB = new SqliteDB(DbPfad);
                        using (Migration migration = new Migration())
                        {
                            migration.SetMigrationVersionToLatestVersion();
                        }
                    }
                    else
                    {
                        await EnsureMigrated();
                    }

                }
                else
                {
                    using (Migration migration = new Migration())
                    {
                        migration.SetMigrationVersionToLatestVersion();
                    }
                }

                // The three one-off data migrations run only while this flag is "1". It is written
                // back as "0" right after, so they do not repeat on later starts.
                if (Einstellung.Lesen(Einstellung.Keys.IsMaui) == "1")
                {
                    Migration.MigrateAnlageEntityBackupToAnlageModifiedInApp();
                    Migration.MigrateStempelUhrPopupUnterdruecken();
                    Migration.MigrateThemeEnum();
                }

                Einstellung.Schreiben(Einstellung.Keys.IsMaui, "0");
                Einstellung.Schreiben(Einstellung.Keys.DatabasePath, DbPfad);
                // Records the current version.build on every successful start, for example
                // "2.3.45" from version "2.3" and build "45".
                Einstellung.Schreiben(Einstellung.Keys.VersionAndBuildNumber, versionAndBuildNumber);
                KDStatus.EnsureKdStatiExist();
                AttendanceRecorder.CreateOrUpdateCurrentUser();

                string authKey = Einstellung.Lesen(Einstellung.Keys.Authkey);
                // An empty auth key means login is still needed. Otherwise the stored connection
                // settings are copied into the platform IPreferences service under fixed keys
                // before module selection is shown.
                if (authKey == "")
                {
                    MainPage = new ModuleNavigationPage(new LoginPage());
                }
                else
                {
                    DependencyService.Get<IPreferences>().SetStringForKey(Einstellung.Lesen(Einstellung.Keys.Kdnr), "Kdnr");
                    DependencyService.Get<IPreferences>().SetStringForKey(Einstellung.Lesen(Einstellung.Keys.Mandant), "Mandant");
                    DependencyService.Get<IPreferences>().SetStringForKey(authKey, "AuthKey");
                    DependencyService.Get<IPreferences>().SetStringForKey(Einstellung.Lesen(Einstellung.Keys.AnfrageDomain), "RequestApi");
                    DependencyService.Get<IPreferences>().SetStringForKey(Einstellung.Lesen(Einstellung.Keys.AnfragePort), "Port");
                    DependencyService.Get<IPreferences>().SetStringForKey(Einstellung.Lesen(Einstellung.Keys.Paket), "Paket");
                    MainPage = new ModuleNavigationPage(new ModuleSelectionPage());
                }
            }
            catch (Exception ex)
            {
                BackupResetAndShowProblembehandlung(ex.Message);
            }
        }
        
        /// <summary>
        /// Every path ends on ProblembehandlungPage, and each message includes the original
        /// exception message. If the backup throws, the database is left untouched. If the reset
        /// throws, the user is pointed to the backup export. Only when both succeed does the
        /// message say the database was reset.
        /// </summary>
        private void BackupResetAndShowProblembehandlung(string exceptionMessage)
        {
            string newErrorMessage;

            //Datenbank backupen
            try
            {
                // ResetDatabase is reached only after BackupDatabase returns without throwing, so
                // a failed backup never leads to the file being deleted.
                BackupDatabase();
            }
            catch (Exception ex)
            {
                newErrorMessage = "Beim Starten der App ist ein Fehler aufgetreten. Falls Sie wichtige Daten auf dem Gerät haben, tippen Sie auf den Button \"Datenbank exportieren\". Wir empfehlen den Schalter \"Inkl. Dateien\" zu aktivieren, damit Fotos und Unterschrift ebenfalls exportiert werden. Installieren Sie anschließend die App neu." +
                Environment.NewLine + "Fehler: " + Environment.NewLine +
                exceptionMessage + " " +
                ex.Message;
                MainPage = new ModuleNavigationPage(new ProblembehandlungPage(newErrorMessage));
                return;
            }

            try
            {
                ResetDatabase();
            }
            catch (Exception ex)
            {
                newErrorMessage = "Beim Starten der App ist ein Fehler aufgetreten. Falls Sie wichtige Daten auf dem Gerät haben, tippen Sie auf den Button \"Datenbank-Sicherung exportieren\". Falls Sie auch Fotos und Unterschriften exportieren möchten, aktivieren Sie den Schalter \"Inkl.Dateien\" und tippen Sie auf \"Datenbank exportieren\". Installieren Sie anschließend die App neu." +
                Environment.NewLine + "Fehler: " + Environment.NewLine +
                exceptionMessage + " " +
                ex.Message;
                
                MainPage = new ModuleNavigationPage(new ProblembehandlungPage(newErrorMessage));
                return;
            }

            newErrorMessage = "Beim Starten der App ist ein Fehler aufgetreten. Damit die App lauffähig bleibt, wurde eine Datensicherung erstellt und die Datenbank zurückgesetzt. Falls Sie wichtige Daten auf dem Gerät haben, tippen Sie auf den Button \"Datenbank-Sicherung exportieren\". Falls Sie auch Fotos und Unterschriften exportieren möchten, aktivieren Sie den Schalter \"Inkl.Dateien\" und tippen Sie auf \"Datenbank exportieren\". Sobald Sie die App neustarten, können Sie PrisaRo wie gewohnt nutzen, jedoch können Sie die Datensicherung nur noch zusammen mit einem Supporter vom Gerät exportieren." +
            Environment.NewLine + "Fehler: " + Environment.NewLine +
            exceptionMessage;

            MainPage = new ModuleNavigationPage(new ProblembehandlungPage(newErrorMessage));
        }

        protected override void OnSleep()
        {
        }

        /// <summary>
        /// Re-checks migrations whenever the app returns to the foreground, with the same recovery
        /// path as startup. The preview listener is notified outside the try, so it runs even after
        /// a failure.
        /// </summary>
        protected async override void OnResume()
        {
            try
            {
                await EnsureMigrated();
            }
            catch (Exception ex)
            {
                BackupResetAndShowProblembehandlung(ex.Message);
            }
            DocumentPreviewDelegate?.OnDocumentPreviewDisappear();
        }
    }
}
