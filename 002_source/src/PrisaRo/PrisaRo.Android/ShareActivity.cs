/*
 * Receives documents shared from other apps through an ActionSend filter and uploads them with
 * credentials stored in the app's database. The activity shows a progress dialog over a
 * translucent theme. OnCreate loads the stored user data and builds the dialog. OnResume hands the
 * pending intent to HandleIntent, which checks the type, login and sharing permission, copies the
 * content stream to a GUID-named file, uploads it and deletes the copy. Outcomes passed to
 * ShowStatusAndQuit update the dialog and close the activity after a delay; the silent early
 * returns leave it open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Threading.Tasks;
using Android.OS;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using PrisaRo.Dependencies;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using PrisaRo.Droid;
using PrisaRo.Data.FileSystem;
using Plugin.CurrentActivity;
using System.Threading;
using System.Globalization;
using System.Linq;
using ZXing.Net.Mobile.Forms.Android;
using ZXing.Mobile;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Overlays;
using System.Reflection.Emit;
using Xamarin.Essentials;
using PrisaRo.Data.HttpHandling;
using Path = System.IO.Path;

namespace PrisaRo.Droid
{
    // The translucent theme lets only the dialog appear over the sharing app. SingleTask sends
    // repeat shares to OnNewIntent.
    [Activity(
        Label = "Label Mobile",
        Icon = "@drawable/ic_launcher",
        RoundIcon = "@drawable/ic_launcher_round",
        Theme = "@style/MainTheme.Translucent",
        MainLauncher = false,
        ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize,
        LaunchMode = Android.Content.PM.LaunchMode.SingleTask,
        Exported = true
        )]
    [IntentFilter(new[] { Intent.ActionSend }, Categories = new[] { Intent.CategoryDefault }, DataMimeTypes = new[] { 
                    "application/pdf",
                    "application/msword",
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                    "application/vnd.oasis.opendocument.text",
                    "application/msexcel",
                    "application/vnd.ms-excel",
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    "application/vnd.oasis.opendocument.spreadsheet",
                    "application/mspowerpoint",
                    "application/vnd.ms-powerpoint",
                    "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                    "application/vnd.oasis.opendocument.presentation",
                    "text/richtext",
                    "text/rtf",
                    "application/rtf",
                    "text/plain",
                    "text/csv",
                    "text/comma-separated-values",
                    "application/csv"
        })]
    public class ShareActivity : FormsAppCompatActivity
    {
        // Loaded once in OnCreate, so the login state and credentials used are those read at
        // creation.
        PrisaRo.Models.UserData userData;

        Android.App.AlertDialog.Builder dialogBuilder;
        Android.App.AlertDialog dialog;
        ActivityIndicatorView activityIndicator;
        ImageView doneImage;
        TextView statusText;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Builds the database path from the Personal special folder, using the file name
            // MainActivity also uses.
            var basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            var dbPath = Path.Combine(basePath, "LabelMobile.db");
            userData = UserData.GetFromDb(dbPath);

            // The dialog is shown at once with its spinner. HandleIntent and ShowStatusAndQuit
            // later update the status text, image and indicator held in these fields.
            dialogBuilder = new Android.App.AlertDialog.Builder(this);
            var dialogView = LayoutInflater.Inflate(Resource.Layout.upload_progress_page, null);
            activityIndicator = (ActivityIndicatorView)dialogView.FindViewById(Resource.Id.indicator);
            doneImage = (ImageView)dialogView.FindViewById(Resource.Id.popup_image);
            statusText = (TextView)dialogView.FindViewById(Resource.Id.popup_message);
            dialogBuilder.SetView(dialogView);
            dialog = dialogBuilder.Create();
            dialog.Show();
        }

        // async void started from OnResume. Checks run in order: null fields return silently; MIME
        // type, login and sharing permission each show a message and close; action, stream extra
        // and content scheme return silently.
        async void HandleIntent(Intent intent)
        {
            if (intent == null || intent.Type == null || intent.Action == null || intent.Extras == null)
                return;

            List<string> typeList = new();
            typeList.Add("application/pdf");
            typeList.Add("application/msword");
            typeList.Add("application/vnd.openxmlformats-officedocument.wordprocessingml.document");
            typeList.Add("application/vnd.oasis.opendocument.text");
            typeList.Add("application/msexcel");
            typeList.Add("application/vnd.ms-excel");
            typeList.Add("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            typeList.Add("application/vnd.oasis.opendocument.spreadsheet");
            typeList.Add("application/mspowerpoint");
            typeList.Add("application/vnd.ms-powerpoint");
            typeList.Add("application/vnd.openxmlformats-officedocument.presentationml.presentation");
            typeList.Add("application/vnd.oasis.opendocument.presentation");
            typeList.Add("text/richtext");
            typeList.Add("text/rtf");
            typeList.Add("application/rtf");
            typeList.Add("text/plain");
            typeList.Add("text/csv");
            typeList.Add("text/comma-separated-values");
            typeList.Add("application/csv");
            // Substring match, so "text/csv; charset=utf-8" still counts as supported.
            if (!typeList.Any(s => intent.Type.Contains(s)))
            {
                await ShowStatusAndQuit("Diese Datei wird nicht von Solrira unterstützt.", false);
                return;
            }

            if (!userData.IsValid)
            {
                await ShowStatusAndQuit("Um Dateien an Label Mobile teilen zu können, müssen Sie in der App angemeldet sein.", false);
                return;
            }

            if (!userData.IsFileSharingAllowed)
            {
                await ShowStatusAndQuit("Das Teilen von Dateien ist mit Ihrem App-Paket nicht möglich.", false);
                return;
            }

            if (intent.Action != Intent.ActionSend)
                return;
            if (!intent.Extras.ContainsKey(Intent.ExtraStream))
                return;

            Android.Net.Uri uri = (Android.Net.Uri)intent.Extras.GetParcelable(Intent.ExtraStream);
            if (uri == null || uri.Scheme != "content")
                return;

            statusText.Text = "Datei wird an Label Mobile gesendet...";

            // Both stay empty if the provider returns no row. The file is then named with the GUID
            // and a trailing dot.
            string originalName = "";
            string extension = "";
            var cursor = ContentResolver.Query(uri, null, null, null, null);
            try
            {
                if (cursor != null && cursor.MoveToFirst())
                {
                    originalName = Path.GetFileNameWithoutExtension(cursor.GetString(cursor.GetColumnIndex("_display_name")));
                    // GetExtension keeps the leading dot, so ".xlsx" is stripped to "xlsx" below.
                    extension = Path.GetExtension(cursor.GetString(cursor.GetColumnIndex("_display_name")))!;
                }
            }
            finally
            {
                cursor?.Close();
            }

            if (extension.StartsWith("."))
                extension = extension.Substring(1);

            var stream = ContentResolver.OpenInputStream(uri);
            byte[] array;
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                array = ms.ToArray();
            }

            var guid = Guid.NewGuid().ToString();
            var fileName = guid + "." + extension;
            var filePath = BaseFile.GetFullPath(fileName);

            string errorMsg = "";
            try
            {
                System.IO.File.WriteAllBytes(filePath, array);
            }
            catch (Exception e)
            {
                errorMsg = "Beim Laden der Datei ist ein Fehler aufgetreten: " + e.Message;
            }
            // A write failure is shown in the dialog, which then closes, and the upload is
            // skipped.
            if (errorMsg != "")
            {
                await ShowStatusAndQuit(errorMsg, false);
                return;
            }

            LocalFile file = new LocalFile(filePath) { Guid = guid, OriginalName = originalName };
            // The request uses the stored customer number, client, auth key, API and port.
            UploadHandling upload = new UploadHandling(new RequestHandling(userData.Kdnr, userData.Mandant, userData.AuthKey, userData.RequestApi, userData.Port));
            upload.Files = new List<LocalFile>() { file };
            errorMsg = await upload.UploadFiles();
            // The local copy is removed whether or not the upload succeeded.
            if (File.Exists(filePath))
                File.Delete(filePath);

            if (errorMsg != "")
            {
                await ShowStatusAndQuit(errorMsg, false);
                return;
            }
            else
                await ShowStatusAndQuit("Die Datei wurde erfolgreich übertragen.", true);
        }

        // On failure it shows the downloading icon turned 45 degrees with a red multiply filter
        // for 4 s. On success it shows the done icon, unrotated and unfiltered, for 2 s. Either
        // way it then finishes the activity.
        private async Task ShowStatusAndQuit(string text, bool success)
        {
            statusText.Text = text;
            activityIndicator.Visibility = ViewStates.Gone;
            if (!success)
            {
                doneImage.SetImageResource(Resource.Drawable.downloading);
                doneImage.Rotation = 45;
                doneImage.SetColorFilter(Android.Graphics.Color.Red, PorterDuff.Mode.Multiply);
            }
            else
            {
                doneImage.SetImageResource(Resource.Drawable.done);
                doneImage.Rotation = 0;
                doneImage.ClearColorFilter();
            }
            doneImage.Visibility = ViewStates.Visible;

            await Task.Delay(success ? 2000 : 4000);
            this.Finish();
        }

        // Stores the new intent so that the OnResume which follows can process it.
        protected async override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            this.Intent = intent;
        }

        // Clears Intent before handling it so a later resume does not send the same file again.
        // HandleIntent runs without being awaited.
        protected override void OnResume()
        {
            base.OnResume();
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            var pendingIntent = this.Intent;
            this.Intent = null;
            HandleIntent(pendingIntent);
        }
    }
}
