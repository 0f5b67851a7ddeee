using PrisaRo.Modules.Dokumente;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;

namespace PrisaRo.Data
{
    /// <summary>
    /// Describes a file by its path relative to the data directory. Path, DirectoryPath, Filename,
    /// File, Extension and ContentType are worked out on first read and cached, and UpdatePath
    /// resets them together.
    /// </summary>
    public class BaseFile : Models.BaseNotifyPropertyChanged
    {
        // Eindeutige GUID
        public string Guid { get; set; }

        public string OriginalName { get; set; }

        /// <summary>
        /// Directory path e. g.: "C:\Users\Owner\AppData\Local\Packages\com.microsoft.wvd.client_8wekyb3d8bbwe\AC\AppData\Local\Mobility\DataMobileServer\"
        /// </summary>
        [NotMapped]
        private string _DirectoryPath;

        /// <summary>
        /// Directory path e. g.: "C:\Users\Owner\AppData\Local\Packages\com.microsoft.wvd.client_8wekyb3d8bbwe\AC\AppData\Local\Mobility\DataMobileServer\"
        /// </summary>
        [NotMapped]
        public string DirectoryPath
        {
            get
            {
                // Null means "not yet worked out", while "" is a cached result meaning there is no
                // path. The check must stay on null, or an empty result would be recomputed on
                // every read.
                if (_DirectoryPath == null)
                {
                    if (String.IsNullOrEmpty( Path))
                    {
                        _DirectoryPath = "";
                    }
                    else
                    {
                        _DirectoryPath = GetDirectoryPathProperty(Path);
                    }
                }
                return _DirectoryPath;
            }
            protected set
            {
                _DirectoryPath = value;
            }
        }

        /// <summary>
        /// File name of file without extension, e. g.: "test" if path parameter is "C:\Users\Owner\AppData\Local\Packages\com.microsoft.wvd.client_8wekyb3d8bbwe\AC\AppData\Local\Mobility\DataMobileServer\test.txt"
        /// </summary>
        [NotMapped]
        private string _Filename;

        /// <summary>
        /// File name of file without extension, e. g.: "test" if path parameter is "C:\Users\Owner\AppData\Local\Packages\com.microsoft.wvd.client_8wekyb3d8bbwe\AC\AppData\Local\Mobility\DataMobileServer\test.txt"
        /// </summary>
        [NotMapped]
        public string Filename
        {
            get
            {
                if (_Filename == null)
                {
                    if (String.IsNullOrEmpty(Path))
                    {
                        _Filename = "";
                    }
                    else
                    {
                        _Filename = GetFilename(Path);
                    }
                }
                return _Filename;
            }
            protected set
            {
                _Filename = value;
            }
        }

        /// <summary>
        /// File extension without dot, e. g.: "txt" if path parameter is "C:\Users\Owner\AppData\Local\Packages\com.microsoft.wvd.client_8wekyb3d8bbwe\AC\AppData\Local\Mobility\DataMobileServer\test.txt"
        /// </summary>
        [NotMapped]
        private string _Extension;

        /// <summary>
        /// File extension without dot, e. g.: "txt" if path parameter is "C:\Users\Owner\AppData\Local\Packages\com.microsoft.wvd.client_8wekyb3d8bbwe\AC\AppData\Local\Mobility\DataMobileServer\test.txt"
        /// </summary>
        [NotMapped]
        public string Extension
        {
            get
            {
                if (_Extension == null)
                {
                    if (String.IsNullOrEmpty(Path))
                    {
                        _Extension = "";
                    }
                    else
                    {
                        _Extension = GetExtension(Path);
                    }
                }
                return _Extension;
            }
            protected set
            {
                _Extension = value;
            }
        }

        /// <summary>
        /// File name with extension, e. g.: "test.txt" if path parameter is "C:\Users\Owner\AppData\Local\Packages\com.microsoft.wvd.client_8wekyb3d8bbwe\AC\AppData\Local\Mobility\DataMobileServer\test.txt"
        /// </summary>
        [NotMapped]
        private string _File;


        /// <summary>
        /// File name with extension, e. g.: "test.txt" if path parameter is "C:\Users\Owner\AppData\Local\Packages\com.microsoft.wvd.client_8wekyb3d8bbwe\AC\AppData\Local\Mobility\DataMobileServer\test.txt"
        /// </summary>
        [NotMapped]
        public string File
        {
            get
            {
                if (_File == null)
                {
                    if (String.IsNullOrEmpty(Path))
                    {
                        _File = "";
                    }
                    else
                    {
                        _File = GetFile(Path);
                    }
                }
                return _File;
            }
            protected set
            {
                _File = value;
            }
        }

