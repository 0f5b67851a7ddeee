/*
 * Copies a file from an internal directory into the public Downloads folder under the same name.
 * It reads the file fully into memory and overwrites any file already there; read or write errors
 * propagate to the caller.
 */
using System;
using Java.IO;
using PrisaRo.Data.RestClient;
using Android.OS;
using Xamarin.Forms;


[assembly: Xamarin.Forms.Dependency(typeof(PrisaRo.Droid.FileSaver))]
namespace PrisaRo.Droid
{
    public class FileSaver : IFileSaver
    {
        public void SaveFile(string internalPath, string filename)
        {
            var sourceFilepath = System.IO.Path.Combine(internalPath, filename);
            var bytes = System.IO.File.ReadAllBytes(sourceFilepath);

            var destFilepath =
                System.IO.Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath,
                                                                                                filename);

            System.IO.File.WriteAllBytes(destFilepath, bytes);
        }
    }
}
