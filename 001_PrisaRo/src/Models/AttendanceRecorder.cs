/*
 * Keeps the clock-in state of the current user, identified by Personal.AktuelleMonteurIdentNr, in
 * one static AttendanceRecorder built from that user's stored Zeitmeldung records. Stamp,
 * RemoveTimeReport and UploadTimeReports change the database first. They then call Update, which
 * reloads the derived lists and flags, raises PropertyChanged for each and refreshes
 * StampStatus.Current, and only after that is the registered IStempeluhrDelegate told. An upload
 * marks reports PartsUploaded before sending, then marks them Failed or Uploaded according to the
 * answer, and after success it prunes old uploaded records.
 */
using PrisaRo.Data.Database;
using PrisaRo.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Xamarin.Essentials;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PrisaRo.Models
{
    public class AttendanceRecorder : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by the whole app and replaced only by CreateOrUpdateCurrentUser.
        /// </summary>
        private static AttendanceRecorder _CurrentUser;

        /// <summary>
        /// Holds a single listener: RegisterDelegate replaces any earlier one, and every call on it
        /// is null-conditional, so having none is allowed.
        /// </summary>
        private IStempeluhrDelegate StempeluhrDelegate;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name, so UpdateStatus passes names explicitly
        /// because it raises events for properties other than itself.
        /// </summary>
        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public static AttendanceRecorder CurrentUser => _CurrentUser;

        /// <summary>
        /// An id of 0 clears the user. A changed id builds and loads a new instance. The same id
        /// keeps the existing instance and its delegate but does not reload it here. StampStatus is
        /// synchronised with the same id in every case, including 0.
        /// </summary>
        public static void CreateOrUpdateCurrentUser()
        {
            var userLabelId = Personal.AktuelleMonteurIdentNr;

            if (userLabelId == 0)
            {
                _CurrentUser = null;
            }
            else if (_CurrentUser == null || _CurrentUser.UserLabelId != userLabelId)
            {
                _CurrentUser = new AttendanceRecorder(userLabelId);
            }

            StampStatus.CreateOrUpdateCurrentUser(userLabelId);
        }

        public int UserLabelId { get; private set; }
        /// <summary>
        /// Holds every report of the user in the order GetTimeReportsByUserLabelId returns them;
        /// all the other lists and flags are derived from it in UpdateStatus and keep that order.
        /// </summary>
        public IReadOnlyList<Zeitmeldung> TimeReports { get; private set; }
        public IReadOnlyList<Zeitmeldung> TimeReportsNotHidden { get; private set; }
        public IReadOnlyList<Zeitmeldung> ActiveTimeReports { get; private set; }
        public Zeitmeldung LastActiveTimeReport { get; private set; }
        public bool IsClockedIn { get; private set; }
        public IReadOnlyList<Zeitmeldung> TimeReportsUntilStartOfWork { get; private set; }
        public Zeitmeldung LastStartOfWorkTimeReport { get; private set; }

        public AttendanceRecorder(int userLabelId)
        {
            UserLabelId = userLabelId;
            UpdateStatus();
        }

        public void RegisterDelegate(IStempeluhrDelegate stempeluhrDelegate)
        {
            StempeluhrDelegate = stempeluhrDelegate;
        }

        /// <summary>
        /// Public refresh: reloads this recorder and then StampStatus.Current, so both views of the
        /// stamp state stay in step.
        /// </summary>
        public void Update()
        {
            UpdateStatus();
            StampStatus.Current.UpdateStatus();
        }

        private void UpdateStatus()
        {
            TimeReports = Zeitmeldung.GetTimeReportsByUserLabelId(UserLabelId);
            // Reports with a nonzero StorniertVonLabelId are left out of every derived value
            // below.
            ActiveTimeReports = TimeReports.Where(report => report.StorniertVonLabelId == 0).ToList();
            TimeReportsNotHidden = TimeReports.Where(report => !report.IsHidden).ToList();

            // The head of the active list is treated as the latest report: any type other than
            // Arbeitsende means clocked in, and an empty list means clocked out.
            LastActiveTimeReport = ActiveTimeReports.FirstOrDefault();
            IsClockedIn = LastActiveTimeReport != null && LastActiveTimeReport.Meldungsart != StampType.Arbeitsende;

            // Must run after ActiveTimeReports is set, because GetTimeReportsUntilStartOfWork
            // reads it; LastOrDefault then takes the entry furthest from the list head.
            TimeReportsUntilStartOfWork = GetTimeReportsUntilStartOfWork();
            LastStartOfWorkTimeReport = TimeReportsUntilStartOfWork.LastOrDefault();

            // Raised only after all values are assigned, so every handler sees a fully updated
            // state.
            NotifyPropertyChanged(nameof(TimeReports));
            NotifyPropertyChanged(nameof(ActiveTimeReports));
            NotifyPropertyChanged(nameof(TimeReportsNotHidden));
            NotifyPropertyChanged(nameof(LastActiveTimeReport));
            NotifyPropertyChanged(nameof(IsClockedIn));
            NotifyPropertyChanged(nameof(TimeReportsUntilStartOfWork));
            NotifyPropertyChanged(nameof(LastStartOfWorkTimeReport));
        }

        /// <summary>
        /// Collects active reports from the list head up to, but not including, the first
        /// Arbeitsende; for example, A, B, Arbeitsende, C gives [A, B]. If the head is Arbeitsende
        /// the result is empty, so LastStartOfWorkTimeReport is null and the four customer-order
        /// and project queries return nothing.
        /// </summary>
        private IReadOnlyList<Zeitmeldung> GetTimeReportsUntilStartOfWork()
        {
            var timeReports = new List<Zeitmeldung>();

            foreach (var timeReport in ActiveTimeReports)
            {
                if (timeReport.Meldungsart == StampType.Arbeitsende)
                {
                    break;
                }

                timeReports.Add(timeReport);
            }

            return timeReports;
        }

        /// <summary>
        /// Saves first and reloads before notifying, so the delegate already sees the new lists.
        /// </summary>
        public void Stamp(Zeitmeldung timeReport)
        {
            timeReport.SaveToDb();
            Update();
            StempeluhrDelegate?.ZeitmeldungenCountChanged();
        }

        /// <summary>
        /// Follows the same order as Stamp: delete, reload, then notify.
        /// </summary>
        public void RemoveTimeReport(Zeitmeldung timeReport)
        {
            timeReport.DeleteFromDb();
            Update();
            StempeluhrDelegate?.ZeitmeldungenCountChanged();
        }

        /// <summary>
        /// Returns an empty string on success or when nothing is pending; otherwise it returns the
        /// non-empty answer from SendRequestAndValidateResponse.
        /// </summary>
        public async Task<string> UploadTimeReports(bool alsoIfRemovable = false)
        {
            var zeitmeldungenToUpload = new List<Zeitmeldung>();

            using (var dbContext = new SqliteDB())
            {
                // Everything not yet Uploaded qualifies, so Failed and PartsUploaded reports are
                // retried. By default, reports still marked UserRemovable are held back;
                // alsoIfRemovable sends them as well.
                if (alsoIfRemovable)
                {
                    zeitmeldungenToUpload = dbContext.Zeitmeldungen.Where(z => z.UploadStatus != UploadStatus.Uploaded).ToList();
                }
                else
                {
                    zeitmeldungenToUpload = dbContext.Zeitmeldungen.Where(z => z.UploadStatus != UploadStatus.Uploaded && !z.UserRemovable).ToList();
                }
            }

            // Returning here means no request is built or sent, and neither cleanup nor Update
            // runs.
            if (zeitmeldungenToUpload.Count == 0)
            {
                return "";
            }

            using (var handler = new HttpHandler())
            {
                handler.PrepareRequestXml(HttpHandler.Request.UploadZeitmeldung);
                var document = handler.RequestXml;
                var zeitmeldungenDataNode = document.SelectSingleNode("labelmobile/data");
                var zeitmeldungenNode = document.CreateElement("zeitmeldungen");

                // Each loaded report is attached to a fresh context, so the status changes made on
                // it are tracked and written by SaveChanges.
                using (var dbContext = new SqliteDB())
                {
                    foreach (var zeitmeldung in zeitmeldungenToUpload)
                    {
                        dbContext.Zeitmeldungen.Attach(zeitmeldung);
                        zeitmeldungenNode.AppendChild(GetZeitmeldungNode(zeitmeldung, document));
                        // Set before sending: from here on the user can no longer remove the
                        // report. If the send never completes, its PartsUploaded status still
                        // qualifies it for the next upload.
                        zeitmeldung.SetNotRemovableByUser();
                        zeitmeldung.UploadStatus = UploadStatus.PartsUploaded;
                    }

                    dbContext.SaveChanges();
                }

                zeitmeldungenDataNode.AppendChild(zeitmeldungenNode);

                var answer = await handler.SendRequestAndValidateResponse(true);

                // A non-empty answer marks the whole batch Failed, notifies the delegate and
                // returns the answer, skipping cleanup and Update.
                if (answer != "")
                {
                    using (var dbContext = new SqliteDB())
                    {
                        foreach (var zeitmeldung in zeitmeldungenToUpload)
                        {
                            dbContext.Zeitmeldungen.Attach(zeitmeldung);
                            zeitmeldung.UploadStatus = UploadStatus.Failed;
                        }

                        dbContext.SaveChanges();
                    }

                    StempeluhrDelegate?.ZeitmeldungenCountChanged();
                    return answer;
                }

                // Every sent report is marked Uploaded, which is the status
                // CleanupOldZeitmeldungen requires before deleting anything.
                using (var dbContext = new SqliteDB())
                {
                    foreach (var zeitmeldung in zeitmeldungenToUpload)
                    {
                        dbContext.Zeitmeldungen.Attach(zeitmeldung);
                        zeitmeldung.UploadStatus = UploadStatus.Uploaded;
                    }

                    dbContext.SaveChanges();
                }
            }

            // Cleanup runs before Update, so the reloaded lists no longer hold the deleted
            // records.
            CleanupOldZeitmeldungen();
            Update();
            StempeluhrDelegate?.ZeitmeldungenCountChanged();

            return "";
        }

        /// <summary>
        /// Returns active ProjektAuftragsarbeit reports linked to this customer order and stamped
        /// at or after the last start of work, oldest first.
        /// </summary>
        public IReadOnlyList<Zeitmeldung> GetWorkTimeReportsToCustomerOrder(int customerOrderLabelId)
        {
            if (LastStartOfWorkTimeReport == null)
            {
                return new List<Zeitmeldung>();
            }

            return ActiveTimeReports
                .Where(
                    z => z.LinkedLabelType == (int)LinkedLabelTypes.Auftrag &&
                    z.LinkedLabelId == customerOrderLabelId &&
                    z.Meldungsart == StampType.ProjektAuftragsarbeit &&
                    z.Stempel >= LastStartOfWorkTimeReport.Stempel
                )
                .OrderBy(z => z.Stempel)
                .ToList();
        }

        /// <summary>
        /// Applies the same filter as GetWorkTimeReportsToCustomerOrder, but to
        /// FahrzeitProjektAuftragsarbeit reports.
        /// </summary>
        public IReadOnlyList<Zeitmeldung> GetTimeOfTravelTimeReportsToCustomerOrder(int customerOrderLabelId)
        {
            if (LastStartOfWorkTimeReport == null)
            {
                return new List<Zeitmeldung>();
            }

            return ActiveTimeReports
                .Where(
                    z => z.LinkedLabelType == (int)LinkedLabelTypes.Auftrag &&
                    z.LinkedLabelId == customerOrderLabelId &&
                    z.Meldungsart == StampType.FahrzeitProjektAuftragsarbeit &&
                    z.Stempel >= LastStartOfWorkTimeReport.Stempel
                )
                .OrderBy(z => z.Stempel)
                .ToList();
        }

        /// <summary>
        /// Project counterpart of GetWorkTimeReportsToCustomerOrder: LinkedLabelType must be
        /// Projekt.
        /// </summary>
        public IReadOnlyList<Zeitmeldung> GetWorkTimeReportsToProject(int projectLabelId)
        {
            if (LastStartOfWorkTimeReport == null)
            {
                return new List<Zeitmeldung>();
            }

            return ActiveTimeReports
                .Where(
                    z => z.LinkedLabelType == (int)LinkedLabelTypes.Projekt &&
                    z.LinkedLabelId == projectLabelId &&
                    z.Meldungsart == StampType.ProjektAuftragsarbeit &&
                    z.Stempel >= LastStartOfWorkTimeReport.Stempel
                )
                .OrderBy(z => z.Stempel)
                .ToList();
        }

        /// <summary>
        /// Project counterpart of GetTimeOfTravelTimeReportsToCustomerOrder, selecting
        /// FahrzeitProjektAuftragsarbeit reports.
        /// </summary>
        public IReadOnlyList<Zeitmeldung> GetTimeOfTravelTimeReportsToProject(int projectLabelId)
        {
            if (LastStartOfWorkTimeReport == null)
            {
                return new List<Zeitmeldung>();
            }

            return ActiveTimeReports
                .Where(
                    z => z.LinkedLabelType == (int)LinkedLabelTypes.Projekt &&
                    z.LinkedLabelId == projectLabelId &&
                    z.Meldungsart == StampType.FahrzeitProjektAuftragsarbeit &&
                    z.Stempel >= LastStartOfWorkTimeReport.Stempel
                )
                .OrderBy(z => z.Stempel)
                .ToList();
        }

        /// <summary>
        /// Walks every stored report, newest first and not only the current user's, counting
        /// uploaded Arbeitsende records stamped more than 12 hours ago. Reports that are not yet
        /// Uploaded are never removed, and Arbeitsende records from the last 12 hours do not count.
        /// </summary>
        private void CleanupOldZeitmeldungen()
        {
            using (var dbContext = new SqliteDB())
            {
                var zeitmeldungenToRemove = new List<Zeitmeldung>();
                var numberOfConsecutiveEndOfWorkTimeReportsToKeep = 0;

                foreach (var zeitmeldung in dbContext.Zeitmeldungen.OrderByDescending(z => z.Stempel))
                {
                    if (zeitmeldung.Meldungsart == StampType.Arbeitsende && zeitmeldung.UploadStatus == UploadStatus.Uploaded)
                    {
                        if (zeitmeldung.Stempel < DateTime.Now.AddHours(-12))
                        {
                            numberOfConsecutiveEndOfWorkTimeReportsToKeep++;
                        }
                    }

                    // The count is checked after it may have moved. Trace: an old uploaded
                    // Arbeitsende from 2 days ago makes it 1 and is kept; the next older one makes
                    // it 2 and is removed together with every older uploaded report.
                    if (numberOfConsecutiveEndOfWorkTimeReportsToKeep > 1 && zeitmeldung.UploadStatus == UploadStatus.Uploaded)
                    {
                        zeitmeldungenToRemove.Add(zeitmeldung);
                    }
                }

                if (zeitmeldungenToRemove.Any())
                {
                    dbContext.Zeitmeldungen.RemoveRange(zeitmeldungenToRemove);
                    dbContext.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Appends the children in a fixed order; auftr_proj, with its art attribute set to the
        /// LinkedLabelTypes name, is left out when the type is Undefiniert.
        /// </summary>
        private static XmlNode GetZeitmeldungNode(Zeitmeldung zeitmeldung, XmlDocument document)
        {
            var zeitmeldungNode = document.CreateElement("zeitmeldung");
            var stempelNode = document.CreateElement("stempel");
            var erstelltNode = document.CreateElement("erstellt");
            var nameNode = document.CreateElement("name");
            var zeitmeldungNodeLabelIdNode = document.CreateElement("vorlagen_lfdnr");
            var linkedLabelIdNode = document.CreateElement("auftr_proj");
            var latitudeNode = document.CreateElement("latitude");
            var longitudeNode = document.CreateElement("longitude");
            var monteurLabelIdNode = document.CreateElement("montnr");
            var erfasserNode = document.CreateElement("erfasser");
            var timestampGuidNode = document.CreateElement("timestamp_guid");

            stempelNode.InnerText = zeitmeldung.Stempel.ToString();
            // The manuell attribute carries 1 or 0 rather than the bool text.
            stempelNode.Attributes.Append(document.CreateAttribute("manuell")).Value = zeitmeldung.Manuell ? "1" : "0";
            erstelltNode.InnerText = zeitmeldung.CreatedAt.ToString();
            nameNode.InnerText = zeitmeldung.Name;
            zeitmeldungNodeLabelIdNode.InnerText = zeitmeldung.ZeitmeldungNodeLabelId.ToString();
            linkedLabelIdNode.InnerText = zeitmeldung.LinkedLabelId.ToString();
            linkedLabelIdNode.Attributes.Append(document.CreateAttribute("art")).Value = Enum.GetName(typeof(LinkedLabelTypes), zeitmeldung.LinkedLabelType);
            latitudeNode.InnerText = zeitmeldung.Latitude.ToString();
            longitudeNode.InnerText = zeitmeldung.Longitude.ToString();
            // Dieser Knoten wird doppelt gebraucht, sobald die alte Lannovel Version enternt wird, kann einer rausfallen.
            monteurLabelIdNode.InnerText = zeitmeldung.MonteurLabelId.ToString();
            erfasserNode.InnerText = zeitmeldung.MonteurLabelId.ToString();
            timestampGuidNode.InnerText = zeitmeldung.TimestampGuid.ToString();

            zeitmeldungNode.AppendChild(stempelNode);
            zeitmeldungNode.AppendChild(erstelltNode);
            zeitmeldungNode.AppendChild(nameNode);
            zeitmeldungNode.AppendChild(zeitmeldungNodeLabelIdNode);
            if (zeitmeldung.LinkedLabelType != (int)LinkedLabelTypes.Undefiniert)
            {
                zeitmeldungNode.AppendChild(linkedLabelIdNode);
            }

            zeitmeldungNode.AppendChild(latitudeNode);
            zeitmeldungNode.AppendChild(longitudeNode);
            zeitmeldungNode.AppendChild(monteurLabelIdNode);
            zeitmeldungNode.AppendChild(erfasserNode);
            zeitmeldungNode.AppendChild(timestampGuidNode);

            return zeitmeldungNode;
        }
    }
}
