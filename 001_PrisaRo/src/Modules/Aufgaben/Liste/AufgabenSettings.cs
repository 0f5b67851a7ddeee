/*
 * Defines the options shown in the task list pickers. Each option has an ApiId, which is sent to
 * the server, and a Name, which ToString returns for display. AufgabenDateStatus offers a fixed
 * set of shared date-restriction instances. AufgabenTaetigkeit starts with the "Alle" entry, and
 * InitializeTaetigkeitenFromSolrira fills in the activities loaded from the server. The view model
 * compares the selected option's ApiId with these constants to build its request.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using PrisaRo.Data;

namespace PrisaRo.Modules.Aufgaben.Liste
{
    public class AufgabenSettings
    {
        public int ApiId { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class AufgabenDateStatus : AufgabenSettings
    {
        public const int ApiIdNothing = 0;
        public const int ApiIdTermin = 1;
        public const int ApiIdAnlage = 2;
        public const int ApiIdAenderung = 3;
        public const int ApiIdFertig = 4;
        public const int ApiIdBisTermin = 5;

        public static AufgabenDateStatus Keine = new AufgabenDateStatus(ApiIdNothing, "Keine");
        public static AufgabenDateStatus Termin = new AufgabenDateStatus(ApiIdTermin, "Termin");
        public static AufgabenDateStatus Anlage = new AufgabenDateStatus(ApiIdAnlage, "Anlagedatum");
        public static AufgabenDateStatus Aenderung = new AufgabenDateStatus(ApiIdAenderung, "Änderungsdatum");
        public static AufgabenDateStatus BisTermin = new AufgabenDateStatus(ApiIdBisTermin, "Bis Termin inkl. ohne Fälligkeit");

        /// <summary>
        /// The list order is the picker order, so BisTermin appears first.
        /// </summary>
        public static List<AufgabenSettings> AufgabenDateStatusList = new List<AufgabenSettings>
        {
            BisTermin,
            Keine,        
            Termin,
            Anlage,
            Aenderung     
        }; 

        public AufgabenDateStatus(int apiId, string name)
        {
            ApiId = apiId;
            Name = name;
        }
    }

    public class AufgabenTaetigkeit : AufgabenSettings
    {
        public const int ApiIdAll = -1;
        public static AufgabenTaetigkeit All = new AufgabenTaetigkeit(ApiIdAll, "Alle");


        /// <summary>
        /// Only the reference is readonly. InitializeTaetigkeitenFromSolrira clears and refills the
        /// contents, and pickers opened later see the new entries.
        /// </summary>
        public static readonly List<AufgabenSettings> AufgabenTaetigkeitList = new List<AufgabenSettings>
        {     
            All, 
        };

        public AufgabenTaetigkeit(int apiId, string name)
        {
            ApiId = apiId;
            Name = name;
        }

        /// <summary>
        /// Returns the error text from the request, or "" on success. The list is changed only
        /// after a valid response, so a failed request leaves the previous activities in place.
        /// </summary>
        public async static Task<string> InitializeTaetigkeitenFromSolrira()
        {
            return await Task.Run(async () =>
            {
                using (var requestHandler = new HttpHandler())
                {
                    requestHandler.PrepareRequestXml(HttpHandler.Request.AufgabeDetails);
                    var error = await requestHandler.SendRequestAndValidateResponse(true);
                    if (error != "")
                    {
                        return error;
                    }

                    // Resets the list to just "Alle" before appending, so repeated loads do not
                    // duplicate entries. For example, [Alle, A, B] followed by a reply with C
                    // becomes [Alle, C].
                    if (AufgabenTaetigkeitList.Count > 1)
                    {
                        AufgabenTaetigkeitList.Clear();
                        AufgabenTaetigkeitList.Add(All);
                    }

                    var eleTaetigkeiten = requestHandler.ResponseXml.SelectNodes("labelmobile/content/taetigkeiten/taetigkeit");
                    if (eleTaetigkeiten != null)
                    {
                        foreach (XmlNode taetigNode in eleTaetigkeiten!)
                        {
                            AufgabenTaetigkeit taetigkeit = new AufgabenTaetigkeit(
                                int.Parse(taetigNode.Attributes.GetNamedItem("id")!.InnerText),
                                taetigNode.SelectSingleNode("name")!.InnerText);
                            AufgabenTaetigkeitList.Add(taetigkeit);
                        }
                    }
                    return "";
                }
            });
        }
    }
}
