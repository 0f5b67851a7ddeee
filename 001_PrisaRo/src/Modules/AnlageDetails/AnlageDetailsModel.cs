/*
 * Loads one installation ("Anlage") for a detail page and lets its editable fields be saved and
 * uploaded again. Update is the entry point: a DeviceId or positive LabelId leads to
 * GetAnlageDetails, which reads the local database copy and then, when connected, replaces the
 * record with one parsed from the server's XML response in GetAnlageDetailsFromSolrira. The loaded
 * record is then copied into the notifying properties, stored locally and checked for a checklist.
 * Anlage holds the loaded record and AnlageDb the stored one; after a load both refer to the same
 * object. A SaveAndUpload call writes the edited properties back into AnlageDb, saves them and
 * uploads them.
 */
using PrisaRo.Data;
using static PrisaRo.Data.HttpHandler;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using Karteikarte = PrisaRo.Models.Karteikarte;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using PrisaRo.Data.RestClient;

namespace PrisaRo.Modules.AnlageDetails
{
    public class AnlageDetailsModel : BaseModel
    {
        /// <summary>
        /// Update looks at these in order: a non-empty DeviceId or positive LabelId means load, and
        /// only otherwise is SaveAndUpload checked; KdLabelId is kept only when it is positive.
        /// </summary>
        public class AnlageDetailsParameters : UpdateParameters
        {
            public int LabelId { get; set; }
            public string DeviceId { get; set; }
            public bool SaveAndUpload { get; set; }
            public int KdLabelId { get; set; }
        }

        /// <summary>
        /// The record from the latest load, either the local copy (offline) or the one built from
        /// the server response (online).
        /// </summary>
        public Anlage Anlage { get; set; }
        /// <summary>
        /// The locally stored record; after GetAnlageDetails it is the same instance as Anlage,
        /// carrying over the local primary key Id.
        /// </summary>
        public Anlage AnlageDb { get; set; }
        public int KdLabelId { get; protected set; }

        /// <summary>
        /// Set true by every editable setter below and cleared only by ResetChangeables and
        /// SaveAndUploadAnlage.
        /// </summary>
        private bool _UnsavedChanges;
        public bool UnsavedChanges
        {
            get { return _UnsavedChanges; }
            set
            {
                _UnsavedChanges = value;
                NotifyPropertyChanged("UnsavedChanges");
            }
        }

        private string _Info;
        public string Info
        {
            get { return _Info; }
            set
            {
                _Info = value;
                // Any assignment marks the page as changed, even one with an unchanged value;
                // Standort, DeviceId and Zusatz1 to Zusatz3 behave the same way.
                UnsavedChanges = true;
                NotifyPropertyChanged("Info");
            }
        }

        private string _Standort;
        public string Standort
        {
            get { return _Standort; }
            set
            {
                _Standort = value;
                UnsavedChanges = true;
                NotifyPropertyChanged("Standort");
            }
        }

        private string _DeviceId;
        public string DeviceId
        {
            get { return _DeviceId; }
            set
            {
                _DeviceId = value;
                UnsavedChanges = true;
                NotifyPropertyChanged("DeviceId");
            }
        }

        private string _Zusatz1;
        public string Zusatz1
        {
            get { return _Zusatz1; }
            set
            {
                _Zusatz1 = value;
                UnsavedChanges = true;
                NotifyPropertyChanged("Zusatz1");
            }
        }


        private string _Zusatz2;
        public string Zusatz2
        {
            get { return _Zusatz2; }
            set
            {
                _Zusatz2 = value;
                UnsavedChanges = true;
                NotifyPropertyChanged("Zusatz2");
            }
        }


        private string _Zusatz3;
        public string Zusatz3
        {
            get { return _Zusatz3; }
            set
            {
                _Zusatz3 = value;
                UnsavedChanges = true;
                NotifyPropertyChanged("Zusatz3");
            }
        }

        /// <summary>
        /// Taken from the request parameters when a server fetch starts, even when the record is
        /// looked up by DeviceId; the record's own id is Anlage.LabelId.
        /// </summary>
        public int LabelId { get; set; }