        /// <summary>
        /// File local path e. g.: "C:\Users\Owner\AppData\Local\Packages\com.microsoft.wvd.client_8wekyb3d8bbwe\AC\AppData\Local\Mobility\DataMobileServer\test.txt"
        /// </summary>
        [NotMapped]
        private string _Path;

        /// <summary>
        /// File local path e. g.: "C:\Users\Owner\AppData\Local\Packages\com.microsoft.wvd.client_8wekyb3d8bbwe\AC\AppData\Local\Mobility\DataMobileServer\test.txt"
        /// </summary>
        [NotMapped]
        public string Path
        {
            get
            {
                if (_Path == null)
                {
                    // Path is built from RelativePath only while _Path is null. Once read, it is
                    // not rebuilt if RelativePath changes, so change paths through UpdatePath to
                    // keep both in step.
                    _Path = GetFullPath(RelativePath);
                }
                return _Path;
            }
            protected set
            {
                // Goes through UpdatePath so that RelativePath and every cached part are reset
                // together with the path.
                UpdatePath(value);
            }
        }
        /// <summary>
        /// Relative to FileSystem.LocalDirectory.DataDirectoryPath. It is "" when the path given to
        /// UpdatePath does not contain that directory.
        /// </summary>
        public string RelativePath { get; protected set; }


        /// <summary>
        /// File content type e. g.: "application/pdf"
        /// </summary>
        [NotMapped]
        private string _ContentType;

        /// <summary>
        /// File content type e. g.: "application/pdf"
        /// </summary>
        [NotMapped]
        public string ContentType
        {
            get
            {
                if (_ContentType == null)
                {
                    _ContentType = GetContentType();
                }
                return _ContentType;
            }
            protected set
            {
                _ContentType = value;
            }
        }

        public FileUploadStatus UploadStatus { get; set; }

        /// <summary>
        /// Gibt an, ob dieses Dokument hochgeladen werden kann
        /// Ist false wenn es erfolgreich hochgeladen wurde
        /// oder vom Nutzer als nicht upload-bar markiert wurde
        /// </summary>
        private bool _IsUploadable;
        /// <summary>
        /// Gibt an, ob dieses Dokument hochgeladen werden kann
        /// Ist false wenn es erfolgreich hochgeladen wurde
        /// oder vom Nutzer als nicht upload-bar markiert wurde
        /// </summary>
        public bool IsUploadable
        {
            get { return _IsUploadable; }
            set { _IsUploadable = value; NotifyPropertyChanged(nameof(IsUploadable)); }
        }


        /// <summary>
        /// Leaves every cache null, so Path is derived from RelativePath on first read.
        /// </summary>
        protected BaseFile()
        {

        }

        /// <summary>
        /// path: Soll der absolute Pfad der Datei sein.
        /// </summary>
        /// <param name="path"></param>
        public BaseFile(string path)
        {
            // This calls the virtual UpdatePath from the constructor. A derived override therefore
            // runs before the derived constructor body.
            Path = path; // property Path setzen, damit alle anderen gesetzt werden
        }

        private string GetFilename(string path)
        {
            return System.IO.Path.GetFileNameWithoutExtension(path);
        }

