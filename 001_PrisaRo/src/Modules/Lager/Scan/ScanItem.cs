/*
 * Wraps one MatArt article for the scan list and writes every quantity change straight to the
 * SQLite database. Setting Menge clamps, reprices and saves the article, and deletes its row when
 * the quantity reaches zero. It also keeps the owning ScanViewModel's Auswahl collection in step:
 * items with a quantity are added and items at zero removed. FromDalveliaArt builds a new, unsaved
 * item with quantity zero, and FelderErgaenzen fills the display fields Suchwort and Katalog.
 */
using PrisaRo.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Xamarin.Essentials;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Xamarin.Forms;

namespace PrisaRo.Modules.Lager.Scan
{
	public class ScanItem : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		ScanViewModel ScanViewModel { get; set; }

		public MatArt Artikel { get; set; }

		public double Menge {
			get {
                return Artikel.Menge;
			}
			set {
                // Equal values do nothing, so setting the same quantity again causes no database
                // write.
                if (Artikel.Menge != value)
                {
                    bool artikelExistiertInAuswahl;
                    using (var db = new SqliteDB())
                    {
                        // Update attaches the article to this context so the changes below are
                        // saved. Negative input is stored as 0.
                        db.Update(Artikel);
                        Artikel.Menge = value;
                        if (Artikel.Menge < 0) {
                            Artikel.Menge = 0;
                        }
                        // Price per price unit times quantity: Einzelpreis 50, Preiseinheit 100
                        // and Menge 3 give 1.5.
                        Artikel.Gesamtpreis = (Artikel.Einzelpreis / Artikel.Preiseinheit) * Artikel.Menge;

                        NotifyPropertyChanged(nameof(Menge));
                        NotifyPropertyChanged(nameof(Artikel.MengeFormatiert));
                        NotifyPropertyChanged(nameof(Artikel.Gesamtpreis));

                        // At zero the row is deleted and Id is reset to 0, so the object no longer
                        // carries the key of the removed row.
                        if (Artikel.Menge == 0)
                        {
                            db.Remove(Artikel);
                            db.SaveChanges();
                            Artikel.Id = 0;
                        }

                        db.SaveChanges();
                    }

                    // Membership is checked first, so this path adds each item at most once and
                    // removes it only if present. Auswahl itself is changed on the main thread.
                    artikelExistiertInAuswahl = ScanViewModel.Auswahl.Contains(this);
                    if (!artikelExistiertInAuswahl && Artikel.Menge > 0)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            ScanViewModel.Auswahl.Add(this);
                        });
                    }
                    else if (artikelExistiertInAuswahl && Artikel.Menge == 0)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            ScanViewModel.Auswahl.Remove(this);
                        });
                    }

                    ScanViewModel.NotifyPropertyChanged(nameof(ScanViewModel.Auswahl));
                    ScanViewModel.NotifyPropertyChanged(nameof(ScanViewModel.Auswahltext));
                }
			}
		}

		public string Katalog { get; set; }

		public string Suchwort { get; set; }

        public FontAttributes FontAttr
        {
            get
            {
                return Menge > 0
                    ? FontAttributes.Bold
                    : FontAttributes.None;
            }
        }

        public static ScanItem FromDalveliaArt(ScanViewModel scanViewModel, DalveliaArt dalveliaArt, int dokId)
        {
            // Null texts become empty strings, and a Preiseinheit of 0 becomes 1 so the price
            // calculation in Menge never divides by zero. Menge starts at 0, so the item is
            // neither selected nor saved yet.
            MatArt matArt = new MatArt()
            {
                DokId = dokId,
                Artnr = dalveliaArt.Artnr ?? "",
                Ean = dalveliaArt.Ean ?? "",
                Katnr = dalveliaArt.Katnr,
                Kurztext = dalveliaArt.Kurztext ?? "",
                Lme = dalveliaArt.Lme ?? "",
                Menge = 0,
                Formel = "",
                Einzelpreis = dalveliaArt.Preis,
                Preiseinheit = (dalveliaArt.Preiseinheit == 0) ? 1.0 : dalveliaArt.Preiseinheit,
                Artikel1LabelId = dalveliaArt.LabelId,
                VorlageLabelId = 0,
                EK = dalveliaArt.EK
            };

            return new ScanItem(scanViewModel, matArt)
            {
                Suchwort = dalveliaArt.Suchwort,
            };
        }

        public ScanItem(ScanViewModel scanViewModel, MatArt matArt)
        {
            ScanViewModel = scanViewModel;
            this.Artikel = matArt;
        }

        public void FelderErgaenzen(DalveliaArt matchingDalveliaArt, DbSet<Katalog> kataloge)
        {
            Suchwort = matchingDalveliaArt.Suchwort;
            // Katalog shows the DalveliaArt catalog number, plus " - " and the name when a Katalog
            // with the article's Katnr exists, for example "12 - Name".
            Katalog = matchingDalveliaArt.Katnr.ToString();
            var katalog = kataloge.FirstOrDefault(k => k.Nummer == this.Artikel.Katnr);
            if (katalog != null)
            {
                Katalog += " - " + katalog.Name;
            }
        }

        /// <summary>
        /// NotMapped excludes this flag from any Entity Framework mapping.
        /// </summary>
        [NotMapped]
        public bool ShouldAnimate { get; set; }
    }
}
