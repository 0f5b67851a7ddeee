using PrisaRo.Data;
using PrisaRo.Data.FileSystem;
using PrisaRo.Modules.ModuleTemplate;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace PrisaRo.Modules.Material
{
    public class MaterialModel:BaseModel
    {
        public event EventHandler<ArtikelEditiertEventArgs> ArtikelEditiert;

        public int MDokId;
        public DokumentTyp MDokTyp;

        public Data.MatArt Artikel { get; set; }

        public int NumberFotos { get; set; }

        private double OldAmount { get; set; }

        public SqliteDB DbContext { get; set; }

        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            // Without Speichern nothing is saved and no event is raised.
            if (((MatModelParameters)updateParameters).Speichern)
            {
                // Captured before saving, because SaveChangesAsync assigns the generated Id and Id
                // would no longer be 0 afterwards.
                bool isNewArticle = Artikel.Id == 0;
                Artikel.DokId = MDokId;
                if (isNewArticle)
                {
                    // A Reihenfolge already set by the caller is kept as is.
                    if (Artikel.Reihenfolge == 0)
                    {
                        try
                        {
                            // The next position within this document is the highest existing
                            // Reihenfolge plus one; for example, 0, 1 and 4 give 5. A document
                            // with no rows starts at 0, and so does a failed query.
                            var tempArtikel = DbContext.MatArtikel.Where(a => a.DokId == MDokId);
                            if (tempArtikel.Count() > 0)
                                Artikel.Reihenfolge = tempArtikel.Max(a => a.Reihenfolge) + 1;
                            else
                                Artikel.Reihenfolge = 0;
                        }
                        catch (Exception exc)
                        {
                            Artikel.Reihenfolge = 0;
                        }
                    }
                }
                // With Id 0, EF Core tracks this entity as added, so it is inserted; otherwise it
                // is updated.
                DbContext.Update(Artikel);

                await DbContext.SaveChangesAsync();

                // Raised only after the save, so handlers see the stored Id.
                NotifyEdit(Artikel, isNewArticle);

                LocalFile.UpdateArtikelIdForNewlyAddedArtikel(Artikel.Id);

                return "";
            }
            return "";
        }

        public void NotifyEdit(MatArt artikel, bool neu)
        {
            ArtikelEditiertEventArgs args = new ArtikelEditiertEventArgs(artikel, neu, OldAmount);
            ArtikelEditiert?.Invoke(this, args);
        }



        public class ArtikelEditiertEventArgs : EventArgs
        {
            public MatArt MatArt;
            public bool NeuerArtikel;
            public double OldAmount;

            public ArtikelEditiertEventArgs(MatArt matArt, bool neuerArtikel, double oldAmount)
            {
                MatArt = matArt;
                NeuerArtikel = neuerArtikel;
                OldAmount = oldAmount;
            }
        }

        public class MatModelParameters : UpdateParameters
        {
            public bool Speichern { get; set; }
        }

        private MaterialModel(string previousPageTitle, string artikelnr, int dokumentId, DokumentTyp dokumentTyp) : base(previousPageTitle) 
        {
            MDokId = dokumentId;
            MDokTyp = dokumentTyp;

            Artikel = new MatArt() { DokId = MDokId };
            Artikel.Artnr = artikelnr;
            Artikel.Ean = artikelnr;
            Artikel.Menge = 1;

            PageTitle = "Position";
            SubPageTitle = "erfassen";

            DbContext = new SqliteDB();
        }

        public static MaterialModel CreateMaterialModel(string previousPageTitle, string artikelnr, int dokumentId, DokumentTyp dokumentTyp)
        {
            return new MaterialModel(previousPageTitle, artikelnr, dokumentId, dokumentTyp);
        }

        private MaterialModel(string previousPageTitle, MatArt artikel, int dokumentId, DokumentTyp dokumentTyp) : base(previousPageTitle)
        {
            MDokId = dokumentId;
            MDokTyp = dokumentTyp;

            DbContext = new SqliteDB();

            if(artikel != null && artikel.Id > 0)
            {
                // An Id not found leaves Artikel null, which falls through to a blank new article.
                Artikel = DbContext.MatArtikel.FirstOrDefault(a => a.Id == artikel.Id);
            }

            if (Artikel != null)
            {
                // Kept so that event handlers can compare the new Menge with the amount stored
                // before editing; it stays 0 for new articles.
                OldAmount = Artikel.Menge;
                PageTitle = "Position";
                SubPageTitle = "bearbeiten";
            }
            else
            {
                Artikel = new MatArt() { DokId = MDokId };

                PageTitle = "Position";
                SubPageTitle = "erfassen";
            }
        }

        public static MaterialModel CreateMaterialModel(string previousPageTitle, MatArt artikel, int dokumentId, DokumentTyp dokumentTyp)
        {
            return new MaterialModel(previousPageTitle, artikel, dokumentId, dokumentTyp);
        }
    }
}
