/*
 * Combines a stored log entry with the status, fitter, address, order and equipment it refers to,
 * for display and editing. FromDB loads by database id, and ToDb writes back by the order's label
 * id, which creates or updates the entry for that order.
 */
using System;
using PrisaRo.Data;

namespace PrisaRo.Models
{
    public class Logbucheintrag
    {
        public int DbId { get; set; }
        public KDStatus Status { get; set; }
        public Personal Monteur { get; set; }
        public DateTime Datum { get; set; }
        public string Auftragtext { get; set; }
        public string Arbeittext { get; set; }
        public string Scann { get; set; }
        public Adresse Adresse { get; set; }
        public KDAuftr KdAuftrag { get; set; }
        public Anlage Anlage { get; set; }
        public bool IsAusgefuehrterAuftrag { get; set; }

        /// <summary>
        /// Always returns an object with DbId set. If no entry is stored under that id, every other
        /// property keeps its default.
        /// </summary>
        public static Logbucheintrag FromDB(int dbId)
        {
            var logbucheintrag = new Logbucheintrag();
            logbucheintrag.DbId = dbId;
            var logEntry = Data.Logbucheintrag.GetFromDbById(dbId);
            if (logEntry != null)
            {
                logbucheintrag.Status = KDStatus.GetFromDbByStatusnummer(logEntry.Statusnummer);
                logbucheintrag.Monteur = Personal.GetPersonalByLabelId(logEntry.MonteurId);
                logbucheintrag.Datum = logEntry.Datum;
                logbucheintrag.Auftragtext = logEntry.Auftragtext;
                logbucheintrag.Arbeittext = logEntry.AusgefArbeiten;
                logbucheintrag.Scann = logEntry.Scann;
                logbucheintrag.Adresse = Data.Adresse.GetFromDb(logEntry.AdrId);
                logbucheintrag.KdAuftrag = KDAuftrProperties.GetFromDb(logEntry.KdAuftrId);
                logbucheintrag.Anlage = Data.Anlage.GetFromDb(logEntry.AnlageId);
            }
            return logbucheintrag;
        }

        /// <summary>
        /// Needs Status, Adresse, KdAuftrag, Monteur and Anlage to be set. Status and address are
        /// saved first, then the log entry found by the order's label id is updated, or created if
        /// there is none.
        /// </summary>
        public void ToDb()
        {
            Status.SaveToDb();
            DbHelper.SaveKdXmlAdresseToDb(Adresse);
            var logEntry = Data.Logbucheintrag.GetFromDbByKdLabelId(KdAuftrag.LabelId);
            if (logEntry == null)
            {
                logEntry = new Data.Logbucheintrag();
            }

            using (var dbContext = new SqliteDB())
            {
                // An Id of 0 means a new row and is added. An existing row is attached as
                // unchanged first, so the assignments below are detected as changes and written by
                // SaveChanges.
                if (logEntry.Id == 0)
                {
                    dbContext.Add(logEntry);
                }
                else
                {
                    dbContext.Attach(logEntry);
                }

                logEntry.KdAuftrId = KdAuftrag.LabelId;
                logEntry.KdAuftrnr = KdAuftrag.Auftrnr;
                logEntry.MonteurId = Monteur.LabelId;
                logEntry.Statusnummer = Status.Statusnummer;
                logEntry.AdrId = Adresse.LabelId;
                logEntry.AnlageId = Anlage.LabelId;
                logEntry.Auftragtext = this.Auftragtext;
                logEntry.AusgefArbeiten = this.Arbeittext;
                logEntry.Scann = Scann;
                logEntry.Datum = Datum;

                dbContext.SaveChanges();
            }
        }
    }
}
