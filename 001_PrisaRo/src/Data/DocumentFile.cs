/*
 * Links a file on disk, whose Path comes from BaseFile, to a document id and stores that link in
 * the SQLite database through EF Core. Delete removes the file first, then the row.
 */
using PrisaRo.Data;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

using System.IO;

namespace PrisaRo.Data
{
    public class DocumentFile : BaseFile
    {
        [Key]
        public int Id { get; set; }

        public int DocumentId { get; set; }

        /// <summary>
        /// Parameterless constructor for EF Core to build instances when reading rows; code creates
        /// files through the public constructor.
        /// </summary>
        private DocumentFile()
        { }

        public DocumentFile(int documentId, string path) : base(path)
        {
            this.DocumentId = documentId;
        }

        public static DocumentFile GetByDocumentIdFromDb(int documentId)
        {
            using var Db = new SqliteDB();
            // Returns the first file of the document, or null when none is stored.
            return Db.DocumentFiles.FirstOrDefault(f => f.DocumentId == documentId);
        }

        public void Delete()
        {
            // The file is deleted before the row, and only if it exists, so a missing file does
            // not stop the row from being removed.
            this.DeleteFileFromFileSystem();
            using (var Db = new SqliteDB())
            {
                Db.DocumentFiles.Remove(this);
                Db.SaveChanges();
            }
        }

        public void DeleteFileFromFileSystem()
        {
            if (System.IO.File.Exists(Path))
                System.IO.File.Delete(Path);
        }

        public void SaveToDb()
        {
            using (var Db = new SqliteDB())
            {
                // Update adds the row while Id is still 0 and updates it once a key is set.
                Db.Update(this);
                Db.SaveChanges();
            }
        }
    }
}