        /// <summary>
        /// The title starts as "Anlage"; GetAnlageDetailsFromSolrira switches it to "Gerät" when
        /// the response has a hauptnummer node.
        /// </summary>
        public AnlageDetailsModel(string previousPageTitle) : base(previousPageTitle)
        {
            PageTitle = "Anlage";
        }

        /// <summary>
        /// Returns the error text from request validation, or "" on success; if the response has no
        /// labelmobile/anlage node it also returns "" and leaves Anlage unchanged.
        /// </summary>
        private async Task<string> GetAnlageDetailsFromSolrira(AnlageDetailsParameters anlageDetailsParameters)
        {
            IDictionary<string, string> keyValuePairs = new Dictionary<string, string>();
            LabelId = anlageDetailsParameters.LabelId;
            // A non-empty DeviceId takes precedence, so the request is keyed either by "deviceid"
            // or by "id", never both.
            if (!string.IsNullOrEmpty(anlageDetailsParameters.DeviceId))
            {
                keyValuePairs.Add("deviceid", anlageDetailsParameters.DeviceId.ToString());
            }
            else
            {
                keyValuePairs.Add("id", anlageDetailsParameters.LabelId.ToString());
            }

            // RequestHandler.Instance is shared, so the request has to be prepared, then sent, and
            // only then can ResponseXml be read.
            RequestHandler.Instance.PrepareRequestXml(Request.AnlageDetails, keyValuePairs);
            string error = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            if (error != "")
            {
                return error;
            }

            XmlNode responseNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/anlage");
            if (responseNode != null)
            {
                // Each address starts empty and stays empty when its node is missing; LabelId is
                // set only when the node's id attribute parses as an integer, e.g. <adr_standort
                // id="12">Foo</adr_standort> gives LabelId 12 and Suchwort "Foo".
                Adresse adresseStandort = new Adresse();
                if (responseNode.SelectSingleNode("adr_standort") != null)
                {
                    if (int.TryParse(responseNode.SelectSingleNode("adr_standort").Attributes.GetNamedItem("id").InnerText, out int standortLabelId))
                    {
                        adresseStandort.LabelId = standortLabelId;
                    }
                    adresseStandort.Suchwort = responseNode.SelectSingleNode("adr_standort").InnerText;
                }

                Adresse adresseEigentuemer = new Adresse();
                if (responseNode.SelectSingleNode("adr_eigentuemer") != null)
                {
                    if (int.TryParse(responseNode.SelectSingleNode("adr_eigentuemer").Attributes.GetNamedItem("id").InnerText, out int eigentuemerLabelId))
                    {
                        adresseEigentuemer.LabelId = eigentuemerLabelId;
                    }
                    adresseEigentuemer.Suchwort = responseNode.SelectSingleNode("adr_eigentuemer").InnerText;
                }

                Adresse adresseRechnung = new Adresse();
                if (responseNode.SelectSingleNode("adr_rechnung") != null)
                {
                    if (int.TryParse(responseNode.SelectSingleNode("adr_rechnung").Attributes.GetNamedItem("id").InnerText, out int rechnungLabelId))
                    {
                        adresseRechnung.LabelId = rechnungLabelId;
                    }
                    adresseRechnung.Suchwort = responseNode.SelectSingleNode("adr_rechnung").InnerText;
                }

                Adresse adresseHausmeister = new Adresse();
                if (responseNode.SelectSingleNode("adr_hausmeister") != null)
                {
                    if (int.TryParse(responseNode.SelectSingleNode("adr_hausmeister").Attributes.GetNamedItem("id").InnerText, out int hausmeisterLabelId))
                    {
                        adresseHausmeister.LabelId = hausmeisterLabelId;
                    }
                    adresseHausmeister.Suchwort = responseNode.SelectSingleNode("adr_hausmeister").InnerText;
                }


                // The counts default to 0 when the node is missing, and int.TryParse also leaves 0
                // when the text is not an integer.
                XmlNode anzKdLogNode = responseNode.SelectSingleNode("anzkdloggesamt");
                int anzKdLog = 0;
                if (anzKdLogNode != null)
                {
                    int.TryParse(anzKdLogNode.InnerText, out anzKdLog);
                }

                XmlNode anzFotosNode = responseNode.SelectSingleNode("anzfotos");
                int anzFotos = 0;
                if (anzFotosNode != null)
                {
                    int.TryParse(anzFotosNode.InnerText, out anzFotos);
                }

                XmlNode anzDokumenteNode = responseNode.SelectSingleNode("anzdokumente");
                int anzDokumente = 0;
                if (anzDokumenteNode != null)
                {
                    int.TryParse(anzDokumenteNode.InnerText, out anzDokumente);
                }

                XmlNode anzAnlagenNode = responseNode.SelectSingleNode("anzanlagen");
                int anzAnlagen = 0;
                if (anzAnlagenNode != null)
                {
                    int.TryParse(responseNode.SelectSingleNode("anzanlagen").InnerText, out anzAnlagen);
                }


                // The contract is built the same way as the addresses: its label id comes from the
                // id attribute, its number from the node text and its Art from the separate
                // vertragsart node.
                XmlNode vertragsnummerNode = responseNode.SelectSingleNode("vertragsnummer");
                Vertrag vertrag = new Vertrag();
                if (vertragsnummerNode != null)
                {
                    if (int.TryParse(vertragsnummerNode.Attributes.GetNamedItem("id").InnerText, out int vertragsLabelId))
                    {
                        vertrag.LabelId = vertragsLabelId;
                    }
                    vertrag.Nummer = vertragsnummerNode.InnerText;
                }

                XmlNode vertragsartNode = responseNode.SelectSingleNode("vertragsart");
                if (vertragsartNode != null)
                {
                    vertrag.Art = vertragsartNode.InnerText;
                }
                // By default Anlagename is empty and Hauptnummer holds the name text; with
                // hauptnummer id="5" text "A-100" and name "Pumpe", Anlagename becomes "Pumpe" and
                // Hauptnummer "A-100", but with id 0 they stay "" and "Pumpe".
                string anlagename = "";
                string anlagebeschreibung = responseNode.SelectSingleNode("name").InnerText;
                int hauptnummerLabelId = 0;

                XmlNode isGeraetNode = responseNode.SelectSingleNode("hauptnummer");
                if (isGeraetNode != null)
                {
                    // hauptnummer vorhanden -> ist ein gerät
                    PageTitle = "Gerät";
                    int.TryParse(isGeraetNode.Attributes.GetNamedItem("id").InnerText, out hauptnummerLabelId);
                    if (hauptnummerLabelId > 0)
                    {
                        anlagename = responseNode.SelectSingleNode("name").InnerText;
                        anlagebeschreibung = isGeraetNode.InnerText;
                    }
                }

                XmlNode folgeanlagenNode = responseNode.SelectSingleNode("folgeanlagen");
                int anzGeraete = 0;
                if (folgeanlagenNode != null)
                {
                    // This check runs after the hauptnummer check, so a response containing both
                    // nodes ends with the title "Anlage".
                    PageTitle = "Anlage";
                    XmlNodeList folgeanlagenNodeList = folgeanlagenNode.SelectNodes("folgeanlage");
                    // AnzGeraete is the number of folgeanlage children, e.g. three children give
                    // 3, and it stays 0 without the node.
                    anzGeraete = folgeanlagenNodeList.Count;
                }



                // XPath names are case-sensitive, so the element must be named exactly "Deviceid";
                // without it DeviceId is "".
                XmlNode deviceIDNode = responseNode.SelectSingleNode("Deviceid");
                string deviceId = "";
                if (deviceIDNode != null)
                {
                    deviceId = deviceIDNode.InnerText;
                }


                XmlNode schluesselnrNode = responseNode.SelectSingleNode("schluesselnr");
                string schluesselnr = "";
                if (schluesselnrNode != null)
                {
                    schluesselnr = schluesselnrNode.InnerText;
                }

                
                // An id that does not parse gives LabelId 0, which later skips the checklist
                // lookup in GetAnlageDetails.
                int.TryParse(responseNode.SelectSingleNode("id").InnerText, out int labelId);

                // The name, standorttext, info, anlagenart and zusatz1 to zusatz3 elements are
                // read without a null check, so they must be present in the response.
                Anlage = new Anlage()
                {
                    LabelId = labelId,
                    Anlagename = anlagename,
                    StandortAdr = adresseStandort,
                    EigentuemerAdr = adresseEigentuemer,
                    RechnungAdr = adresseRechnung,
                    HausmeisterAdr = adresseHausmeister,
                    Standorttext = responseNode.SelectSingleNode("standorttext").InnerText,
                    Info = responseNode.SelectSingleNode("info").InnerText,
                    Vertrag = vertrag,
                    Anlagenart = responseNode.SelectSingleNode("anlagenart").InnerText,
                    HauptnummerLabelId = hauptnummerLabelId,
                    Hauptnummer = anlagebeschreibung,
                    AnzLogEintraege = anzKdLog,
                    AnzFotos = anzFotos,
                    AnzDokumente = anzDokumente,
                    AnzAnlagen = anzAnlagen,
                    AnzGeraete = anzGeraete,
                    DeviceId = deviceId,
                    SchluesselNr = schluesselnr,
                    Zusatz1 = responseNode.SelectSingleNode("zusatz1").InnerText,
                    Zusatz2 = responseNode.SelectSingleNode("zusatz2").InnerText,
                    Zusatz3 = responseNode.SelectSingleNode("zusatz3").InnerText
                };
                // The card is first loaded from the local database by label id and then updated
                // from the response's karteikarte and messwerte nodes.
                Anlage.Karteikarte = Karteikarte.FromDb(Anlage.LabelId);
                Anlage.Karteikarte.UpdateFromSolriraResponse(responseNode.SelectSingleNode("karteikarte"), responseNode.SelectSingleNode("messwerte"));


                // ein warttermin in diesem XML:
                // <warttermin id='865635'><wartart>Stichprobe</wartart><termin>25.07.2018</termin>
                // <terminart>Durchführung</terminart><periode>60</periode><arbeit>Organisatorisch</arbeit>
                // <person><lastname>...</lastname><firstname>...</firstname><adresse>0815</adresse>
                // </person><firmaadr><adresse>0815</adresse></firmaadr></warttermin>

                XmlNodeList warttermineNodeList = responseNode.SelectNodes("warttermine/warttermin");
                // The list is rebuilt on every fetch; warttermin entries whose id attribute does
                // not parse are skipped.
                Anlage.WartungstermineList = new List<Wartungstermin>();
                foreach (XmlNode wartterminNode in warttermineNodeList)
                {
                    if (int.TryParse(wartterminNode.Attributes.GetNamedItem("id").InnerText, out int wartterminLabelId))
                    {
                        // periode falls back to 0 if unparseable; a missing zeit node is read as
                        // "0", and a parsed 1.5 hours becomes a TimeSpan of 1:30:00.
                        int.TryParse(wartterminNode.SelectSingleNode("periode").InnerText, out int periodeInMinuten);
                        double.TryParse(wartterminNode.SelectSingleNode("zeit")?.InnerText ?? "0", out double zeitInStunden);
                        TimeSpan zeitInTimespan = TimeSpan.FromHours(zeitInStunden);

                        Anlage.WartungstermineList.Add(
                            new Wartungstermin()
                            {
                                LabelId = wartterminLabelId,
                                Wartart = wartterminNode.SelectSingleNode("wartart").InnerText,
                                Termin = wartterminNode.SelectSingleNode("termin").InnerText,
                                Terminart = wartterminNode.SelectSingleNode("terminart").InnerText,
                                Periode = periodeInMinuten,
                                Arbeit = wartterminNode.SelectSingleNode("arbeit").InnerText,
                                Zeit = zeitInTimespan
                            });
                    }
                }
            }
            // Success is "" whether or not an anlage node was found.
            return "";
        }

