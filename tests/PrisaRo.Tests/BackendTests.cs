using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Data.RestClient;
using PrisaRo.Enums;
using Xamarin.Forms.Internals;
using Xunit;

namespace PrisaRo.Tests
{
    // The app's own HttpHandler against the backend: login, error answers, files sent in chunks and fetched in blocks.
    public class BackendTests
    {
        // app work started from the test continues on the phone's main loop, which the test drives until it is done
        static T Await<T>(Task<T> work)
        {
            // Drives the main loop until the task is done. After 60 seconds the test fails with
            // its message instead of hanging, and work.Result no longer blocks.
            Assert.True(MainLoop.RunUntil(() => work.IsCompleted, TimeSpan.FromSeconds(60)), "the app did not finish in time");
            return work.Result;
        }

        /// <summary>
        /// Returns null when the state has no sessions at all or none holds this key.
        /// </summary>
        static XElement Session(string authkey) => Harness.Server.State.Element("sitzungen")?.Elements().SingleOrDefault(s => (string)s.Attribute("auth") == authkey);

        [Fact]
        public void Authorize_FirstGetsTheRelayFromGetSocket_ThenAnAuthKeyForTheMd5Password()
        {
            // A fresh install stores no relay, so the handler must first ask GetSocket.
            Harness.FreshInstall();
            Harness.StartPhone();
            // what LoginModel hands to the app's handler, less the device fields; a new handler knows no relay yet, as after installing
            var login = new Dictionary<string, string> { { "persnr", "1" }, { "pw", HttpHandler.GetMd5AsciiHash("demo") } };

            using (var handler = new HttpHandler())
                Assert.Equal("", Await(handler.SendAuthorizeAndValidateResponse(Harness.Server.Kdnr, login)));

            Assert.Equal(Harness.Server.RelayUrl, Einstellung.Lesen(Einstellung.Keys.AnfrageDomain));
            Assert.Equal(Harness.Server.Port.ToString(), Einstellung.Lesen(Einstellung.Keys.AnfragePort));
            Assert.Equal("1", (string)Session(Einstellung.Lesen(Einstellung.Keys.Authkey))?.Attribute("persnr"));
        }

        [Fact]
        public void Login_WithAWrongPassword_ShowsTheServersText_AndKeepsNoKey()
        {
            var phone = Harness.LoggedIn(password: "falsch");

            Assert.Contains("Die Identnummer oder das Passwort ist falsch. (13)", phone.Show());
            Assert.Contains("[Anmelden]", phone.Show());
            Assert.Equal("", Einstellung.Lesen(Einstellung.Keys.Authkey));
        }

        [Fact]
        public void AuthKeyTheServerForgot_BringsBackTheLogin_WithTheAppsMessage()
        {
            Harness.LoggedIn();
            string key = Einstellung.Lesen(Einstellung.Keys.Authkey);
            // the server ends the session (the app's own logout request); the phone keeps its key
            using (var handler = new HttpHandler())
            {
                // Logs out on the server only. The phone still holds the key, which the server no
                // longer knows.
                handler.PrepareRequestXml(HttpHandler.Request.Logout);
                Assert.Equal("", Await(handler.SendRequestAndValidateResponse()));
            }
            Assert.Null(Session(key));

            var phone = Harness.StartPhone();

            Assert.Contains("Ihre Authentifizierung ist abgelaufen. Bitte melden Sie sich mit Ihren Zugangsdaten erneut an.", phone.Show());
            Assert.Contains("[Anmelden]", phone.Show());
        }

        [Fact]
        public void Photo_SentInChunks_ArrivesWhole_AndComesBackInBlocksAsTheSameBytes()
        {
            Harness.LoggedIn();
            // a photo of project 2 as the camera leaves it: <guid>.jpg in the pictures folder; the uploader sends it unchanged
            var bytes = new byte[2_500_000];
            // Seed 5 gives the same bytes on every run. At 2,500,000 bytes, the photo is large
            // enough to go in several chunks.
            new Random(5).NextBytes(bytes);
            string path = Path.Combine(LocalFile.GetPicturesDirectoryPath(), Tools.GenerateGuid() + ".jpg");
            File.WriteAllBytes(path, bytes);
            var foto = new LocalFile(path) { EntityTypeSource = FileEntityType.Projekt, ProjektLabelId = 2, IsUploadable = true, Type = MediaFileType.Image,
                TimeStampGuid = LocalFile.GetUniqueTimestampGuid(), UploadStatus = FileUploadStatus.Outstanding };
            // The file name doubles as the guid. The server records it as the hash used to find
            // the photo below.
            foto.Guid = foto.Filename;
            foto.SaveToDb();

            Assert.Empty(Await(new ImageFilesUploader(foto, null).Upload()));

            Assert.Equal(FileUploadStatus.Done, foto.UploadStatus);
            var bild = Harness.Server.State.Element("bilder").Elements().Single(b => (string)b.Attribute("hash") == foto.Guid);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Harness.Server.DataDir, "files", (string)bild.Attribute("datei"))));

            // the gallery learns the photo's id from bilder_liste and the viewer downloads it
            var imSolrira = Await(LocalFile.GetImagesFromSolrira(FileEntityType.Projekt.ToLabelReferenceTypeString(), "2")).Single(f => f.Guid == foto.Guid);
            int blockSize = Harness.Server.DownloadBlockSize;
            // 2,500,000 bytes in blocks of 300,000 take nine requests, the last carrying 100,000
            // bytes. The shared setting is restored in finally.
            Harness.Server.DownloadBlockSize = 300_000;
            try
            {
                FileDownloadResult result;
                using (var downloader = FileDownloader.CreateImageDownloader(imSolrira.LabelId))
                    result = Await(downloader.Download());
                Assert.Equal("", result.ErrorMessage);
                Assert.Equal(bytes, File.ReadAllBytes(result.OutputPath));
            }
            finally { Harness.Server.DownloadBlockSize = blockSize; }
        }
    }
}
