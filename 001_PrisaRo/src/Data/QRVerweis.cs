/*
 * Links a service-sticker QR number to a local record, identified by an Arten value and a
 * referenced id, stores that link in SQLite, and sends it to the server. ScanAndDecodeLabelQrCode
 * turns a camera scan into the QR id. It takes the text after "qr=", decrypts it and parses it as
 * JSON. It then checks the customer number and Mandant against the stored settings and returns an
 * empty string when any check fails. SaveToDb upserts by QrNummer. UploadToSolrira sends QrNummer,
 * Art and VerweisId as request parameters.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using PrisaRo.Overlays;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using PrisaRo.Models;

namespace PrisaRo.Data
{
    public class QRVerweis
    {
        public enum Arten
        {
            /// <summary>
            /// UploadToSolrira sends the integer value of Art, so these numbers must stay stable; 0
            /// is also the value an unset Art gets.
            /// </summary>
            UNBEKANNT = 0,
            ADRESSE = 1,
            ANLAGE = 2,
            KARTEIKARTE = 3
        }

        /// <summary>
        /// A value of 0 means the row is not stored yet; SaveToDb relies on this to adopt the key
        /// of an existing row.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// SaveToDb matches on this number, so saving a second link with the same number overwrites
        /// the first instead of adding a row.
        /// </summary>
        public string QrNummer { get; set; }

        public Arten Art { get; set; }

        /// <summary>
        /// Id of the referenced record, read according to Art.
        /// </summary>
        public int VerweisId { get; set; }

        public QRVerweis(string qrNummer, Arten art, int verweisId)
        {
            QrNummer = qrNummer;
            Art = art;
            VerweisId = verweisId;
        }

        /// <summary>
        /// Returns the first row with this QR number, or null; the context is disposed before the
        /// caller sees the result, so the entity is not tracked.
        /// </summary>
        public static QRVerweis GetFromDb(string qrNummer)
        {
            using (var dbContext = new SqliteDB())
            {
                return dbContext.QRVerweise.FirstOrDefault(q => q.QrNummer == qrNummer);
            }
        }
        /// <summary>
        /// Upsert keyed on QrNummer: adds this object when no row has the number, otherwise updates
        /// that row.
        /// </summary>
        public void SaveToDb()
        {
            using (var dbContext = new SqliteDB())
            {
                // GetFromDb uses its own context, so the row found is not tracked by dbContext and
                // Update(this) does not collide with it.
                var existing = GetFromDb(QrNummer);
                if (existing==null)
                {
                    dbContext.Add(this);
                }
                else
                {
                    // A freshly constructed object has Id 0; copying the existing key makes Update
                    // write to that row instead of treating the object as new.
                    if (Id == 0)
                        Id = existing.Id;
                    dbContext.Update(this);
                }
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Returns a tuple of the error text from the response header and the response returned by
        /// the send call.
        /// </summary>
        public async Task<(string, string)> UploadToSolrira(bool uploadedAfterOffline = false)
        {
            var parameters = new System.Collections.Generic.Dictionary<string, string>
            {
                ["qr_id"] = this.QrNummer,
                ["art"] = ((int)this.Art).ToString(),
                ["verweis_lfdnr"] = this.VerweisId.ToString(),
                ["uploadedAfterOffline"] = uploadedAfterOffline.ToString().ToLower()
            };
            // The request is prepared on the shared RequestHandler.Instance, and the send and the
            // ResponseXml read below use that same instance's state, so these calls must stay in
            // this order.
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.QrZuweisen, parameters);
            var response = await RequestHandler.Instance.SendRequestAndValidateResponse(true);

            // Expects the response to contain labelmobile/header/error; its text becomes the first
            // tuple element.
            string error = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/header/error").InnerText;

            System.Console.WriteLine(RequestHandler.Instance.RequestXml.InnerXml);

            return (error, response);
        }

        /// <summary>
        /// Returns the decoded QR id, or "" on a scan error, an empty code, a wrong format,
        /// unparsable JSON, missing fields or a customer or Mandant mismatch; every case except the
        /// empty code also shows a popup.
        /// </summary>
        public static async Task<string> ScanAndDecodeLabelQrCode()
        {
            var scanner = new Scanner();

            var scanResult = await scanner.ScanAsync("Richten Sie die Kamera auf den QR- oder Barcode");
            if (!string.IsNullOrEmpty(scanResult.ErrorMessage))
            {
                Popup.Show(scanResult.ErrorMessage);
                return "";
            }
            string qrcode = scanResult.Code;
            if (string.IsNullOrEmpty(qrcode))
            {
                return "";
            }

            if (!qrcode.StartsWith("http") || !qrcode.Contains("qr="))
            {
                Popup.Show("Der Service Sticker enthält keine zu verwertenden Daten.");
                return "";                
            }
            int indexOfQr = qrcode.IndexOf("qr=",System.StringComparison.OrdinalIgnoreCase);
            if (indexOfQr < 0)
            {
                Popup.Show("Der Service Sticker enthält keine zu verwertenden Daten.");
                return "";
            }

            // Everything after "qr=" counts as the payload, including any later query parameters;
            // "...?qr=ABC" gives "ABC".
            var qrcodeAes = qrcode.Substring(indexOfQr + 3);

            System.Console.WriteLine("QR-Inhalt: " + qrcode);
            System.Console.WriteLine("QR-AES: " + qrcodeAes);

            // The payload is decrypted with the app's QR key, and the result is expected to be a
            // JSON object.
            var decryptedAes = AesEncryption.DecryptBase64StringAndDecodeBase64(qrcodeAes, AesEncryption.QrAesKey);

            System.Console.WriteLine("QR-AES decrypted: " + decryptedAes);

            string qrId = null;
            string kdNr = null;
            string mand = null;

            // Parse errors are swallowed, so a malformed payload falls through to the empty-field
            // check below and gets the same popup.
            try
            {
                qrId = JObject.Parse(decryptedAes).SelectToken("id")?.ToString();
                kdNr = JObject.Parse(decryptedAes).SelectToken("kdNr")?.ToString();
                mand = JObject.Parse(decryptedAes).SelectToken("mand")?.ToString();
            }
            catch {}

            if(string.IsNullOrEmpty(qrId) || string.IsNullOrEmpty(kdNr) || string.IsNullOrEmpty(mand))
            {
                Popup.Show("Der Service Sticker enthält keine zu verwertenden Daten.");
                return "";
            }

            // The sticker must belong to the logged-in customer number and Mandant, both read from
            // stored settings.
            if (kdNr != Einstellung.Lesen(Einstellung.Keys.Kdnr))
            {
                Popup.Show("Die Kundennummer des Service Stickers stimmt nicht mit der angemeldeten Kundennummer überein.");
                return "";
            }

            if(mand != Einstellung.Lesen(Einstellung.Keys.Mandant))
            {
                Popup.Show("Der Mandant des Service Sticker stimmt nicht mit dem angemeldeten Mandanten überein.");
                return "";
            }

            return qrId;
        }
    }
}