        /// <summary>
        /// Looks up the local copy first (by DeviceId if given, else by LabelId), then either uses
        /// it offline or fetches from the server, and finally copies the fields into the
        /// properties, saves and checks the checklist; returns "" or an error text.
        /// </summary>
        private async Task<string> GetAnlageDetails(AnlageDetailsParameters anlageDetailsParameters)
        {
            // db abfrage
            if (!string.IsNullOrEmpty(anlageDetailsParameters.DeviceId))
            {
                AnlageDb = Anlage.GetFromDb(anlageDetailsParameters.DeviceId);
            }
            else
            {
                AnlageDb = Anlage.GetFromDb(anlageDetailsParameters.LabelId);
            }


            // The connection state is kept and used again below to decide whether a missing
            // checklist can be fetched.
            bool isConnected = DependencyService.Get<ConnectionStatus>().IsConnected();
            if (isConnected == false)
            {
                if(AnlageDb == null)
                {
                    return "Sie sind derzeit offline und die Anlage konnte nicht in der Datenbank gefunden werden!";
                }
                // Offline, the local object itself becomes Anlage, and its appointments, card and
                // device count are filled from the local database because they are not loaded with
                // it.
                Anlage = AnlageDb;

                // von der anlage auch die wartungstermine, wartungen und karteikarte laden
                Anlage.WartungstermineList = Wartungstermin.GetTermineFromDbByAnlageLabelId(Anlage.LabelId);
                Anlage.Karteikarte = Karteikarte.FromDb(Anlage.LabelId);
                Anlage.AnzGeraete = Anlage.GetDevicesSubDeviceCount(AnlageDb.LabelId); 
            }
            else
            {
                // solrira abfrage
                string solriraError = await GetAnlageDetailsFromSolrira(anlageDetailsParameters);
                // On a server error the method returns before any property is touched, so the
                // previous values stay shown.
                if (solriraError != "")
                {
                    return solriraError;
                }
            }


            // rendering informations
            if (Anlage != null)
            {
                // These assignments go through the setters, so UnsavedChanges is true after a
                // load.
                Info = Anlage.Info;
                Standort = Anlage.Standorttext;
                DeviceId = Anlage.DeviceId;
                Zusatz1 = Anlage.Zusatz1;
                Zusatz2 = Anlage.Zusatz2;
                Zusatz3 = Anlage.Zusatz3;

                // In both branches AnlageDb becomes the same object as Anlage.
                if (AnlageDb == null)
                {
                    // Anlage ist in keiner db. wir pressen sie dann aber trotzdem mal da rein, sonst gehen Dinge wie Barcode erfassen nicht
                    AnlageDb = Anlage;
                }
                else
                {
                    // The freshly loaded object has no local key, so the stored row's Id is copied
                    // onto it before saving.
                    int anlageDbId = AnlageDb.Id;
                    AnlageDb = Anlage;
                    AnlageDb.Id = anlageDbId;
                }

                AnlageDb.SaveToDb();

                // Checkliste zur Anlage heraussuchen. Wenn sie nicht vorhanden ist und wir eine Verbindung haben, holen wir sie uns
                if(Anlage.LabelId != 0)
                {
                    Models.Checkliste checkliste = Models.Checkliste.GetFromDbByAnlage(AnlageDb);
                    AnzahlCheckgruppen = checkliste.CheckItemGroups.Count;
                    // A checklist with no groups is fetched from the server only when connected;
                    // offline the count stays 0.
                    if(AnzahlCheckgruppen <= 0 && isConnected == true)
                    {
                        string error = await checkliste.UpdateFromSolrira();
                        if (error != "")
                        {
                            return "Fehler beim Abgleich der Anlagencheckliste: " + error;
                        }
                        AnzahlCheckgruppen = checkliste.CheckItemGroups.Count;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Number of check groups in the installation's checklist, set by GetAnlageDetails.
        /// </summary>
        public int AnzahlCheckgruppen { get; set; }

        /// <summary>
        /// Restores the editable properties from the stored record when there is one, otherwise
        /// from the loaded record.
        /// </summary>
        public void ResetChangeables()
        {
            if(AnlageDb == null)
            {
                Info = Anlage.Info;
                Standort = Anlage.Standorttext;
                DeviceId = Anlage.DeviceId;
                Zusatz1 = Anlage.Zusatz1;
                Zusatz2 = Anlage.Zusatz2;
                Zusatz3 = Anlage.Zusatz3;
            }
            else
            {
                Info = AnlageDb.Info;
                Standort = AnlageDb.Standorttext;
                DeviceId = AnlageDb.DeviceId;
                Zusatz1 = AnlageDb.Zusatz1;
                Zusatz2 = AnlageDb.Zusatz2;
                Zusatz3 = AnlageDb.Zusatz3;
            }
            // This has to come after the assignments, because each setter above sets
            // UnsavedChanges back to true.
            UnsavedChanges = false;
        }










        /// <summary>
        /// The parameters must be AnlageDetailsParameters, otherwise the cast throws
        /// InvalidCastException; loading takes precedence when SaveAndUpload is also set.
        /// </summary>
        public override async Task<string> Update(BaseModel.UpdateParameters updateParameters)
        {
            AnlageDetailsParameters anlageDetailsParameters = (AnlageDetailsParameters)updateParameters;
            if (anlageDetailsParameters.KdLabelId > 0)
            {
                // A zero or negative KdLabelId leaves the previous value in place, so later calls
                // without it keep it.
                KdLabelId = anlageDetailsParameters.KdLabelId;
            }

            if (!string.IsNullOrEmpty(anlageDetailsParameters.DeviceId) || anlageDetailsParameters.LabelId > 0)
            {
                return await GetAnlageDetails(anlageDetailsParameters);
            }
            else if (anlageDetailsParameters.SaveAndUpload == true)
            {
                return await SaveAndUploadAnlage();
            }

            // Neither a record key nor SaveAndUpload: nothing is done and no error is reported.
            return "";
        }


        /// <summary>
        /// Writes the edited properties into AnlageDb, saves it locally, then uploads it; returns
        /// "" after a successful upload or a message saying the record is only stored on the
        /// device.
        /// </summary>
        private async Task<string> SaveAndUploadAnlage()
        {
            bool anlageAlreadyExisted = true;
            // Without a stored record, the loaded one is saved instead, and it is flagged as new
            // so it can be removed again after a successful upload.
            if (AnlageDb == null)
            {
                anlageAlreadyExisted = false;
                AnlageDb = Anlage;
            }


            using (SqliteDB dbContext = new SqliteDB())
            {
                AnlageDb.Info = Info;
                AnlageDb.Standorttext = Standort;
                AnlageDb.DeviceId = DeviceId;
                AnlageDb.Zusatz1 = Zusatz1;
                AnlageDb.Zusatz2 = Zusatz2;
                AnlageDb.Zusatz3 = Zusatz3;
                // Marks the record as changed in the app before it is saved.
                AnlageDb.ModifiedInApp = 1;
                // Id 0 means the row was never stored, so it is inserted; any other Id updates the
                // existing row.
                if (AnlageDb.Id == 0)
                {
                    dbContext.Add(AnlageDb);
                }
                else
                {
                    dbContext.Update(AnlageDb);
                }
                dbContext.SaveChanges();

                // Cleared after the local save and before the upload, so a failed upload still
                // counts as saved.
                UnsavedChanges = false;

                // upload an die solrira
                string response;
                using (Uploader uploader = new Uploader(null))
                {
                    response = await uploader.UploadAnlage(AnlageDb);
                }

                // Any non-empty upload result counts as failure and is replaced by this fixed
                // message.
                if (response != "")
                {
                    return "Die Anlage wurde auf dem Gerät gespeichert." + Environment.NewLine + Environment.NewLine + "Übertragen Sie die Informationen bei bestehender Verbindung über das Icon „Hochladen“ auf dem Startbildschirm an Solrira.";
                }
                else
                {
                    if (!anlageAlreadyExisted)
                    {
                        // Anlage ist erst vor kurzem entstanden weil man keine Verbindung hatte
                        // sobald sie hochgeladen ist, kann sie hier wieder entsorgt werden.
                        dbContext.Remove(AnlageDb);
                        dbContext.SaveChanges();
                        // With AnlageDb null, ResetChangeables falls back to Anlage and the next
                        // save treats the record as new again.
                        AnlageDb = null;
                    }
                }

                return "";
            }
        }
    }
}
