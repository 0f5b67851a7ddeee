using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using System.IO;

namespace PrisaRo
{
    public static class FileHelper
    {
        /// <summary>
        /// Pfad für eine neue Mediendatei; ohne Verzeichnis im Temp-Medienverzeichnis, ohne Namen mit neuer Guid (.jpg / .mp4)
        /// </summary>
        public static string GetOutputPath(MediaFileType type, string directory = "", string name = "")
        {
            if (string.IsNullOrEmpty(directory))
                directory = LocalFile.GetTempMediaDirectoryPath();
            if (string.IsNullOrEmpty(name))
                name = Tools.GenerateGuid() + (type == MediaFileType.Video ? ".mp4" : ".jpg");
            // Creates the directory when it is missing and does nothing when it is present. The
            // file itself is not created.
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, name);
        }
    }
}
