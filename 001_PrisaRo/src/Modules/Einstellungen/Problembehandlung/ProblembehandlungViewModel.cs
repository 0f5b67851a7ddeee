/*
 * Backs a troubleshooting settings page with three commands: one deletes the local data and
 * returns to login, one shares the database backup whose file name sorts last as a zip, and one
 * shares the live database, optionally with all files of the data directory. Both exports first
 * empty their target directory, then write one zip through FillZipFile and pass it to ShareFile,
 * which opens the share sheet anchored at the pressed button. Each read of a command property
 * builds a new Command.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Xamarin.Essentials;
using Xamarin.Forms;
using File = System.IO.File;
using Button = PrisaRo.Controls.Button;

namespace PrisaRo.Modules.Einstellungen.Problembehandlung
{
    public class ProblembehandlungViewModel: ModulePageViewModel, INotifyPropertyChanged
    {
        public bool _IncludeFiles;
        private bool _IsZurueckButtonVisible = false;

        public bool IncludeFiles
        {
            get => _IncludeFiles;
            set
            {
                _IncludeFiles = value;
                NotifyPropertyChanged(nameof(IncludeFiles));
            }
        }

        public bool IsZurueckButtonVisible
        {
            get => _IsZurueckButtonVisible;
            set
            {
                _IsZurueckButtonVisible = value;
                NotifyPropertyChanged(nameof(IsZurueckButtonVisible));
            }
        }
        
        public string Message { get; set; }

        public ProblembehandlungViewModel(string message = "")
        {
            Message = message;
            HideStampBar = true;
        }

        public ICommand DeleteDatabaseCommand => new Command(() =>
        {
            // All deletion happens inside the callback given to the popup, so showing the popup
            // removes nothing.
            Popup.Show("Wollen Sie wirklich ALLE Daten löschen und sich abmelden?", "", false, "Ja", null, () =>
            {
                string databasePath = Einstellung.Lesen(Einstellung.Keys.DatabasePath);
                // If no database path is stored, the callback does nothing: no files are deleted
                // and the login page is not shown.
                if (databasePath != "")
                {
                    // The open connection is disposed before its files are deleted, so the
                    // database file is not held open; a new SqliteDB on the same path then
                    // replaces it.
                    App.DB.Dispose();

                    DirectoryInfo di = new DirectoryInfo(LocalDirectory.DataDirectoryPath);
                    // GetFiles is not recursive, so only files directly in the data directory are
                    // removed, and subdirectories keep their contents.
                    foreach (var file in di.GetFiles())
                    {
                        file.Delete();
                    }
                
                    App.DB = new SqliteDB(databasePath, true, true);

                    Einstellung.Schreiben(Einstellung.Keys.DatabasePath, databasePath);
                    // Replacing MainPage discards the current navigation stack and starts again at
                    // the login page.
                    Application.Current.MainPage = new ModuleNavigationPage(new Login.LoginPage());
                }
            }, "Nein");
        });
        
        public ICommand SicherungExportierenCommand => new Command<object>(async (obj) =>
        {
            // GetDatabaseBackupFile returns null when the backup directory holds no .db file,
            // which leads to the no-backup message.
            LocalFile dbFile = GetDatabaseBackupFile();
            
            if (dbFile == null || File.Exists(dbFile.Path) == false)
            {
                Popup.Show("Es ist keine Sicherung vorhanden.");
                return;
            }
                
            LocalFile dataZipFile = CreateBackupZipFile(dbFile);
            
            if (File.Exists(dataZipFile.Path) == false)
            {
                Popup.Show("Die Sicherung konnte nicht zur Verfügung gestellt werden.");
            }

            // The command parameter must be a PrisaRo Button; its bounds position the share popup,
            // and any other type fails the cast.
            Button exportButton = (Button) obj;
            await ShareFile(dataZipFile, exportButton,"PrisaRo Sicherung-Export");
        });
        
        public ICommand ExportDatabaseCommand => new Command<object>(async (obj) =>
        {
            LocalFile dbFile = new LocalFile(App.DbPfad);
            LocalFile dataZipFile = null;

            try
            {
                // Only IOException is caught here, such as a file to be zipped still being in use.
                // Any other exception leaves the command.
                dataZipFile = CreateExportZipFile(dbFile);
            }
            catch (IOException ioException)
            {
                string errorMessage =
                        "Die Daten konnten nicht zur Verfügung gestellt werden. Möglicherweise befinden sich noch Dateien im Zugriff. Starten Sie PrisaRo neu und versuchen es erneut.";

                // On UWP, the data directory path is also copied to the clipboard and shown, so
                // the user can copy the files by hand.
                if (Device.RuntimePlatform == Device.UWP)
                {
                    string path = LocalDirectory.DataDirectoryPath;
                    await Clipboard.SetTextAsync(path);
                    errorMessage +=
                        $" Alternativ können Sie die Daten manuell sichern:{Environment.NewLine}{path}{Environment.NewLine}Der Pfad wurde in die Zwischenablage kopiert.";
                }

                errorMessage += $"{Environment.NewLine}{Environment.NewLine}Fehlerdetails: {ioException.Message}";
                    
                Popup.Show(errorMessage);
                    
                return;
            }
            
            if (File.Exists(dataZipFile.Path) == false)
            {
                Popup.Show("Die Daten konnten nicht zur Verfügung gestellt werden.");
            }
            
            Button exportButton = (Button) obj;
            await ShareFile(dataZipFile, exportButton,"PrisaRo Daten-Export");
        });

        private LocalFile GetDatabaseBackupFile()
        {
            string[] subdirEntries = Directory.GetFiles(LocalFile.GetDatabaseBackupDirectoryPath());
            // Full paths are sorted descending as strings, so the lexically greatest .db name is
            // picked: of a.db and b.db, b.db is returned.
            subdirEntries = subdirEntries.Where(f => f.EndsWith(".db")).OrderByDescending(a => a).ToArray();

            if (subdirEntries.Length > 0)
            {
                return new LocalFile(subdirEntries[0]);
            }

            return null;
        }

        private async Task ShareFile(LocalFile file, VisualElement visualElement, string title)
        {
            // Platforms are matched by the literal strings "macOS" and "WPF"; on these, only a
            // message is shown and nothing is shared.
            if (Device.RuntimePlatform == "macOS")
            {
                Popup.Show("Das Teilen von Dokumenten wird momentan unter macOS nicht unterstützt.");
            }
            else if (Device.RuntimePlatform == "WPF")
            {
                Popup.Show("Das Teilen von Dokumenten wird momentan unter WPF nicht unterstützt.");
            }
            else
            {
                Rectangle bounds = visualElement.Bounds;

                // The button bounds are truncated to whole numbers and moved 100 units down for
                // the share anchor: a button at Y 40.7 gives an anchor at Y 140.
                ShareFileRequest request = new ShareFileRequest
                {
                    Title = title,
                    File = new ShareFile(file.Path),
                    PresentationSourceBounds =
                        new System.Drawing.Rectangle((int) bounds.X, (int) bounds.Y + 100, (int) bounds.Width,
                            (int) bounds.Height)
                };

                await Share.RequestAsync(request);
            }
        }

        private void FillZipFile(LocalFile dataZipFile, LocalFile dbFile, bool includeAllFiles)
        {
            // FileMode.Create overwrites an existing zip of the same name, and the archive is
            // complete only once both usings have closed.
            using (var outputFileStream = new FileStream(dataZipFile.Path, FileMode.Create, FileAccess.Write))
            {
                using (var archive = new ZipArchive(outputFileStream, ZipArchiveMode.Create))
                {
                    // Datenbank hinzufügen
                    if (File.Exists(dbFile.Path))
                    {
                        archive.CreateEntryFromFile(dbFile.Path, dbFile.File);
                    }

                    // WAL und SHM hinzufügen
                    if (File.Exists(dbFile.Path + "-shm"))
                    {
                        archive.CreateEntryFromFile(dbFile.Path + "-shm", dbFile.File + "-shm");
                    }
                    if (File.Exists(dbFile.Path + "-wal"))
                    {
                        archive.CreateEntryFromFile(dbFile.Path + "-wal", dbFile.File + "-wal");
                    }

                    if (includeAllFiles)
                    {
                        // Dateien im Anhang Verzeichnis hinzufügen
                        foreach (string filePath in Directory.GetFiles(LocalDirectory.DataDirectoryPath, "*.*", SearchOption.AllDirectories))
                        {
                            // Skips the zip being written, in case it lies under the data
                            // directory, and also skips the database and its side files, which are
                            // already in the archive, so that no entry appears twice.
                            if (filePath == dataZipFile.Path || filePath == dbFile.Path || filePath == dbFile.Path + "-shm" || filePath == dbFile.Path + "-wal")
                            {
                                continue;
                            }

                            LocalFile file = new LocalFile(filePath);
                            // These entries are named by LocalFile.RelativePath, while the
                            // database entries above use only the file name.
                            archive.CreateEntryFromFile(file.Path, file.RelativePath);
                        }
                    }
                }
            }
        }

        private LocalFile CreateBackupZipFile(LocalFile dbFile)
        {
            string exportDir = LocalFile.GetBackupExportDirectoryPath();

            // Deleting every file in the export directory first leaves only the new zip there;
            // subdirectories are not touched.
            foreach (string f in Directory.GetFiles(exportDir))
            {
                File.Delete(f);
            }

            // The name holds the current time to the minute as day-month-year_hour-minute, and
            // since the directory was just emptied, no older export can share that name.
            LocalFile dataZipFile = new LocalFile(Path.Combine(exportDir, $"LM_Backup_Export_{DateTime.Now:dd-MM-yyyy_HH-mm}.zip"));
            // Backup exports always pass false, so only the database file and its side files go
            // into the zip.
            FillZipFile(dataZipFile, dbFile, false);

            return dataZipFile;
        }
        
        private LocalFile CreateExportZipFile(LocalFile dbFile)
        {
            string exportDir = LocalFile.GetExportDirectoryPath();
            
            foreach (string f in Directory.GetFiles(exportDir))
            {
                File.Delete(f);
            }
            
            LocalFile dataZipFile = new LocalFile(Path.Combine(exportDir, $"LM_Data_Export_{DateTime.Now:dd-MM-yyyy_HH-mm}.zip"));
            // Here IncludeFiles decides whether the other files in the data directory are added as
            // well.
            FillZipFile(dataZipFile, dbFile, IncludeFiles);

            return dataZipFile;
        }
    }
}
