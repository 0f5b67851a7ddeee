/*
 * Loads server documents for one reference id into LabelDokumente and, when adding is allowed,
 * local documents from the DocumentCollector into LokaleDokumente, exposing both as groups in
 * Dokumente. Update stores the incoming reference ids, checks feature flags, picks one request key
 * by a fixed priority, sends the request through the shared RequestHandler and turns each returned
 * dok node into a Dokument. Paging runs through AbDokumentLabelId: zero loads the first page,
 * clears the list and records the server total, while a positive value appends the next page.
 * MoreItemsAvailable compares the loaded and total counts so the UI can tell whether another page
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using PrisaRo.Data;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Essentials;

namespace PrisaRo.Modules.Dokumente
{
    public class DokumenteModel : BaseModel
    {
        public DokumenteListe LabelDokumente;
        /// <summary>
        /// Assigned only by the second constructor when AddAllowed is true.
        /// LokaleDokumenteAktualisieren touches it only under that same flag.
        /// </summary>
        public DokumenteListe LokaleDokumente;

        private bool _IsObjektAdresseLabelId;
        /// <summary>
        /// Update stores only the first positive id, checked in this order: ProjektLabelId,
        /// AnschreibeAdresseLabelId, ObjektAdresseLabelId, AufgabeLabelId, AuftragLabelId,
        /// AnlageLabelId. Any further ids in the same call are ignored.
        /// </summary>
        public class DokumenteParameters : BaseModel.UpdateParameters
        {
            public int ObjektAdresseLabelId { get; set; }
            public int AnschreibeAdresseLabelId { get; set; }
            public int ProjektLabelId { get; set; }
            public int AufgabeLabelId { get; set; }
            public int AuftragLabelId { get; set; }
            public int AnlageLabelId { get; set; }
            public string Suchwort { get; set; }
            /// <summary>
            /// Zero requests the first page. A positive value is sent as abtextzaehler to fetch the
            /// documents after that one, and the results are appended.
            /// </summary>
            public int AbDokumentLabelId { get; set; }
            public bool NurArtikeldokumente { get; set; }
        }
        public class DokumentGewaehltEventArgs : EventArgs
        {
            public int DokId;
        }

        public event EventHandler<DokumentGewaehltEventArgs> DokumentGewaehlt;

        /// <summary>
        /// Set only through CreateDokumenteAuswahlModel.
        /// </summary>
        public bool NurAuswaehlen { get; private set; }

        public ObservableCollection<DokumenteListe> Dokumente { get; protected set; }

        public bool AddAllowed { get; set; }

        public bool IsProjektLabelId { get; set; }

        public bool IsAufgabeLabelId { get; set; }

        public int AdresseLabelId { get; set; }

        /// <summary>
        /// These stored ids survive across Update calls and are only overwritten by positive
        /// values. Once a project id is stored, it keeps winning the key choice in later calls.
        /// </summary>
        private int _ProjektLabelId { get; set; }

        private int _AufgabeLabelId { get; set; }

        private int _AuftragLabelId { get; set; }

        private int _AnlageLabelId { get; set; }

        private string _Suchwort { get; set; }
        private string IdKey { get; set; }
        private string IdValue { get; set; }

        /// <summary>
        /// Update sets this flag and IsAnschreibeAdresseLabelId as a pair, one true and one false,
        /// so the key choice can tell which kind of address AdresseLabelId holds.
        /// </summary>
        public bool IsObjektAdresseLabelId
        {
            get
            {
                return _IsObjektAdresseLabelId;
            }
            set
            {
                _IsObjektAdresseLabelId = value;
                NotifyPropertyChanged(nameof(IsObjektAdresseLabelId));
            }
        }

        private bool _IsAnschreibeAdresseLabelId;

        public bool IsAnschreibeAdresseLabelId
        {
            get
            {
                return _IsAnschreibeAdresseLabelId;
            }
            set
            {
                _IsAnschreibeAdresseLabelId = value;
                NotifyPropertyChanged(nameof(IsAnschreibeAdresseLabelId));
            }
        }

        /// <summary>
        /// True while fewer documents are loaded than the server reported and the server version
        /// check passes. For example, Anzahl 50 and Gesamt 120 gives true.
        /// </summary>
        public bool MoreItemsAvailable => LabelDokumente.Anzahl < LabelDokumente.Gesamt && LabelVersion.IsSolriraVersionRequirementFulfilled(5, 97, new DateTime(2022, 7, 25));

        public string Title { get; set; }
        public string Subtitle { get; set; }

        public int NumberUploadableObjects { get; set; }
        public DocumentCollector DocumentCollector { get; private set; }
        public bool IsSolriraGroupVisible { get; private set; }

        /// <summary>
        /// Server-only variant with no DocumentCollector, which stays null; Update guards its use
        /// with ?. for that reason.
        /// </summary>
        public DokumenteModel(string previousPageTitle, string title = "", string subtitle = "") : base(previousPageTitle)
        {
            PageTitle = "Dokumente";
            Title = title;
            Subtitle = subtitle;
            Dokumente = new ItemObservableCollection<DokumenteListe>();
            LabelDokumente = new DokumenteListe { Gruppenname = "Dokumente aus Solrira" };
            Dokumente.Add(LabelDokumente);
            IsSolriraGroupVisible = true;
        }

        /// <summary>
        /// The local group is added before the server group, so it appears first. LabelDokumente is
        /// always created, even when hidden, so Update can still fill it. documentCollector is
        /// dereferenced here and must not be null.
        /// </summary>
        public DokumenteModel(
            string previousPageTitle,
            DocumentCollector documentCollector,
            string title = "",
            string subtitle = "") : base(previousPageTitle)
        {
            PageTitle = "Dokumente";
            Title = title;
            Subtitle = subtitle;
            Dokumente = new ItemObservableCollection<DokumenteListe>();
            LabelDokumente = new DokumenteListe { Gruppenname = "Dokumente aus Solrira" };
            DocumentCollector = documentCollector;
            AddAllowed = LabelVersion.IsSolriraVersionRequirementFulfilled(5, 98, new DateTime(2022, 7, 7));
            if (AddAllowed)
            {
                LokaleDokumente = new DokumenteListe { Gruppenname = "Lokale Dokumente" };
                Dokumente.Add(LokaleDokumente);
            }
            if (DocumentCollector.IsSolriraGroupVisible)
            {
                Dokumente.Add(LabelDokumente);
                IsSolriraGroupVisible = true;
            }
        }

        /// <summary>
        /// Same as the server-only constructor, but with NurAuswaehlen set.
        /// </summary>
        public static DokumenteModel CreateDokumenteAuswahlModel(string previousPageTitle, string title = "", string subtitle = "")
        {
            return new DokumenteModel(previousPageTitle, title, subtitle) { NurAuswaehlen = true };
        }

        /// <summary>
        /// Returns the stored ids, with zero for any that were never set.
        /// </summary>
        public (int kdAuftragId, int projektId, int aufgabeId) GetKdProjektAufgabeId()
        {
            return (_AuftragLabelId, _ProjektLabelId, _AufgabeLabelId);
        }

        /// <summary>
        /// Raises DokumentGewaehlt with the chosen id; it does nothing when no handler is attached.
        /// </summary>
        public void SelectDocument(int documentId)
        {
            DokumentGewaehlt?.Invoke(this, new DokumentGewaehltEventArgs { DokId = documentId });
        }

        /// <summary>
        /// When an order id is stored, the KundendienstFeatures flags decide; otherwise the
        /// CustomFeatures flags do. Either flag, ShowFreigegebeneDokumente or ShowAlleDokumente, is
        /// enough.
        /// </summary>
        private bool IsRequestAllowed()
        {
            if (_AuftragLabelId > 0)
            {
                return KundendienstFeatures.ShowFreigegebeneDokumente.IsSet() || KundendienstFeatures.ShowAlleDokumente.IsSet();
            }
            return CustomFeatures.ShowFreigegebeneDokumente.IsSet() || CustomFeatures.ShowAlleDokumente.IsSet();
        }

        public override async Task<string> Update(BaseModel.UpdateParameters updateParameters)
        {
            // The argument must be a DokumenteParameters, or this cast throws.
            var dokumenteParameters = (DokumenteParameters)updateParameters;

            // Wenn die Dokumente für projektlfdnr oder adrrg/adrobj geladen werden sollen, speichern wir die übergebene LabelId in der jeweiligen variable
            if (dokumenteParameters.ProjektLabelId > 0)
            {
                this._ProjektLabelId = dokumenteParameters.ProjektLabelId;
            }
            else if (dokumenteParameters.AnschreibeAdresseLabelId > 0)
            {
                this.AdresseLabelId = dokumenteParameters.AnschreibeAdresseLabelId;
                this.IsAnschreibeAdresseLabelId = true;
                this.IsObjektAdresseLabelId = false;
            }
            else if (dokumenteParameters.ObjektAdresseLabelId > 0)
            {
                AdresseLabelId = dokumenteParameters.ObjektAdresseLabelId;
                this.IsObjektAdresseLabelId = true;
                this.IsAnschreibeAdresseLabelId = false;
            }
            else if (dokumenteParameters.AufgabeLabelId > 0)
            {
                _AufgabeLabelId = dokumenteParameters.AufgabeLabelId;
            }
            else if (dokumenteParameters.AuftragLabelId > 0)
            {
                _AuftragLabelId = dokumenteParameters.AuftragLabelId;
            }
            else if (dokumenteParameters.AnlageLabelId > 0)
            {
                _AnlageLabelId = dokumenteParameters.AnlageLabelId;
            }
            // Runs after the ids are stored because IsRequestAllowed reads _AuftragLabelId. A
            // refusal returns an empty string, so no error is reported and the lists are left as
            // they were.
            if (!IsRequestAllowed())
                return "";

            // A null search word keeps the previous filter, so paging calls reuse it. An empty
            // string is not null and replaces the stored filter.
            if (dokumenteParameters.Suchwort != null)
            {
                this._Suchwort = dokumenteParameters.Suchwort;
            }

            // projektlfdnr hat absoluten vorrang. es kann keinen vorrang vom adrrg/adrobj geben, da wir sowieso im bezug zu einem projekt auf die doks zugreifen. deswegen setzen wir
            // die LabelVariablen auch in diese Reihenfolge
            if (this._ProjektLabelId > 0)
            {
                IdKey = "projektlfdnr";
                IdValue = _ProjektLabelId.ToString();
                // IsProjektLabelId and IsAufgabeLabelId are only ever set to true here, never back
                // to false.
                this.IsProjektLabelId = true;
            }
            else if (this.AdresseLabelId > 0 && this.IsAnschreibeAdresseLabelId)
            {
                IdKey = "adrrg";
                IdValue = AdresseLabelId.ToString();
            }
            else if (this.AdresseLabelId > 0 && this.IsObjektAdresseLabelId)
            {
                IdKey = "adrobj";
                IdValue = AdresseLabelId.ToString();
            }
            else if (_AufgabeLabelId > 0)
            {
                IdKey = "aufgabeid";
                IdValue = _AufgabeLabelId.ToString();
                this.IsAufgabeLabelId = true;
            }
            else if (_AuftragLabelId > 0)
            {
                IdKey = "kdlfdnr";
                IdValue = _AuftragLabelId.ToString();
            }
            else if (_AnlageLabelId >0)
            {
                IdKey = "anlagelfdnr";
                IdValue = _AnlageLabelId.ToString();
            }
            else
            {
                // Reached when no reference id has been stored by this or any earlier call.
                return "Die Dokumente können ohne Solrira-Referenz nicht geladen werden.";
            }

            // filter stays null if no search word was ever given. Example: project id 42 with
            // NurArtikeldokumente false gives filter=null, projektlfdnr="42",
            // nurArtikeldokumente="0".
            IDictionary<string, string> eigenschaften = new Dictionary<string, string>
            {
                { "filter", this._Suchwort },
                { IdKey, IdValue },
                { "nurArtikeldokumente", dokumenteParameters.NurArtikeldokumente ? "1" : "0" }

            };

            if (dokumenteParameters.AbDokumentLabelId > 0)
            {
                eigenschaften.Add("abtextzaehler", dokumenteParameters.AbDokumentLabelId.ToString());
            }

            // Prepare, send and then read ResponseXml must run in this order, because all three
            // use the shared RequestHandler.Instance state.
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.Dokumente, eigenschaften);
            string fehler = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            // A non-empty string is the error text; it is returned before any list is changed.
            if (fehler != "")
            {
                return fehler;
            }

            XmlNode antwort = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/doks");

            if (dokumenteParameters.AbDokumentLabelId == 0)
            {
                // Only the first page clears the list; later pages append to what is already
                // loaded.
                MainThread.BeginInvokeOnMainThread(() => LabelDokumente.Clear());
            }

            // With no doks node, Gesamt becomes zero. On a later page, the items already loaded
            // stay in the list.
            if (antwort == null)
            {
                LabelDokumente.Gesamt = 0;
                LabelDokumente.NotifyPropertyChanged(nameof(DokumenteListe.Gesamt));
                return "";
            }

            if (dokumenteParameters.AbDokumentLabelId == 0)
            {
                // The count attribute gives the total across all pages. It is read only on the
                // first page and is also passed on to the collector when one exists.
                LabelDokumente.Gesamt = int.Parse(antwort.Attributes.GetNamedItem("count").InnerText);
                LabelDokumente.NotifyPropertyChanged(nameof(DokumenteListe.Gesamt));
                DocumentCollector?.UpdateNumberDocuments(LabelDokumente.Gesamt);
            }


            foreach (XmlNode xmlDok in antwort.SelectNodes("dok"))
            {
                // The adrobj and adrrg nodes and their id attributes are required, because
                // int.Parse runs on them directly. By contrast, art and aufglfdnr below are
                // optional and default to zero.
                Adresse objektAdresse = new Adresse { LabelId = int.Parse(xmlDok.SelectSingleNode("adrobj").Attributes.GetNamedItem("id").InnerText),
                                                      Suchwort = xmlDok.SelectSingleNode("adrobj").InnerText
                                               };
                Adresse rechnungsadresse = new Adresse { LabelId = int.Parse(xmlDok.SelectSingleNode("adrrg").Attributes.GetNamedItem("id").InnerText),
                                                         Suchwort = xmlDok.SelectSingleNode("adrrg").InnerText
                                                       };
                XmlNode xmlArt = xmlDok.SelectSingleNode("art");
                int Art = 0;
                if (xmlArt != null)
                {
                    Art = int.Parse(xmlArt.InnerText);
                }
                XmlNode xmlAufglfdnr = xmlDok.SelectSingleNode("aufglfdnr");
                int Aufglfdnr = 0;
                if (xmlAufglfdnr != null)
                {
                    Aufglfdnr = int.Parse(xmlAufglfdnr.InnerText);
                }

                var neuesDokument = new Dokument
                {
                    LabelId = int.Parse(xmlDok.Attributes.GetNamedItem("id").InnerText),
                    ArtText = xmlDok.SelectSingleNode("arttext").InnerText,
                    Bemerkung = xmlDok.SelectSingleNode("bemerkung").InnerText,
                    Rechnungsadresse = rechnungsadresse,
                    ObjektAdresse = objektAdresse,
                    Status = xmlDok.SelectSingleNode("status").InnerText,
                    ProjektNr = xmlDok.SelectSingleNode("projektnr").InnerText,
                    Anlagedatum = DateTime.Parse(xmlDok.SelectSingleNode("anlagedatum").InnerText, new CultureInfo("de-DE")),
                    GesamtNetto = xmlDok.SelectSingleNode("gesamtnettoeuro").InnerText,
                    Art = Art,
                    Aufglfdnr = Aufglfdnr,
                    Dateityp = xmlDok.SelectSingleNode("dateityp").InnerText,
                };

                // Each add is marshalled to the main thread because the collection is bound to the
                // UI.
                Tools.RunOnMainThread(() => LabelDokumente.Add(neuesDokument));
            }

            // Needed because the collection's own Count changes do not reach bindings through the
            // hidden event. MoreItemsAvailable is refreshed as well, since it depends on Anzahl.
            Tools.RunOnMainThread(() => LabelDokumente.NotifyPropertyChanged(nameof(DokumenteListe.Anzahl)));
            NotifyPropertyChanged(nameof(MoreItemsAvailable));
            return "";
        }

        /// <summary>
        /// Replaces the local group with the documents read from the collector's database and
        /// counts the uploadable ones. It runs on the caller's thread and, unlike Update, does not
        /// dispatch to the main thread. It does nothing unless AddAllowed is true.
        /// </summary>
        public void LokaleDokumenteAktualisieren()
        {
            if (AddAllowed)
            {
                var localDocumentsList = DocumentCollector.GetLocalDocumentsFromDb();
                NumberUploadableObjects = localDocumentsList.Where(d => d.IsUploadable).Count();
                LokaleDokumente.Clear();
                localDocumentsList.ForEach(d => LokaleDokumente.Add(d));
                LokaleDokumente.NotifyPropertyChanged(nameof(DokumenteListe.Anzahl));
                NotifyPropertyChanged(nameof(NumberUploadableObjects));
            }
        }


    }
}
