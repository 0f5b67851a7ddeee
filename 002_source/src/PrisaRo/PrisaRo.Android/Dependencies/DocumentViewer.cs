/*
 * Opens a local file in an external viewer app that Android picks for its MIME type. It checks
 * that the directory and file exist, turns the path into a content URI through the app's
 * FileProvider, and starts a view intent that grants read access. The result is an empty string on
 * success, otherwise a German error message for the user.
 */
using System;
using System.IO;
using Java.IO;
using Android.App;
using Android.Content;
using Android.Net;
using AndroidX.Core.Content;
using PrisaRo.Dependencies;

[assembly: Xamarin.Forms.Dependency(typeof(PrisaRo.Droid.DocumentViewerAndroid))]
namespace PrisaRo.Droid
{
    public class DocumentViewerAndroid : IDocumentViewer
    {
        public string ShowDocumentFile(string localDirectoryPath, string filename, string mimeType)
        {
            if (!Directory.Exists(localDirectoryPath))
            {
                return "Die Datei konnte von Android nicht angezeigt werden, da das Verzeichnis nicht existiert.";
            }

            string fullFilepath = System.IO.Path.Combine(localDirectoryPath, filename);
            if (!System.IO.File.Exists(fullFilepath))
            {
                return "Die Datei konnte von Android nicht angezeigt werden, da die Datei nicht existiert.";
            }

            var filePath = new Java.IO.File(fullFilepath);
            Context newContext = Android.App.Application.Context;
            // The authority is the package name plus ".fileprovider". GetUriForFile throws if no
            // provider with that authority covers the file's path, and that call sits outside the
            // try below.
            var uri = FileProvider.GetUriForFile(newContext, newContext.PackageName + ".fileprovider", filePath);

            var viewFileIntent = new Intent(Intent.ActionView);

            viewFileIntent.SetDataAndType(uri, mimeType);

            //----- Diese Flags sind zwingend notwendig um das newContext auch ausserhalb der App betreiben zu dürfen.
            viewFileIntent.SetFlags(ActivityFlags.NewTask |
                                    ActivityFlags.NewDocument |
                                    ActivityFlags.GrantReadUriPermission);

            try
            {
                Android.App.Application.Context.StartActivity(viewFileIntent);
                return "";
            }
            catch (Exception ex)
            {
                return "Die Datei konnte von Android nicht angezeigt werden! Fehlermeldung: " + ex.Message;
            }
        }
    }
}
