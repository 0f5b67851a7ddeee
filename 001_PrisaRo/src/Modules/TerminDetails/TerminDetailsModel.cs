/*
 * Loads, edits, saves and deletes a single calendar appointment against the server through
 * RequestHandler, and works out which of its fields the user may change. A page gets a model from
 * one of the two factory methods. For an existing appointment, UpdateFromSolrira must then run to
 * fill the Termin from the response XML and to compute Rights from the server's rights string and
 * the calendar and customer-service features. Update is the single entry point for writes: it
 * routes to Speichern or Delete according to the flags of a TerminDetailsUpdateParameters. Errors
 * come back as message strings, and an empty string means success.
 */
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace PrisaRo.Modules.TerminDetails
{
    public class TerminDetailsModel : BaseModel
    {
        /// <summary>
        /// Backing field for EditMode; set it only through the property so that bindings get the
        /// change notification.
        /// </summary>
        private bool _EditMode;
        public Termin Termin { get; set; }
        public Rechte Rights { get; set; }
        /// <summary>
        /// Set by CreateForExistingAppointment; when false, UpdateFromSolrira builds Rights with
        /// every field locked, whatever the server's rights say.
        /// </summary>
        public bool AreEditingAndShortcutsEnabled { get; private set; }
        public int KdLabelId { get; set; }
        public string Auftragsnummer { get; set; }
        public int AufgabeLabelId { get; set; }
        public int ProjektId { get; set; }


        public bool EditMode
        {
            get { return this._EditMode; }
            set
            {
                this._EditMode = value;
                this.NotifyPropertyChanged("EditMode");
            }
        }

        public List<Personal> Personalliste { get; protected set; }


        /// <summary>
        /// Private so that instances come only from CreateForNewAppointment or
        /// CreateForExistingAppointment, which also fill Termin and Rights.
        /// </summary>
        private TerminDetailsModel(string previousPageTitle, List<Personal> personalliste) : base(previousPageTitle)
        {
            this.PageTitle = "Termin";
            this.Personalliste = personalliste;
            this.AreEditingAndShortcutsEnabled = true;
        }


        /// <summary>
        /// Validates the time span, sends the appointment to the server and returns the server's
        /// validation message, or an empty string on success.
        /// </summary>
        public async Task<string> Speichern()
        {
            string datum;
            // Year 1 is the DateTime default, so an unset date is sent as an empty string instead
            // of a formatted one.
            if (this.Termin.Datum.Year == 0001)
            {
                datum = "";
            }
            else {
                // Builds dd.MM.yyyy with zero padding by hand, so the result does not depend on
                // the current culture.
                datum = this.Termin.Datum.Day.ToString().PadLeft(2, '0') + "." + this.Termin.Datum.Month.ToString().PadLeft(2, '0') + "." + this.Termin.Datum.Year.ToString().PadLeft(4, '0');
            }

            // A start or end of exactly 00:00 counts as missing, and an end before the start is
            // rejected; an equal start and end pass.
            if (this.Termin.BisZeit.TotalMinutes == 0 || this.Termin.VonZeit.TotalMinutes == 0 || this.Termin.BisZeit < this.Termin.VonZeit)
            {
                return "Bitte geben Sie eine gültige Zeitspanne ein.";
            }

            IDictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "id", this.Termin.LabelId.ToString() },
                { "persnr", this.Termin.Personal.LabelId.ToString() },
                { "anzeigetext", this.Termin.Text },
                { "langtext", this.Termin.Bemerkung },
                { "datum", datum },
                { "von", this.Termin.VonZeit.ToString() },
                { "bis", this.Termin.BisZeit.ToString() }
            };


            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.TerminSpeichern, parameters);
            string validation = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            if (validation != "")
            {
                return validation;
            }

            return "";
        }

        /// <summary>
        /// Builds a model for a new free appointment on the given date, already in edit mode and
        /// with every field editable.
        /// </summary>
        public static TerminDetailsModel CreateForNewAppointment(string previousPageTitle, List<Personal> personalliste, DateTime date, int personalLabelId)
        {
            Termin termin = new Termin
            {
                Personal = new Personal(),
                BelegartLabelId = (int)Models.Termin.BelegartLabelIds.Frei,
                Datum = date,
            };

            TerminDetailsModel model = new TerminDetailsModel(previousPageTitle, personalliste)
            {
                Termin = termin,
                EditMode = true,
                Rights = new Rechte(Rechte.AllRightsAllowed)
            };


            // Without the feature to add appointments for others, the caller's choice is replaced
            // by the user's own number from the settings; int.Parse throws if that setting is not
            // numeric.
            if (!Feature.KalenderFeatures.AddTermineForOthers.IsSet())
            {
                personalLabelId = int.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr));
            }

            // Zero or a negative number leaves Termin.Personal as the empty Personal created
            // above.
            if (personalLabelId > 0)
            {   
                model.SelectPersonal(personalLabelId);
            }

            return model;
        }

        /// <summary>
        /// Only the id is known here; the rest of the Termin and the real Rights are filled in by a
        /// later UpdateFromSolrira call.
        /// </summary>
        public static TerminDetailsModel CreateForExistingAppointment(string previousPageTitle, List<Personal> personalliste, int appointmentLabelId, bool areEditingAndShortcutsEnabled)
        {
            Termin termin = new Termin
            {
                LabelId = appointmentLabelId,
                Personal = new Personal()
            };

            TerminDetailsModel model = new TerminDetailsModel(previousPageTitle, personalliste)
            {
                Rights = new Rechte(Rechte.AllRightsAllowed),
                Termin = termin,
                AreEditingAndShortcutsEnabled = areEditingAndShortcutsEnabled
            };

            return model;
        }

        /// <summary>
        /// Requests the appointment by Termin.LabelId and copies the response into Termin and this
        /// model. On failure it returns the error text and the server's labelmobile/header/error
        /// text; on success it returns an empty text and "0".
        /// </summary>
        public async Task<(String, String)> UpdateFromSolrira()
        {
            IDictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "id", this.Termin.LabelId.ToString() },
            };


            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.TerminDetails, parameters);
            var fehler = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            // Read before the error check so that the server's own error text can go back together
            // with the validation message.
            var labelmobileserror = RequestHandler.Instance.ResponseXml?.SelectSingleNode("labelmobile/header/error")?.InnerText;

            if (fehler != "")
            {
                return (fehler, labelmobileserror);
            }


            // Rights start locked and are only opened when a termin node is present, so a response
            // without one leaves every field read-only.
            int personalLabelId = 0;
            string tempRights = Rechte.NoRightsAllowed;
            string projektLabelStr;
            int projektLabelId = 0;
            var terminNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/termin");
            if (terminNode != null)
            {
                var persnrNode = terminNode.SelectSingleNode("persnr");
                if (persnrNode != null)
                {
                    personalLabelId = Int32.Parse(persnrNode.Attributes.GetNamedItem("id").InnerText);
                }

                // The id, anzeigetext and langtext nodes are taken as present here; each optional
                // node below is checked for presence first.
                this.Termin.LabelId = Int32.Parse(terminNode.Attributes.GetNamedItem("id").InnerText);
                this.Termin.Text = terminNode.SelectSingleNode("anzeigetext").InnerText;
                this.Termin.Bemerkung = terminNode.SelectSingleNode("langtext").InnerText;
                if (terminNode.SelectSingleNode("rechtetext") != null)
                {
                    this.Termin.RechteText = terminNode.SelectSingleNode("rechtetext").InnerText;
                }
                var vonzeitNode = terminNode.SelectSingleNode("vonzeit");
                if (vonzeitNode != null && vonzeitNode.InnerText != "")
                {
                    // Times arrive as hours and minutes separated by a colon; only the first two
                    // parts are used and seconds are set to zero, so "08:30" becomes 8 h 30 min.
                    var times = vonzeitNode.InnerText.Split(':');
                    this.Termin.VonZeit = new TimeSpan(Int32.Parse(times[0]), Int32.Parse(times[1]), 0);
                }
                var biszeitNode = terminNode.SelectSingleNode("biszeit");
                if (biszeitNode != null && biszeitNode.InnerText != "")
                {
                    var times = biszeitNode.InnerText.Split(':');
                    this.Termin.BisZeit = new TimeSpan(Int32.Parse(times[0]), Int32.Parse(times[1]), 0);
                }
                var datumNode = terminNode.SelectSingleNode("datum");
                if (datumNode != null && datumNode.InnerText != "")
                {
                    // Parsed with German culture, so the day.month.year order matches what
                    // Speichern sends.
                    this.Termin.Datum = DateTime.Parse(datumNode.InnerText, new CultureInfo("de-DE"));
                }

                var belegartNode = terminNode.SelectSingleNode("belegart");
                if (belegartNode != null)
                {
                    this.Termin.BelegartLabelId = Int32.Parse(belegartNode.Attributes.GetNamedItem("id").Value);
                    this.Termin.Belegart = belegartNode.InnerText;
                }

                var auftragsnummerNode = terminNode.SelectSingleNode("kda");
                if (auftragsnummerNode != null)
                {
                    this.KdLabelId = Int32.Parse(auftragsnummerNode.Attributes.GetNamedItem("id").Value);
                    this.Auftragsnummer = auftragsnummerNode.InnerText;
                }


                var beteiligteNode = terminNode.SelectSingleNode("beteiligte");
                if (beteiligteNode != null)
                {
                    this.Termin.BeteiligteMitarbeiterString = beteiligteNode.InnerText;
                }

                var aufgabeNode = terminNode.SelectSingleNode("aufgabe");
                if (aufgabeNode != null)
                {
                    this.AufgabeLabelId = Int32.Parse(aufgabeNode.InnerText);
                }

                // The project is looked up locally by its id attribute when that is present,
                // otherwise by the node text. Only when that fails and an id above zero is known
                // is it fetched from the server, and it is stored locally and used only if it came
                // back with a Projektnr.
                var projektNode = terminNode.SelectSingleNode("projekt");
                if (projektNode != null)
                {
                    projektLabelStr = projektNode.InnerText;
                    if (!string.IsNullOrWhiteSpace(projektLabelStr))
                    {
                        Projekt projekt;
                        if (projektNode.Attributes.GetNamedItem("id") != null)
                        {
                            projektLabelId = Tools.Obj2Int(projektNode.Attributes.GetNamedItem("id").InnerText);
                            projekt = Projekt.GetFromDb(projektLabelId);
                        }
                        else
                        {
                            projekt = Projekt.GetFromDb(projektLabelStr);
                        }

                        if (projekt != null)
                        {
                            this.ProjektId = projekt.LabelId;
                        }
                        else
                        {
                            if (projektLabelId > 0)
                            {
                                projekt = new Projekt { LabelId = projektLabelId };
                                await projekt.UpdateFromSolrira();
                                if (!String.IsNullOrEmpty(projekt.Projektnr))
                                {
                                    projekt.SaveToDb();
                                    this.ProjektId = projekt.LabelId;
                                }
                            }
                        }
                    }
                }

                // A missing or empty rights node means full rights; otherwise the server's string
                // is passed to Rechte as sent.
                var terminrechteNode = terminNode.SelectSingleNode("terminrechte");
                if (terminrechteNode == null || terminrechteNode.InnerText == "")
                {
                    tempRights = Rechte.AllRightsAllowed;
                }
                else
                {
                    tempRights = terminrechteNode.InnerText;
                }
            }

            // Without the feature to change others' appointments, any appointment whose owner
            // differs from the user's own number is locked, whatever the server sent.
            if (!Feature.KalenderFeatures.ChangeTermineOfOthers.IsSet() && Int32.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr)) != personalLabelId)
            {
                tempRights = Rechte.NoRightsAllowed;
            }

            // Customer-service appointments are further limited by separate features for the
            // user's own and for others' appointments; the check is skipped when editing is
            // disabled, since Rights then locks everything anyway.
            if (this.AreEditingAndShortcutsEnabled && this.Termin.IsKdTermin)
            {
                if (Int32.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr)) == personalLabelId)
                {
                    if (!Feature.KundendienstFeatures.EditEigeneTermine.IsSet())
                    {
                        tempRights = Rechte.NoRightsAllowed;
                    }
                }
                else
                {
                    if (!Feature.KundendienstFeatures.EditFremdeTermine.IsSet())
                    {
                        tempRights = Rechte.NoRightsAllowed;
                    }
                }
            }

            this.Rights = new Rechte(tempRights, this.AreEditingAndShortcutsEnabled);


            // Runs after the rights are set; if no person in Personalliste has this number,
            // Termin.Personal keeps the empty Personal from creation.
            if (personalLabelId > 0)
            {
                this.SelectPersonal(personalLabelId);
            }
            return ("", "0");
        }

        /// <summary>
        /// Deletes the appointment on the server by its id and returns the validation message,
        /// empty on success; reached through Update.
        /// </summary>
        async Task<string> Delete()
        {
            IDictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "id", this.Termin.LabelId.ToString() },
            };


            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.TerminLoeschen, parameters);
            var fehler = await RequestHandler.Instance.SendRequestAndValidateResponse(true);

            return fehler;
        }

        /// <summary>
        /// Assigns the first list entry with a matching LabelId to Termin.Personal; with no match
        /// nothing changes.
        /// </summary>
        private void SelectPersonal(int personalLabelId)
        {
            foreach (var p in Personalliste)
            {
                if (p.LabelId == personalLabelId)
                {
                    this.Termin.Personal = p;
                    break;
                }
            }
        }

        /// <summary>
        /// Routes a write to Speichern or Delete. If both flags are set, only Speichern runs; with
        /// neither set, nothing is sent and an empty string is returned. The parameters must be a
        /// TerminDetailsUpdateParameters, or the cast throws.
        /// </summary>
        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            TerminDetailsUpdateParameters tdUpdateParameters = (TerminDetailsUpdateParameters)updateParameters;
            if (tdUpdateParameters.Speichern)
            {
                return await Speichern();
            }
            else if (tdUpdateParameters.Delete)
            {
                return await Delete();
            }

            return "";
        }



        public class TerminDetailsUpdateParameters : UpdateParameters
        {
            public bool Speichern { get; set; }
            public bool Delete { get; set; }
        }



        /// <summary>
        /// Per-field edit permissions decoded from a string of '0' and '1' characters: position 0
        /// is date and time, 1 personnel, 2 text and 3 remark, where '2' also means not editable.
        /// Missing positions and any other character leave the field false, so "1010" allows only
        /// date/time and text.
        /// </summary>
        public class Rechte
        {
            public const string AllRightsAllowed = "1111";
            public const string NoRightsAllowed = "0000";

            public bool DatumZeitEditable { get; set; }
            public bool PersonalEditable { get; set; }
            public bool TextEditable { get; set; }
            public bool BemerkungEditable { get; set; }

            public Rechte(string rights, bool areEditingAndShortcutsEnabled = true)
            {
                // With editing disabled, every field is locked and the rights string is not read.
                if (!areEditingAndShortcutsEnabled)
                {
                    this.TextEditable = false;
                    this.PersonalEditable = false;
                    this.DatumZeitEditable = false;
                    this.BemerkungEditable = false;
                    return;
                }
                if (rights.Length > 0)
                {
                    if (rights[0] == '1')
                        this.DatumZeitEditable = true;
                }

                if (rights.Length > 1)
                {
                    if (rights[1] == '1')
                        this.PersonalEditable = true;
                }

                if (rights.Length > 2)
                {
                    if (rights[2] == '1')
                        this.TextEditable = true;
                }

                if (rights.Length > 3)
                {
                    if (rights[3] == '0')
                        this.BemerkungEditable = false;
                    else if (rights[3] == '1')
                        this.BemerkungEditable = true;
                    else if (rights[3] == '2')
                        this.BemerkungEditable = false;
                }
            }
        }
    }
}
