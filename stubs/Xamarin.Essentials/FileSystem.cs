// Stand-in for Xamarin.Essentials: FileSystem folders under PRISARO_DATA, the file records, FilePicker and MediaPicker
// (the device names the file).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        // PRISARO_DATA is read on every use so tests can point it at a folder of their own.
        static string DataRoot
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("PRISARO_DATA");
                if (string.IsNullOrWhiteSpace(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "PrisaRo");
                return Path.GetFullPath(dir);
            }
        }

        /// <summary>
        /// Each read creates the folder if it is missing and returns its full path.
        /// </summary>
        public static string AppDataDirectory => Directory.CreateDirectory(DataRoot).FullName;

        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(DataRoot, "cache")).FullName;
    }

    public class FileBase
    {
        static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".gif"] = "image/gif",
            [".pdf"] = "application/pdf", [".txt"] = "text/plain", [".csv"] = "text/csv", [".xml"] = "text/xml",
            [".zip"] = "application/zip", [".doc"] = "application/msword", [".xls"] = "application/vnd.ms-excel",
            [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        };

        string fileName, contentType;

        public FileBase(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }

        public string FileName
        {
            get => fileName ?? Path.GetFileName(FullPath);
            set => fileName = value;
        }

        public string ContentType
        {
            // Without a set value, the type is looked up from the extension in the table above,
            // else application/octet-stream.
            get => contentType ?? (types.TryGetValue(Path.GetExtension(FullPath) ?? "", out var t) ? t : "application/octet-stream");
            set => contentType = value;
        }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath) : base(fullPath) { }
    }

    public class ReadOnlyFile : FileBase
    {
        public ReadOnlyFile(string fullPath) : base(fullPath) { }
    }

    public class ShareFile : FileBase
    {
        public ShareFile(string fullPath) : base(fullPath) { }
    }

    public class PickOptions
    {
        public string PickerTitle { get; set; }
    }

    public static class FilePicker
    {
        // Answered by the device with a file path; no answer = the user backed out (null).
        public static async Task<FileResult> PickAsync(PickOptions options = null)
        {
            // PickOptions carries only a title here, so no file-type filter is applied; a path to
            // a missing file throws FileNotFoundException.
            var path = await DeviceHost.AskAsync("pickfile", options?.PickerTitle ?? "Datei auswählen");
            if (path == null)
                return null;
            path = Path.GetFullPath(path);
            if (!File.Exists(path))
                throw new FileNotFoundException("Die Datei wurde nicht gefunden: " + path, path);
            return new FileResult(path);
        }
    }

    public static class MediaPicker
    {
        // The device answers for the camera, so capture is there.
        public static bool IsCaptureSupported => true;
    }
}
