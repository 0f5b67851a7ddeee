/*
 * Sends a text request to the KI endpoint over HTTP and presents the answer in popups.
 * ShowKiAnfragePopup collects the input and hands it to SendKiAndShowResponse. That method calls
 * SendKi and shows either the error or the question with its answer, with a button that reopens
 * the input popup for the same text. SendKi keeps a loading overlay up and resends one prepared
 * request, waiting two seconds between sends. It stops when the reply counts as finished, when a
 * second send fails, or when the overlay's token is cancelled.
 */
using PrisaRo.Data;
using PrisaRo.Overlays;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PrisaRo.Models
{
    public class OpenAI
    {
        public enum BausteinTyp
        {
            KeinBaustein = 0,
            Uebersetzen = 1,
            Verbessern = 2,
            Vorschlag = 3,
            Chat = 4,
        }

        /// <summary>
        /// Result of one request. The factories set the unused field to an empty string, while the
        /// parameterless constructor used on cancellation leaves both fields null.
        /// </summary>
        public class AiResult
        {
            public string ErrorMessage { get; private set; }
            public string Response { get; private set; }

            public static AiResult GetSuccessResult(string response) => new AiResult()
            {
                ErrorMessage = "",
                Response = response
            };
            public static AiResult GetErrorResult(string errorMessage) => new AiResult()
            {
                ErrorMessage = errorMessage,
                Response = ""
            };
        }

        public static async Task SendKiAndShowResponse(string input, BausteinTyp bausteinTyp = BausteinTyp.KeinBaustein)
        {
            var response = await SendKi(input, bausteinTyp);

            // A cancelled request has null in both fields, so IsNullOrEmpty leads it to the silent
            // return below instead of a popup.
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Popup.Show(response.ErrorMessage);
                return;
            }
            else if (string.IsNullOrEmpty(response.Response))
            {
                return;
            }

            Popup.Show(
                "Frage:" + Environment.NewLine +
                input + Environment.NewLine +
                Environment.NewLine +
                "Antwort:" + Environment.NewLine +
                response.Response,
                "KI-Anfrage", false, "Ok", null, null, "Neue Anfrage", () => ShowKiAnfragePopup(input));
        }

        public static async Task<AiResult> SendKi(string input, BausteinTyp bausteinTyp = BausteinTyp.KeinBaustein)
        {
            string loadingMesg = "Denke nach...";
            if(bausteinTyp == BausteinTyp.Uebersetzen)
            {
                loadingMesg = "Übersetze...";
            }
            // Counts failed sends over the whole loop, including polls after a successful send.
            // The first failure is retried after two seconds and the second ends the call with its
            // message.
            int errorCount = 0;

            var loadingOverlay = new LoadingOverlay("", loadingMesg);
            await loadingOverlay.Show();

            using (var http = new HttpHandler())
            {
                var requestParameter = new System.Collections.Generic.Dictionary<string, string>()
                {
                    { "eingabe", input }
                };
                // The type is sent as its integer value, e.g. Chat as "4". KeinBaustein adds no
                // bausteintyp parameter.
                if(bausteinTyp != BausteinTyp.KeinBaustein)
                {
                    requestParameter.Add("bausteintyp", ((int)bausteinTyp).ToString());
                }

                http.PrepareRequestXml(HttpHandler.Request.KI, requestParameter);
                string antwort;
                while (true)
                {
                    // A non-empty string from the send is treated as an error message; an empty
                    // one means ResponseXml holds the reply.
                    var httpResult = await http.SendRequestAndValidateResponse(loadingOverlay.TokenSource.Token);

                    // Checked after each send. On cancel the overlay is removed and an AiResult
                    // with null fields is returned.
                    if (loadingOverlay.TokenSource.IsCancellationRequested)
                    {
                        await loadingOverlay.FadeOutAndPop();
                        return new AiResult();
                    }

                    if (!string.IsNullOrEmpty(httpResult))
                    {
                        if (++errorCount > 1)
                        {
                            await loadingOverlay.FadeOutAndPop();
                            return AiResult.GetErrorResult(httpResult);
                        }

                        await Task.Delay(2000);
                        continue;
                    }

                    var xml = http.ResponseXml;
                    var antwortNode = xml.SelectSingleNode("labelmobile/content/antwort");
                    antwort = antwortNode.InnerText;

                    var abgeschlossenNode = xml.SelectSingleNode("labelmobile/content/abgeschlossen");
                    // If an abgeschlossen element is present, polling goes on while its value is
                    // zero or less, whatever antwort holds. Without that element, a non-empty
                    // antwort counts as finished.
                    if (abgeschlossenNode != null)
                    {
                        if (Tools.Obj2Int(abgeschlossenNode.InnerText) <= 0)
                        {
                            await Task.Delay(2000);
                            continue;
                        }
                    }
                    else
                    {
                        if(string.IsNullOrEmpty(antwort))
                        {
                            await Task.Delay(2000);
                            continue;
                        }
                    }

                    break;
                }
                
                await loadingOverlay.FadeOutAndPop();
                return AiResult.GetSuccessResult(antwort);
            }
        }

        public static void ShowKiAnfragePopup(string prompt = "")
        {
            Popup.Show("", "KI-Anfrage", false, "Senden", null, null, "Abbrechen", null, true, false, "", false, "", null, true, prompt, 200d, "", -1,
                async result => await SendKiAndShowResponse(result, BausteinTyp.Chat));
        }
    }
}
