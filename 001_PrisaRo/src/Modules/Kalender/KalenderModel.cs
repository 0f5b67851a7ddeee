/*
 * Loads one employee's appointments for one day from the server and turns them into a CalendarDay
 * layout for the calendar page. Update settles the date, makes sure an employee list and a
 * selected Personal exist through UpdatePersonalliste, then calls UpdateTermine. UpdateTermine
 * clears the view and sends the request. It drops the response if Datum or Personal changed while
 * it was awaited, parses each termin node into a Termin, and publishes the result through
 * CalendarDay and TermineUpdatedEvent. Errors come back as message strings, and an empty string
 * means success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Xamarin.Forms;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using System.Threading.Tasks;
using System.Collections;

namespace PrisaRo.Modules.Kalender
{
    public class KalenderModel : BaseModel
    {
        #region Properties
        public Personal Personal { get; set; }
        public DateTime Datum { get; set; }

        /// <summary>
        /// Height of one hour in the calendar grid. UpdateTermine multiplies start hours by it to
        /// get the scroll offset and hands it, together with RowOffset, to the CalendarDay layout.
        /// </summary>
        readonly public int RowHeight = 50;
        readonly public int RowOffset = 10;

        public event EventHandler<TermineEventArgs> TermineUpdatedEvent;
        public TermineEventArgs TermineEventArg { get; protected set; }

        public List<Personal> Personalliste { get; protected set; }
        public List<Termin> Appointments { get; protected set; }
        public CalendarDay CalendarDay { get; protected set; }
        #endregion

        public KalenderModel(string previousPageTitle) : base(previousPageTitle)
        {
            PageTitle = "Kalender";
        }

        /// <summary>
        /// UpdateDatum false keeps the current Datum, PersonalLabelId 0 falls back to the stored
        /// Identnr setting, and a null Personal keeps the current selection.
        /// </summary>
        public class KalenderUpdateParameters : UpdateParameters
        {
            public int PersonalLabelId { get; set; }
            public bool UpdateDatum { get; set; }
            public DateTime Datum { get; set; }
            public Personal Personal { get; set; }
        }
        public async override Task<string> Update(UpdateParameters updateParameters)
        {
            var parameters = (KalenderUpdateParameters)updateParameters;

            if (parameters.UpdateDatum)
                Datum = parameters.Datum;
            // A date in year 1, which covers an unset default DateTime, is replaced by today.
            if (Datum.Year == 1)
                Datum = DateTime.Today;

            // The employee list is loaded only on first use or after it came back empty; later
            // calls go straight to the appointment request.
            if (Personalliste == null || Personalliste.Count == 0 || Personal == null)
            {
                if (parameters.PersonalLabelId == 0)
                {
                    parameters.PersonalLabelId = int.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr));
                }
                string err;
                if ((err = await UpdatePersonalliste(parameters.PersonalLabelId)) != "")
                    return err;
            }

            return await UpdateTermine(parameters.Personal);


        }

        private async Task<string> UpdateTermine(Personal personal)
        {
            if (personal != null)
                Personal = personal;

            // Clears the grid first so the previous day is not shown while the request is pending.
            CalendarDay = CalendarDay.CreateEmptyCalendarDay();
            NotifyPropertyChanged("CalendarDay");

            // Snapshot of the requested date and employee, compared after the await to detect a
            // newer request started in the meantime.
            var dateBeforeRequest = Datum;
            var personalBeforeRequest = Personal;
            // Builds dd.MM.yyyy independent of the device culture: day 5 and month 3 give 05.03
            // followed by the year padded to four digits.
            string datumText = Datum.Day.ToString().PadLeft(2, '0')
                   + "." + Datum.Month.ToString().PadLeft(2, '0')
                   + "." + Datum.Year.ToString().PadLeft(4, '0');
            IDictionary<string, string> requestParameters = new Dictionary<string, string>
            {
                ["persnr"] = Personal.LabelId.ToString(),
                ["datum"] = datumText
            };
            XmlNodeList resp;
            using (var requestHandler = new HttpHandler())
            {
                requestHandler.PrepareRequestXml(HttpHandler.Request.Termine, requestParameters);
                string err;
                // A non-empty string is an error message and is passed up unchanged, leaving the
                // empty day set above on screen.
                if ((err = await requestHandler.SendRequestAndValidateResponse(true)) != "")
                    return err;

                if (dateBeforeRequest != Datum || personalBeforeRequest != Personal)
                {
                    return ""; // another date was requested while waiting for the response -> don't change anything.
                }

                resp = requestHandler.ResponseXml.SelectNodes("labelmobile/content/termine/termin");
            }

            TimeSpan? lowestStartTime = null;
            var appointments = new List<Termin>();
            foreach (XmlNode node in resp) // parse all Termine and add them to our list
            {
                Termin t = new Termin();

                t.LabelId = int.Parse(node.Attributes.GetNamedItem("id").InnerText);
                t.Datum = DateTime.Parse(node.SelectSingleNode("datum").InnerText, new CultureInfo("de-DE")); // Format: dd.MM.yyyy

                var vonS = node.SelectSingleNode("vonzeit").InnerText.Split(':');
                t.VonZeit = new TimeSpan(int.Parse(vonS[0]), int.Parse(vonS[1]), 0);
                if (lowestStartTime == null || t.VonZeit < lowestStartTime)
                    lowestStartTime = t.VonZeit;
                var bisS = node.SelectSingleNode("biszeit").InnerText.Split(':');
                // Example: 10:00 to 10:10 is 10 minutes, under 30, so BisZeit becomes 10:30. An
                // end of 00:00 becomes 24:00 instead.
                t.BisZeit = new TimeSpan(int.Parse(bisS[0]), int.Parse(bisS[1]), 0);
                // Termine ohne Uhrzeit werden vom Server mit Uhrzeit 00:00 zurückgegeben, was dann dazu führt,
                // dass sie nicht angezeigt werden, da die Länge (bis - von) 0 ist.
                // Deshalb t.BisZeit wird auf 24h gesetzt, wenn t.BisZeit = 00:00 ist
                if (t.BisZeit == TimeSpan.Zero)
                {
                    t.BisZeit = new TimeSpan(24, 0, 0);
                }
                else if ((t.BisZeit - t.VonZeit).TotalMinutes < 30)
                {
                    // minimum length of 30 minutes so appointment can always be displayed and clicked properly.
                    t.BisZeit = t.VonZeit.Add(new TimeSpan(0, 30, 0));
                }

                t.Text = node.SelectSingleNode("anzeigetext").InnerText;

                // belegart is optional. When it is missing or not an integer, BelegartLabelId
                // keeps its default and the server's text is kept.
                var belegartNode = node.SelectSingleNode("belegart");
                if (belegartNode != null && int.TryParse(belegartNode.InnerText, out int belegartLabelId))
                {
                    t.BelegartLabelId = belegartLabelId;
                    // For appointments not enabled in the calendar the server text is replaced.
                    // Kundendienst appointments get a generated text with start and end time, and
                    // all others get an empty text.
                    if (!t.IsEnabledInCalendar)
                    {
                        if (t.IsKdTermin)
                        {
                            t.Text = $"Kundendienst-Termin von {t.VonZeit:hh\\:mm} bis {t.BisZeit:hh\\:mm} Uhr";  
                        }
                        else
                        {
                            t.Text = "";
                        }
                    }
                }

                t.BackColor = Color.FromHex(node.SelectSingleNode("backcolor").InnerText);
                t.ForeColor = Color.FromHex(node.SelectSingleNode("forecolor").InnerText);

                appointments.Add(t);
            }

            // The finished layout is assigned only after a second check that the date and employee
            // are still the ones requested.
            var calendarDay = CalendarDay.CreateCalendarDayFromAppointments(appointments, RowHeight, RowOffset);

            if (dateBeforeRequest != Datum || personalBeforeRequest != Personal)
            {
                return ""; // another date was requested while waiting for the response -> don't change anything.
            }

            CalendarDay = calendarDay;
            NotifyPropertyChanged("CalendarDay");

            if (lowestStartTime == null)
            {
                // wenn es gar keine Termine gibt, scrollen wir zu 7:00 Uhr, als default scroll position.
                lowestStartTime = new TimeSpan(7, 0, 0);
            }
            // Example: an earliest start of 08:30 gives 8.5 * 50 = 425. With no appointments, the
            // 07:00 default gives 7 * 50 = 350.
            if (lowestStartTime is TimeSpan lowestStartTimeT)
            {
                TermineEventArg = new TermineEventArgs()
                {
                    ScrollHeight = (lowestStartTimeT.TotalHours * RowHeight)
                };
                TermineUpdatedEvent?.Invoke(this, TermineEventArg);
            }

            return "";
        }

        /// <summary>
        /// Takes the list from Personal.KalenderPersonal and selects the entry with the given id.
        /// If none matches, an entry built from the stored Identnr and Persname settings is
        /// appended to that same list object and selected.
        /// </summary>
        private void FillPersonallisteAndPersonalFromDb(int personalLabelId)
        {
            Personalliste = Personal.KalenderPersonal;

            var p = Personalliste.FirstOrDefault(pers => pers.LabelId == personalLabelId);
            if (p == null)
            {
                p = new Personal()
                {
                    LabelId = int.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr)),
                    Name = Einstellung.Lesen(Einstellung.Keys.Persname),
                };
                Personalliste.Add(p);
            }
            Personal = p;
        }

        /// <summary>
        /// Fills Personalliste and Personal from the local source first. It asks the server,
        /// through the shared RequestHandler.Instance, only when that leaves the list empty or
        /// nothing selected.
        /// </summary>
        private async Task<string> UpdatePersonalliste(int personalLabelId)
        {
            FillPersonallisteAndPersonalFromDb(personalLabelId);
            if (Personalliste != null && Personalliste.Count > 0 && Personal != null)
                return "";  // we have already loaded a preferred personal from the DB and have its info.

            IDictionary<string, string> requestParameters = new Dictionary<string, string>
            {
                ["typ"] = "termine"
            };
            RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.Personalliste, requestParameters);
            string err;
            if ((err = await RequestHandler.Instance.SendRequestAndValidateResponse(true)) != "")
                return err;

            XmlNodeList resp = RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/personal/pers");
            List<Personal> pList = new List<Personal>();
            foreach (XmlNode node in resp)
            {
                var p = new Personal()
                {
                    LabelId = int.Parse(node.Attributes.GetNamedItem("id").InnerText),
                    Name = node.InnerText
                };
                if (p.LabelId == personalLabelId)
                {
                    Personal = p;
                }
                pList.Add(p);
            }

            if (Personal == null) // add ourselves to Personalliste if we're not in there yet
            {
                Personal = new Personal()
                {
                    LabelId = int.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr)),
                    Name = Einstellung.Lesen(Einstellung.Keys.Persname),
                };
                pList.Add(Personal);
            }

            // Sorted by Name for display; OrderBy keeps the server order among equal names.
            Personalliste = new List<Personal>(pList.OrderBy(p => p.Name));

            return "";
        }

        public class TermineEventArgs : EventArgs
        {
            public double ScrollHeight;
        }
    }
}
