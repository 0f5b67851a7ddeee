/*
 * Manages the position list of one material document for a page. Update either loads a document by
 * id and rebuilds the list from the local SQLite database before fetching the server template, or
 * appends articles chosen from a catalog or template selection. VorlageAbholenAsync requests the
 * template through RequestHandler, replaces the locally stored template document and its articles
 * with the response, and copies every template position into the current document when that
 * document is a customer material document for an order and still has no positions.
 * MaterialDokument is shared state that a load call of Update must set before the adding paths or
 * ListeAktualisieren run. MatlisteItem wraps each position with an expand flag that selects its
 * background colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using System.Globalization;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PrisaRo.Data;
using PrisaRo.Modules.Material;
using PrisaRo.Modules.Material.Vorlage;
using Xamarin.Forms;
using static PrisaRo.Data.HttpHandler;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Material.DalveliaKatalog;

namespace PrisaRo.Modules.Material
{
    public class MatListeModel : BaseModel
    {
        private bool _IsVerbautWieGeplantButtonVisible;

        /// <summary>
        /// Null until Update loads a document; the adding paths, ListeAktualisieren and the button
        /// check all read its Id or DokTyp.
        /// </summary>
        public MatDokument MaterialDokument { get; set; }
        public ItemObservableCollection<MatlisteItem> MatArtikelListe { get; set; }

        /// <summary>
        /// True only for a KDMat document where at least one position has a Sollmenge above zero
        /// and a Menge that differs from it; it is set by UpdateIsVerbautWieGeplantButtonVisible.
        /// </summary>
        public bool IsVerbautWieGeplantButtonVisible
        {
            get { return _IsVerbautWieGeplantButtonVisible; }
            private set { _IsVerbautWieGeplantButtonVisible = value; NotifyPropertyChanged("IsVerbautWieGeplantButtonVisible"); }
        }

        /// <summary>
        /// Sets the title and an empty list; nothing is loaded until Update receives a DokId or
        /// DokIdAwaitable.
        /// </summary>
        public MatListeModel(string previousPageTitle) : base(previousPageTitle)
        {
            PageTitle = "Positionen";
            MatArtikelListe = new ItemObservableCollection<MatlisteItem>();
        }

        /// <summary>
        /// Update checks these fields in order: a positive DokId wins over DokIdAwaitable, and
        /// either load path returns before any Hinzufuegen or VorlageMaterialHinzufuegen items are
        /// handled.
        /// </summary>
        public class MatListeParameters : UpdateParameters
        {
            /// <summary>
            /// Loads the document and starts the template fetch without waiting for it, so the
            /// caller never gets its error text.
            /// </summary>
            public int DokId { get; set; }

            /// <summary>
            /// Loads the document and awaits the template fetch, so the caller receives its error
            /// text.
            /// </summary>
            public int DokIdAwaitable { get; set; }

            public List<PrisaRo.Modules.Material.DalveliaKatalog.DalveliaViewModel.AuswahlItem> Hinzufuegen;

            public List<PrisaRo.Modules.Material.Vorlage.VorlageViewModel.AuswahlItem> VorlageMaterialHinzufuegen;


        }


        /// <summary>
        /// Returns an empty string on success or the request error text from the awaited load path;
        /// both add lists may be handled in one call, catalog items first.
        /// </summary>
        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            var matParams = (MatListeParameters)updateParameters;

            if (matParams.DokId > 0)
            {
                // The list is rebuilt before the template fetch so that VorlageAbholen sees
                // whether the document already has positions.
                MaterialDokument = MatDokument.GetFromDbById(matParams.DokId);
                ListeAktualisieren();
                VorlageAbholen();
                return "";
            }
            else if (matParams.DokIdAwaitable > 0)
            {
                MaterialDokument = MatDokument.GetFromDbById(matParams.DokIdAwaitable);
                ListeAktualisieren();
                return await VorlageAbholenAsync();
            }

            // Each catalog selection becomes a new position of the loaded document; all of them
            // are written by one SaveChangesAsync after the loop.
            if (matParams.Hinzufuegen != null && matParams.Hinzufuegen.Count > 0)
            {
                using (var dbContext = new SqliteDB())
                {
                    foreach (var item in matParams.Hinzufuegen)
                    {
                        MatArt matArtikel = new MatArt();
                        matArtikel.DokId = MaterialDokument.Id;
                        // Null text fields of the catalog article are stored as empty strings,
                        // while Katnr, prices and EK are copied as they are.
                        matArtikel.Artnr = item.Artikel.Artnr ?? "";
                        matArtikel.Ean = item.Artikel.Ean ?? "";
                        matArtikel.Katnr = item.Artikel.Katnr;
                        matArtikel.Kurztext = item.Artikel.Kurztext ?? "";
                        matArtikel.Lme = item.Artikel.Lme ?? "";
                        matArtikel.Menge = item.Menge;
                        matArtikel.Formel = item.Formel ?? "";
                        matArtikel.Einzelpreis = item.Artikel.Preis;
                        // A Preiseinheit of zero is replaced by 1, so the division below never
                        // divides by zero; e.g. Preis 12.5, Preiseinheit 100 and Menge 8 give 12.5
                        // / 100 * 8 = 1.
                        matArtikel.Preiseinheit = item.Artikel.Preiseinheit == 0 ? 1 : item.Artikel.Preiseinheit;
                        matArtikel.Gesamtpreis = (matArtikel.Einzelpreis / matArtikel.Preiseinheit) * matArtikel.Menge;
                        matArtikel.Artikel1LabelId = item.Artikel.LabelId;
                        matArtikel.VorlageLabelId = 0;
                        matArtikel.EK = item.Artikel.EK;


                        // New positions go after the current highest Reihenfolge; with a maximum
                        // of 5, two added items get 6 and 7, because the first is already in the
                        // list when the second is numbered.
                        if (MatArtikelListe.Count > 0)
                        {
                            matArtikel.Reihenfolge = MatArtikelListe.Max(a => a.Artikel.Reihenfolge) + 1;
                        }
                        else
                        {
                            matArtikel.Reihenfolge = 1;
                        }
                        MatArtikelListe.Add(new MatlisteItem { Artikel = matArtikel });
                        dbContext.MatArtikel.Add(matArtikel);
                    }
                    await dbContext.SaveChangesAsync();
                }
                // Raised once after the whole batch is saved.
                NotifyPropertyChanged("MatArtikelListe");
            }
            //Artikel aus Vorlage hinzufügen
            if (matParams.VorlageMaterialHinzufuegen != null && matParams.VorlageMaterialHinzufuegen.Count > 0)
            {
                using (var dbContext = new SqliteDB())
                {
                    // Template selections keep their own Reihenfolge, Posnr, label ids, Artikelart
                    // and Setkopftext instead of being numbered after the list maximum; the total
                    // price uses the same per-unit formula as catalog items.
                    foreach (var item in matParams.VorlageMaterialHinzufuegen)
                    {
                        MatArt matArtikel = new MatArt();
                        matArtikel.DokId = MaterialDokument.Id;
                        matArtikel.Artnr = item.Artikel.Artnr ?? "";
                        matArtikel.Ean = item.Artikel.Ean ?? "";
                        matArtikel.Katnr = item.Artikel.Katnr;
                        matArtikel.Kurztext = item.Artikel.Kurztext ?? "";
                        matArtikel.Lme = item.Artikel.Lme ?? "";
                        matArtikel.Menge = item.Menge;
                        matArtikel.Formel = item.Formel ?? "";
                        matArtikel.Einzelpreis = item.Artikel.Einzelpreis;
                        matArtikel.Preiseinheit = item.Artikel.Preiseinheit == 0 ? 1 : item.Artikel.Preiseinheit;
                        matArtikel.Gesamtpreis = (item.Artikel.Einzelpreis / matArtikel.Preiseinheit) * item.Menge;
                        matArtikel.Artikel1LabelId = item.Artikel.Artikel1LabelId;
                        matArtikel.VorlageLabelId = item.Artikel.VorlageLabelId;
                        matArtikel.Posnr = item.Artikel.Posnr ?? "";
                        matArtikel.Reihenfolge = item.Artikel.Reihenfolge;
                        matArtikel.EK = item.Artikel.EK;
                        matArtikel.Setkopftext = item.Artikel.Setkopftext;
                        matArtikel.Artikelart = item.Artikel.Artikelart;

                        MatArtikelListe.Add(new MatlisteItem { Artikel = matArtikel });
                        dbContext.MatArtikel.Add(matArtikel);
                    }
                    await dbContext.SaveChangesAsync();
                }
                NotifyPropertyChanged("MatArtikelListe");
            }

            return "";
        }

        /// <summary>
        /// Requires MaterialDokument to be set. Example: a KDMat position with Sollmenge 4 and
        /// Menge 2 makes the button visible, while positions with Sollmenge 0 never count, whatever
        /// their Menge.
        /// </summary>
        public void UpdateIsVerbautWieGeplantButtonVisible()
        {
            var isKdMat = (MaterialDokument.DokTyp == DokumentTyp.KDMat);

            IsVerbautWieGeplantButtonVisible = isKdMat && MatArtikelListe.FirstOrDefault(i => i.Artikel.Sollmenge > 0 && i.Artikel.Menge != i.Artikel.Sollmenge) != null;
        }



        /// <summary>
        /// Rebuilds the list from the database rather than from memory, in Reihenfolge order, so
        /// positions saved elsewhere, such as those copied by VorlageAbholenAsync, appear; the
        /// button visibility is then recomputed from the new list.
        /// </summary>
        public void ListeAktualisieren()
        {
            MatArtikelListe.Clear();
            using (var dbContext = new SqliteDB())
            {
                foreach (var item in dbContext.MatArtikel.Where(a => a.DokId == MaterialDokument.Id).OrderBy(a => a.Reihenfolge).ToList())
                {
                    MatArtikelListe.Add(new MatlisteItem { Artikel = item });
                }
            }
            NotifyPropertyChanged("MatArtikelListe");

            UpdateIsVerbautWieGeplantButtonVisible();
        }




        /// <summary>
        /// The discarded task's returned error text is ignored and its exceptions are not observed
        /// here.
        /// </summary>
        void VorlageAbholen()
        {
            _ = VorlageAbholenAsync();
        }

        /// <summary>
        /// Returns the request error text or an empty string.
        /// </summary>
        async Task<string> VorlageAbholenAsync()
        {
            // Decided before the download: positions are copied only when the document belongs to
            // a customer order, is of type KDMat and has no positions yet, so a document that
            // already has positions is left unchanged.
            var uebernehmen = MaterialDokument.KdAuftragId > 0 && MatArtikelListe.Count == 0 && MaterialDokument.DokTyp == DokumentTyp.KDMat;

            int labelId = 0;
            // The locally stored template for this project and order, if any; it is deleted and
            // replaced below once the server answers with exactly one document.
            var vorlageDok = MatDokument.GetVorlageDokumentFromDb(MaterialDokument.ProjektId, MaterialDokument.KdAuftragId);
            if (vorlageDok != null)
            {
                // Only a project-level template (no customer order) reuses its stored label id as
                // the request key.
                if (MaterialDokument.KdAuftragId == 0)  //Die Vorlage des Projektes soll geholt werden (Standard)
                {
                    labelId = vorlageDok.LabelId;
                }
            }


            IDictionary<string, string> vars = new Dictionary<string, string>();


            // The first matching key is sent: textzaehler with the stored label id, else
            // kdauftragid when an order is set, else projektid. E.g. KdAuftragId 0 and a stored
            // LabelId of 17 send textzaehler 17; with no stored template, projektid is sent.
            if (labelId > 0)
            {
                vars.Add("textzaehler", labelId.ToString());
            }
            else if (MaterialDokument.KdAuftragId > 0)
                vars.Add("kdauftragid", MaterialDokument.KdAuftragId.ToString());
            else
                vars.Add("projektid", MaterialDokument.ProjektId.ToString());

            RequestHandler.Instance.PrepareRequestXml(Request.Materialvorlage, vars);
            var ret = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
            // A non-empty text means the request failed; the local template and the list stay
            // unchanged.
            if (ret != "")
            {
                return ret;
            }

            //Positionen aktualisieren
            var docElements = RequestHandler.Instance.ResponseXml.GetElementsByTagName("dokument");
            // Any other number of dokument elements, including zero, skips the database update and
            // the method still returns an empty string.
            if (docElements.Count == 1)
            {

                using (var dbContext = new SqliteDB())
                {

                    var xmlDok = (XmlElement)docElements[0];

                    var textkopfnr = xmlDok.GetAttribute("labelID").Obj2Int();


                    // The old template articles and document are removed in this context and
                    // deleted together with the insert of the new document at the first save.
                    if (vorlageDok != null)
                    {
                        var vorlageArt = dbContext.MatArtikel.Where(a => a.DokId == vorlageDok.Id);
                        if (vorlageArt.Count() > 0)
                        {
                            dbContext.RemoveRange(vorlageArt);
                        }
                        dbContext.Remove(vorlageDok);
                    }


                    vorlageDok = new MatDokument();
                    vorlageDok.Quelle = 2;
                    vorlageDok.KdAuftragId = MaterialDokument.KdAuftragId;
                    vorlageDok.ProjektId = MaterialDokument.ProjektId;
                    // Unlike the elements read with ?., doktyp and datum must be present. Datum is
                    // parsed with the German culture, so the day comes before the month.
                    vorlageDok.DokTyp = (DokumentTyp)((xmlDok["doktyp"].InnerText)).Obj2Int();
                    vorlageDok.ArtText = xmlDok["arttext"]?.InnerText ?? "";
                    vorlageDok.AdRgSw = xmlDok["adrgsw"]?.InnerText ?? "";
                    vorlageDok.Datum = DateTime.Parse(xmlDok["datum"].InnerText, new CultureInfo("de-DE"));
                    vorlageDok.Bemerkung = xmlDok["bemerkung"]?.InnerText ?? "";
                    vorlageDok.Vorbemerkung = xmlDok["vorbem"]?.InnerText ?? "";
                    vorlageDok.LabelId = textkopfnr;

                    dbContext.Add(vorlageDok);

                    // Saving here stores the new template document, so the position rows below can
                    // use its Id as DokId.
                    await dbContext.SaveChangesAsync();

                    // Read once before the loop; the value "1" makes copied KDMat positions start
                    // with Menge equal to Sollmenge.
                    var sofortVerbaut = Einstellung.Lesen(Einstellung.Keys.MaterialSofortVerbaut, null) == "1";


                    foreach (XmlElement el in xmlDok.GetElementsByTagName("position"))
                    {
                        var artikel = new MatArt();
                        artikel.DokId = vorlageDok.Id;
                        // Reihenfolge comes from the r attribute; the other values come from child
                        // elements.
                        artikel.Reihenfolge = (el.GetAttribute("r")).Obj2Int();
                        artikel.Alternativ = (el["alternativ"].InnerText).Obj2Int();
                        artikel.Posnr = el["pos"]?.InnerText ?? "";
                        artikel.Artikel1LabelId = (el["artikel1lfdnr"].InnerText).Obj2Int();
                        // Every template position gets the label id of the dokument element rather
                        // than one of its own.
                        artikel.VorlageLabelId = textkopfnr;
                        artikel.Kurztext = el["kurztext"]?.InnerText ?? "";
                        artikel.Artnr = el["artnr"]?.InnerText ?? "";
                        artikel.Artikelart = (Artikelart)((el["artikelart"]?.InnerText)).Obj2Int();
                        artikel.Setkopftext = el["setkopftext"]?.InnerText ?? "";

                        // Quantity, unit, catalog, EAN and price fields are read only when art is
                        // 1; other positions keep the MatArt defaults for these fields.
                        if ((el["art"].InnerText).Obj2Int() == 1) //Nur bei Artikel vorhanden
                        {
                            artikel.Menge = el["menge"].InnerText.Obj2Dbl();
                            artikel.Lme = el["lme"]?.InnerText ?? "";
                            artikel.Katnr = (el["katnr"].InnerText).Obj2Int();
                            artikel.Ean = el["ean"]?.InnerText ?? "";
                            artikel.Einzelpreis = (el["ep"].InnerText).Obj2Dbl();
                            artikel.Preiseinheit = ((el["pe"].InnerText)).Obj2Dbl();
                            artikel.Gesamtpreis = (el["gp"].InnerText).Obj2Dbl();

                            // The raw inner XML is checked because el["ek"] is null when the
                            // element is absent, which would make the InnerText access fail.
                            if (el.InnerXml.Contains("<ek>"))
                            {
                                artikel.EK = el["ek"].InnerText.Obj2Dbl();
                            }
                        }
                        dbContext.Add(artikel);

                        // Each template position is copied as a separate row of the current
                        // document that shares all fields except DokId and the quantities.
                        if (uebernehmen)
                        {
                            var posNeu = new MatArt();
                            posNeu.DokId = MaterialDokument.Id;
                            posNeu.Reihenfolge = artikel.Reihenfolge;
                            posNeu.Alternativ = artikel.Alternativ;
                            posNeu.Posnr = artikel.Posnr;
                            posNeu.Artikel1LabelId = artikel.Artikel1LabelId;
                            posNeu.VorlageLabelId = artikel.VorlageLabelId;
                            posNeu.Kurztext = artikel.Kurztext;
                            posNeu.Setkopftext = artikel.Setkopftext;
                            posNeu.Lme = artikel.Lme;
                            posNeu.Katnr = artikel.Katnr;
                            posNeu.Artnr = artikel.Artnr;
                            posNeu.Artikelart = artikel.Artikelart;
                            posNeu.Ean = artikel.Ean;
                            posNeu.Einzelpreis = artikel.Einzelpreis;
                            posNeu.Preiseinheit = artikel.Preiseinheit;
                            posNeu.Gesamtpreis = artikel.Gesamtpreis;
                            posNeu.EK = artikel.EK;
                            // The type comes from the new template document. For KDMat, the
                            // template quantity becomes Sollmenge, and Menge is filled only when
                            // the setting is on; e.g. menge 3 gives Sollmenge 3 and Menge 3 with
                            // the setting, and otherwise Menge keeps its MatArt default. Other
                            // types copy the quantity into Menge.
                            if (vorlageDok.DokTyp == DokumentTyp.KDMat)
                            {
                                posNeu.Sollmenge = artikel.Menge;
                                if (sofortVerbaut)
                                    posNeu.Menge = posNeu.Sollmenge;
                                posNeu.Lagerkennzeichen = 1;
                            }
                            else
                            {
                                posNeu.Menge = artikel.Menge;
                            }

                            dbContext.Add(posNeu);

                        }


                    }

                    // Template positions and copied positions are written together in this one
                    // save.
                    await dbContext.SaveChangesAsync();

                }
            }

            // The list is reloaded only when positions were copied, which also recomputes the
            // button visibility.
            if (uebernehmen)
            {
                ListeAktualisieren();
            }
            return "";
        }

        /// <summary>
        /// Row wrapper for the list view. Replacing Artikel raises a change for it, and toggling
        /// Aufgeklappt also raises Background so that bound colours refresh.
        /// </summary>
        public class MatlisteItem : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private MatArt _Artikel;
            public MatArt Artikel
            {
                get { return _Artikel; }
                set { _Artikel = value; NotifyPropertyChanged("Artikel"); }
            }

            private bool _Aufgeklappt;
            public bool Aufgeklappt
            {
                get { return _Aufgeklappt; }
                set { _Aufgeklappt = value; NotifyPropertyChanged("Aufgeklappt"); NotifyPropertyChanged("Background"); }
            }

            /// <summary>
            /// The colour is looked up in the application resources on every read, so nothing is
            /// cached per item.
            /// </summary>
            public Color Background
            {
                get
                {
                    if (!Aufgeklappt)
                        return (Color)Application.Current.Resources["BackgroundColorFrame"];
                    else
                        return (Color)Application.Current.Resources["SelectedBackgroundGreyFont"];
                }
            }
        }
    }
}
