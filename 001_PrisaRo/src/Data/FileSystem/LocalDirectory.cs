/*
 * Resolves the app's per-platform data folder and hands out LocalDirectory objects for it and for
 * named subfolders inside it. GetDataDirectoryPath picks the base folder from the Platform
 * override or, when that is null or empty, from Xamarin.Forms' runtime platform. GetDirectoryPath
 * appends a subfolder name and creates that folder on demand. The static getters wrap those paths.
 * DataDirectoryPath caches the base path on its first read, so Platform must be set before that
 * read to take effect there.
 */
using System;
using System.IO;

namespace PrisaRo.Data.FileSystem
{
  public class LocalDirectory
  {
    /// <summary>
    /// Optional platform name that overrides the detected runtime platform; it is matched against
    /// the same names as the switch in GetDataDirectoryPath, so any other value falls to the
    /// MyDocuments default.
    /// </summary>
    public static string Platform { get; set; }
    public string DirectoryPath { get; private set; }
    private static string _DataDirectoryPath;
    public static string DataDirectoryPath
    {
      get
      {
        // The path is computed once and then reused, so later changes to Platform do not alter
        // this cached value, although the Get...Directory methods recompute the path on every
        // call.
        if (_DataDirectoryPath == null)
        {
          _DataDirectoryPath = GetDataDirectory().DirectoryPath;
        }
        return _DataDirectoryPath;
      }
    }


    /// <summary>
    /// Private so instances come only from the static getters, each of which fixes the path at
    /// creation.
    /// </summary>
    private LocalDirectory(string directoryPath)
    {
      DirectoryPath = directoryPath;
    }


    /// <summary>
    /// Unlike the subfolder getters, this does not create the folder on disk.
    /// </summary>
    public static LocalDirectory GetDataDirectory()
    {
      return new LocalDirectory(GetDataDirectoryPath());
    }


    public static LocalDirectory GetDatabaseBackupDirectory()
    {
      return new LocalDirectory(GetDirectoryPath("DatabaseBackup"));
    }


    public static LocalDirectory GetExportDirectory()
    {
      return new LocalDirectory(GetDirectoryPath("Export"));
    }


    public static LocalDirectory GetBackupExportDirectory()
    {
      return new LocalDirectory(GetDirectoryPath("BackupExport"));
    }


    public static LocalDirectory GetPicturesDirectory()
    {
      return new LocalDirectory(GetDirectoryPath("Pictures"));
    }


    public static LocalDirectory GetThumbnailDirectory()
    {
      return new LocalDirectory(GetDirectoryPath("Thumbnails"));
    }


    public static LocalDirectory GetTempMediaDirectory()
    {
      return new LocalDirectory(GetDirectoryPath("TmpMedia"));
    }


    public static LocalDirectory GetImageDownloadDirectory()
    {
      return new LocalDirectory(GetDirectoryPath("ImageDownload"));
    }


    public static LocalDirectory GetDocumentDownloadDirectory()
    {
      return new LocalDirectory(GetDirectoryPath("DocumentDownload"));
    }


    public static LocalDirectory GetCustomerOrderScanDirectory()
    {
      return new LocalDirectory(GetDirectoryPath("CustomerOrderScan"));
    }


    public static LocalDirectory GetCreatedFileDocumentsDirectory()
    {
      return new LocalDirectory(GetDirectoryPath("CreatedFileDocuments"));
    }


    public static LocalDirectory GetSignaturesDirectory()
    {
      return new LocalDirectory(GetDirectoryPath("Signatures"));
    }


    private static string GetDataDirectoryPath()
    {
      string currentPlatform;
      if (!string.IsNullOrEmpty(Platform))
      {
        currentPlatform = Platform;
      }
      else
      {
        currentPlatform = Xamarin.Forms.Device.RuntimePlatform;
      }
      switch (currentPlatform)
      {
        case Xamarin.Forms.Device.iOS:
          return System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);

        case Xamarin.Forms.Device.Android:
          return System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);

        case "UWP":
          return System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        // There is no more SpecialFolder.MyDocuments value on Windows.
        // Use subfolder of user AppData folder instead.

        case "WPF":
          return Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            @"Label Software\Label Mobile 2.0\");
        // https://learn.microsoft.com/en-us/dotnet/api/system.environment.getfolderpath

        case "macOS":
          // Path.Combine keeps the relative parent segment as written, so the result steps up one
          // level from the ApplicationData folder before descending into Library.
          return Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "../Library/Application Support/de.jalnevo.label-mobile-v2");
        // Even though the documentation seems to say that the app's folder could be accessed
        // via SpecialFolder.ApplicationData, this is actually the *Roaming* folder...
        // An approach with Environment.CurrentDirectory would also create the same path
        // as the fallback below.

        default:
          return System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
      }
    }


    private static string GetDirectoryPath(string directoryName)
    {
      // Called on every request, so the base path is re-evaluated each time;
      // Directory.CreateDirectory also creates any missing parent folders, including the base
      // folder itself.
      string directoryPath = Path.Combine(GetDataDirectoryPath(), directoryName);
      if (!Directory.Exists(directoryPath))
      {
        Directory.CreateDirectory(directoryPath);
      }
      return directoryPath;
    }
  }
}