        private string GetFile(string path)
        {
            // LastIndexOf gives -1 when there is no separator, so +1 gives 0 and the whole string
            // is returned. Only the platform separator counts. On Windows "a\b\test.txt" becomes
            // "test.txt".
            return path.Substring(path.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
        }

        private string GetExtension(string path)
        {
            // GetExtension returns ".txt" and Replace removes every dot, giving "txt". With no
            // extension the result is "".
            return System.IO.Path.GetExtension(path).Replace(".", "");
        }

        private string GetDirectoryPathProperty(string path)
        {
            // The trailing separator is kept: "C:\a\test.txt" becomes "C:\a\". With no separator,
            // Remove(0) returns "".
            return path.Remove(path.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
        }


        /// <summary>
        /// Updated UploadStatus in der Datenbank
        /// </summary>
        /// <param name="uploadStatus"></param>
        public void ChangeUploadStatusAndSaveToDb(FileUploadStatus uploadStatus)
        {
            // Attach comes before the changes so that change tracking sees UploadStatus and
            // IsUploadable as modified. Both are written in the same SaveChanges.
            using (var db = new SqliteDB())
            {
                db.Attach(this);
                this.UploadStatus = uploadStatus;
                if (this.UploadStatus == FileUploadStatus.Done)
                {
                    IsUploadable = false;
                }
                db.SaveChanges();
            }
        }


        /// <summary>
        /// Kombiniert relativePath mit data/internal/
        /// </summary>
        /// <param name="relativePath"></param>
        /// <returns></returns>
        public static string GetFullPath(string relativePath)
        {
            if (String.IsNullOrEmpty(relativePath))
            {
                return "";
            }
            // If relativePath is rooted, Path.Combine returns it unchanged and the data directory
            // is ignored.
            return System.IO.Path.Combine(FileSystem.LocalDirectory.DataDirectoryPath, relativePath);
        }


        /// <summary>
        /// Returns the content type by the Extension property
        /// </summary>
        private string GetContentType()
        {
            // Depends on Extension, and so on Path. No extension gives "", while unknown
            // extensions and "bin" give "application/octet-stream".
            if (String.IsNullOrEmpty(Extension))
            {
                return "";
            }

            // Lowercased so that "PDF" and "pdf" give the same type.
            switch (Extension.ToLower())
            {
                case "txt": return "text/plain";
                case "rtf": return "application/rtf";
                case "pdf": return "application/pdf";
                case "jpg":
                case "jpeg":
                case "jpe":
                case "jfif": return "image/jpeg";
                case "png": return "image/png";
                case "bmp":
                case "dib": return "image/bmp";
                case "tif":
                case "tiff": return "image/tiff";
                case "gif": return "image/gif";
                case "heic": return "image/heic";
                case "mp4":
                case "hevc": return "video/mp4";
                case "mpg":
                case "mpe":
                case "mpeg": return "video/mpeg";
                case "avi": return "video/x-msvideo";
                case "mov":
                case "qt": return "video/quicktime";
                case "wav": return "audio/wav";
                case "mp3": return "audio/mpeg3";
                case "doc": return "application/msword";
                case "docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case "csv": return "text/csv";
                case "xls": return "application/vnd.ms-excel";
                case "xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case "ppt": return "application/mspowerpoint";
                case "pptx": return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                case "bin":
                default: return "application/octet-stream";
            }
        }


        /// <summary>
        /// Updatet die Pfade der Datei
        /// </summary>
        /// <param name="path"></param>
        public virtual void UpdatePath(string path)
        {
            // Caches are set to "" rather than null so the getters do not rebuild them, in
            // particular Path from RelativePath.
            if (String.IsNullOrEmpty(path))
            {
                RelativePath = "";
                _Path = "";
                _DirectoryPath = "";
                _Filename = "";
                _File = "";
                _Extension = "";
                _ContentType = "";
                NotifyPropertyChanged(nameof(Path));
                return;
            }

            // The derived caches are set to null so they are recomputed from the new path on next
            // read. Only the Path change is notified, not the properties derived from it.
            _Path = path;
            // If the path is not under the data directory, RelativePath becomes "" while _Path
            // still keeps the absolute path.
            RelativePath = GetRelativePath(path);
            _DirectoryPath = null;
            _Filename = null;
            _File = null;
            _Extension = null;
            _ContentType = null;
            NotifyPropertyChanged(nameof(Path));
        }

        /// <summary>
        /// Schneidet data/internal/ von dem Path ab (absolut nach relativ wandeln)
        /// </summary>
        /// <param name="path">Absoluter Pfad</param>
        /// <returns>Relativer Pfad ohne "data/internal/"</returns>
        public static string GetRelativePath(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return "";
            }

            var dataDirectoryPath = FileSystem.LocalDirectory.DataDirectoryPath;
            // Matches the data directory anywhere in the path, not only at the start. The string
            // overload of IndexOf compares using the current culture.
            var index = path.IndexOf(dataDirectoryPath);
            if (index < 0)
            {
                return "";
            }
            var startIndex = index + dataDirectoryPath.Length;
            // With data directory "D" and path "D\sub\x.txt", this returns "sub\x.txt". TrimStart
            // removes the leading separators left after the directory part.
            return path.Substring(startIndex).TrimStart(System.IO.Path.DirectorySeparatorChar);
        }
    }
}
