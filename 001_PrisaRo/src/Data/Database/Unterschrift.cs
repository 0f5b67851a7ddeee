/*
 * Keeps a signature image as a PNG file in the signatures directory and a database row pointing to
 * it by relative path, together with its upload state and related booking ids. GetFromBytes writes
 * the file first and SaveToDb stores the row afterwards; deleting removes both. Because Dispose
 * deletes file and row, a using block around an instance discards the signature.
 */
using PrisaRo.Data.FileSystem;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;

namespace PrisaRo.Data.Database
{
    /// <summary>
    /// Unterschrift (Bilddatei) zu einem Kundendienstauftrag
    /// </summary>
    public class Unterschrift : IDisposable
    {
        [Key]
        public int Id { get; set; }
        public int KdLabelId { get; set; }
        public string RelativatePath { get; set; }
        public string Text { get; set; }
        public SignatureUploadStatus UploadStatus { get; set; }
        public int BuchungArbeitszeitLabelId { get; set; }
        public int BuchungFahrtzeitLabelId { get; set; }

        [NotMapped]
        public byte[] Bytes
        {
            // Reads the file on every access, so the image is loaded again each time; returns null
            // when the file is gone.
            get
            {
                string path = BaseFile.GetFullPath(RelativatePath);
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
        }

        /// <summary>
        /// Legt die Bilddatei im Unterschriften-Verzeichnis an; gespeichert wird mit SaveToDb
        /// </summary>
        public static Unterschrift GetFromBytes(byte[] bytes)
        {
            // Null or empty data creates no file and returns null.
            if (bytes == null || bytes.Length == 0)
                return null;

            string path = Path.Combine(LocalDirectory.GetSignaturesDirectory().DirectoryPath, Tools.GenerateGuid() + ".png");
            File.WriteAllBytes(path, bytes);
            // Id stays 0 and KdLabelId unset until the caller fills them in and calls SaveToDb.
            return new Unterschrift
            {
                RelativatePath = BaseFile.GetRelativePath(path),
                UploadStatus = SignatureUploadStatus.Outstanding
            };
        }

        public static Unterschrift GetFromDb(int id)
        {
            if (id == 0)
                return null;
            using (var db = new SqliteDB())
            {
                return db.Unterschriften.FirstOrDefault(u => u.Id == id);
            }
        }

        public void SaveToDb()
        {
            using (var db = new SqliteDB())
            {
                // Id 0 marks a row not yet stored, so it is inserted; otherwise the existing row
                // is updated.
                if (Id == 0)
                    db.Unterschriften.Add(this);
                else
                    db.Unterschriften.Update(this);
                db.SaveChanges();
            }
        }

        public void UpdateUploadStatus(SignatureUploadStatus uploadStatus)
        {
            UploadStatus = uploadStatus;
            // An unsaved object changes only in memory, so its status is written with the first
            // SaveToDb.
            if (Id != 0)
                SaveToDb();
        }

        public static void DeleteUnterschrift(Unterschrift unterschrift)
        {
            if (unterschrift == null)
                return;

            string path = BaseFile.GetFullPath(unterschrift.RelativatePath);
            // The file is removed before the row, so a missing row still leaves no file behind.
            if (File.Exists(path))
                File.Delete(path);

            if (unterschrift.Id != 0)
            {
                using (var db = new SqliteDB())
                {
                    // Looks the row up again in a fresh context instead of removing the passed
                    // object, and does nothing if it is already gone.
                    var vorhanden = db.Unterschriften.FirstOrDefault(u => u.Id == unterschrift.Id);
                    if (vorhanden != null)
                    {
                        db.Unterschriften.Remove(vorhanden);
                        db.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Verwirft die Unterschrift (Datei und Eintrag), wenn sie durch eine neue ersetzt wird
        /// </summary>
        public void Dispose()
        {
            DeleteUnterschrift(this);
        }
    }
}
