/*
 * Drives the execution screen of a customer-service order (Auftrag), building on
 * KDDetailsViewModel. Every label, visibility and enabled property is recomputed on each get by
 * reading Auftrag and querying SqliteDB or MatDokument again, so the view sees current data
 * whenever a property is announced. Commands open popups and pages. After a popup action,
 * signature callback or material event changes data, the view model raises NotifyPropertyChanged
 * for each dependent property so the bound view re-reads it. Closing the order runs
 * GetMissingMessage first, then a chain of confirmation steps that each take a continuation,
 * before AbschlussOverlay opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PrisaRo.Data;
using PrisaRo.Data.Database;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using PrisaRo.Modules.Kundendienst.Abschluss;
using PrisaRo.Modules.Kundendienst.Details;
using PrisaRo.Modules.Kundendienst.LeistungDetails;
using PrisaRo.Modules.Kundendienst.LeistungListe;
using PrisaRo.Modules.Leistung.Zusammenfassung;
using PrisaRo.Modules.Material;
using PrisaRo.Modules.ModuleSelection;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Stempeluhr;
using PrisaRo.Modules.Unterschrift;
using PrisaRo.Modules.Checkliste;
using PrisaRo.Overlays;
using Xamarin.Forms;
using PrisaRo.Modules.Dokumente;
using FFImageLoading.Forms;

namespace PrisaRo.Modules.Kundendienst.Ausfuehrung
{
    public class KDAusfuehrungViewModel : KDDetailsViewModel
    {
        #region Properties

        #region Checkliste

        /// <summary>
        /// Recomputed on every get through Models.Checkliste.GetAnzahlChecklistenByAuftrag; the
        /// entry is enabled as soon as that count is at least one.
        /// </summary>
        public bool IsChecklisteEnabled => Models.Checkliste.GetAnzahlChecklistenByAuftrag(Auftrag) > 0;

        #endregion

        #region Abschlusscheckliste

        /// <summary>
        /// Both conditions must hold: at least one closing checklist row exists, and the
        /// LabelVersion check passes. A new SqliteDB context is opened and disposed on each get.
        /// </summary>
        public bool IsAbschlusschecklisteVisible
        {
            get
            {
                using (var db = new SqliteDB())
                {
                    // Rows with KdAuftragId 0 are counted together with rows bound to this order's
                    // LabelId, so the entry can be visible before the order has a checklist of its
                    // own.
                    var count = db.Checklisten.Where(c => c.Art == KDCheck.ChecklisteArt.KDABSCHLUSS && (c.KdAuftragId == 0 || c.KdAuftragId == Auftrag.LabelId)).Count();
                    return count > 0 && LabelVersion.IsSolriraVersionRequirementFulfilled(5, 97, new DateTime(2022, 5, 10));
                }
            }
        }

        /// <summary>
        /// Unlike the visibility check, this counts only rows bound to this order. A visible entry
        /// can therefore read "anlegen" when only KdAuftragId 0 rows exist. Example: sealed with 0
        /// rows gives the "Keine" text, unsealed with 0 gives "anlegen", 1 gives "1 Eintrag
        /// vorhanden", 3 gives "3 Einträge vorhanden".
        /// </summary>
        public string AbschlusschecklisteText
        {
            get
            {
                using (var db = new SqliteDB())
                {
                    var count = db.Checklisten.Where(c => c.Art == KDCheck.ChecklisteArt.KDABSCHLUSS && c.KdAuftragId == Auftrag.LabelId).Count();
                    // The sealed check comes first so a sealed order with no entries never offers
                    // to create one.
                    if (count == 0 && Auftrag.IsSealed)
                    {
                        return "Keine Abschluss-Checkliste vorhanden";
                    }

                    if (count == 0)
                    {
                        return "Abschluss-Checkliste anlegen";
                    }

                    return count.ToString() + (count == 1 ? " Eintrag vorhanden" : " Einträge vorhanden");
                }
            }
        }

        /// <summary>
        /// An unsealed order always enables the entry. Once sealed, the entry is enabled only if at
        /// least one order-bound closing checklist row exists, which matches the "Keine
        /// Abschluss-Checkliste" text shown otherwise.
        /// </summary>
        public bool IsAbschlusschecklisteEnabled
        {
            get
            {
                using (var db = new SqliteDB())
                {
                    return !Auftrag.IsSealed || db.Checklisten.Where(c => c.Art == KDCheck.ChecklisteArt.KDABSCHLUSS && c.KdAuftragId == Auftrag.LabelId).Count() > 0;
                }
            }
        }

        #endregion

        /// <summary>
        /// Groups this order's non-closing checklist rows by AnlageId and counts a group as
        /// finished when every tickable row is marked OK, NichtOK or Korrigiert. Example: rows for
        /// AnlageId 7 that are all ticked and rows for AnlageId 9 with one unticked row give "2
        /// Checklisten vorhanden", a line break, then "1 Checkliste fertig".
        /// </summary>
        public string ChecklisteText
        {
            get
            {
                List<KDCheck> checkListen;
                // The rows are materialised with ToList inside the using block, so all later
                // filtering runs in memory after the context is disposed.
                using (var db = new SqliteDB())
                {
                    checkListen = db.Checklisten.Where(c => c.KdAuftragId == Auftrag.LabelId && c.Art != KDCheck.ChecklisteArt.KDABSCHLUSS).ToList();
                }

                if (checkListen.Count == 0)
                    return "Keine Checkliste hinterlegt";

                // One entry per distinct AnlageId; its count is the number of checklists reported.
                var anlageLabelIdList = checkListen
                    .DistinctBy(c => c.AnlageId)
                    .Select(c => c.AnlageId)
                    .ToList();
                var numberOfCheckListen = anlageLabelIdList.Count;
                if (numberOfCheckListen == 0)
                    return "Keine Checklisten hinterlegt";

                var finishedCheckListen = 0;

                foreach (var anlageLabelId in anlageLabelIdList)
                {
                    // Only rows with IsAnkreuzbar take part in the finished test.
                    var checkResults = checkListen
                        .Where(c => c.AnlageId == anlageLabelId)
                        .ToList()
                        .Where(c => c.IsAnkreuzbar);

                    // All returns true on an empty sequence, so a group without any tickable rows
                    // counts as finished.
                    if(checkResults.All(c => c.OK || c.NichtOK || c.Korrigiert))
                    {
                        finishedCheckListen++;
                    }
                }

                string resultText;

                if (numberOfCheckListen == 1)
                    resultText = "1 Checkliste vorhanden";
                else
                    resultText = $"{numberOfCheckListen} Checklisten vorhanden";

                // Puts the finished count on a second line under the total.
                resultText += Environment.NewLine;

                if (finishedCheckListen == 1)
                    resultText += "1 Checkliste fertig";
                else
                    resultText += $"{finishedCheckListen} Checklisten fertig";
                
                return resultText;
            }
        }

        /// <summary>
        /// Adding services is only offered while the order is not sealed;
        /// DeleteKundenunterschriftCommand and OnKundenUnterschriftFertig re-announce this
        /// property.
        /// </summary>
        public bool IsAddLeistungVisible => !Auftrag.IsSealed;

        public bool IsMaterialerfassungVisible => KundendienstFeatures.ShowMaterialerfassung.IsSet();

        /// <summary>
        /// An existing technician signature keeps the entry visible even when the
        /// ShowTechnikerUnterschrift feature is not set.
        /// </summary>
        public bool IsUnterschriftTechnikerVisible => GlobalFeatures.ShowTechnikerUnterschrift.IsSet() || Auftrag.UnterschriftTechniker != null;

        /// <summary>
        /// The checks run in order. An existing signature enables the entry before the status
        /// checks, so it stays enabled on finished orders. Without a signature, status Erledigt or
        /// higher, or IsHochladbar equal to 1, disables it.
        /// </summary>
        public bool IsUnterschriftTechnikerEnabled
        {
            get
            {
                if (Auftrag.UnterschriftTechniker != null)
                {
                    return true;
                }

                if (Auftrag.Statusnummer >= Statusnummern.Erledigt)
                {
                    return false;
                }

                if (Auftrag.IsHochladbar == 1)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// An existing customer signature is always shown, whatever the LMOption setting.
        /// </summary>
        public bool IsUnterschriftKundeVisible
        {
            get
            {
                if (Auftrag.UnterschriftKunde != null)
                {
                    return true;
                }

                return Auftrag.LMOption.KundenunterschriftAnbieten;
            }
        }

        /// <summary>
        /// An existing signature keeps the entry enabled. Without one, a sealed order blocks a new
        /// signature, and otherwise LMOption.KundenunterschriftAnbieten decides.
        /// </summary>
        public bool IsUnterschriftKundeEnabled
        {
            get
            {
                if (Auftrag.UnterschriftKunde != null)
                {
                    return true;
                }

                if (Auftrag.IsSealed)
                {
                    return false;
                }

                return Auftrag.LMOption.KundenunterschriftAnbieten;
            }
        }

        /// <summary>
        /// The trash icon needs all of these: a signature exists, IsHochladbar is not 1, status is
        /// below Erledigt, and UploadStatus is still Outstanding. Any other state hides it.
        /// </summary>
        public bool IsUnterschriftKundeMuelleimerVisible
        {
            get
            {
                if (Auftrag.UnterschriftKunde == null)
                {
                    return false;
                }

                if (Auftrag.IsHochladbar == 1)
                {
                    return false;
                }

                if (Auftrag.Statusnummer >= Statusnummern.Erledigt)
                {
                    return false;
                }

                if (Auftrag.UnterschriftKunde.UploadStatus != SignatureUploadStatus.Outstanding)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Used once the status is Erledigt or higher. The order's own material document wins.
        /// Without one, the template found by MatLabelId is counted, with articles whose Menge is
        /// above 0 treated as installed, and no planned line is added.
        /// </summary>
        private string GetMaterialtextGivenOrderIsFinished()
        {
            var materialDocumentApp = MatDokument.GetOwnDokumentByKdLabelId(Auftrag.LabelId);
            if (materialDocumentApp == null)
            {
                var materialDocumentVorlageVormMaterialabschluss = MatDokument.GetFromDbByLabelId(Auftrag.MatLabelId);
                if (materialDocumentVorlageVormMaterialabschluss == null)
                {
                    return "0 Positionen verbaut";
                }

                return materialDocumentVorlageVormMaterialabschluss.GetArtikel().Count(a => a.Menge > 0).ToString()
                    + " Positionen verbaut";
            }
            return GetMaterialtextGivenUserSideDocumentExists(materialDocumentApp);
        }

        /// <summary>
        /// Three cases. A finished order goes to GetMaterialtextGivenOrderIsFinished. An existing
        /// own document goes to GetMaterialtextGivenUserSideDocumentExists. Otherwise the text
        /// reads "0 Positionen verbaut" and the planned count comes from the template. Example: a
        /// template with 3 articles, one with Menge 0, gives "0 Positionen verbaut", a line break,
        /// then "3 Positionen geplant (1 ohne Menge)".
        /// </summary>
        public string MaterialText
        {
            get
            {
                if (Auftrag.Statusnummer >= Statusnummern.Erledigt)
                {
                    return GetMaterialtextGivenOrderIsFinished();
                }

                var materialDocumentApp = MatDokument.GetOwnDokumentByKdLabelId(Auftrag.LabelId);
                if (materialDocumentApp == null)
                {
                    var materialtext = "0 Positionen verbaut";
                    // MatLabelId 0 means no template reference, so zero planned positions are
                    // reported without a lookup.
                    if (Auftrag.MatLabelId == 0)
                    {
                        return materialtext + Environment.NewLine + "0 Positionen geplant";
                    }

                    var materialDocumentVorlage = MatDokument.GetFromDbByLabelId(Auftrag.MatLabelId);
                    // A reference that resolves to no document yields only the installed line,
                    // with no planned line.
                    if (materialDocumentVorlage == null)
                    {
                        return materialtext;
                    }

                    var allMaterialArten = materialDocumentVorlage.GetArtikel();
                    var count = allMaterialArten.Count;
                    // In the template, Menge is the planned quantity;
                    // EnsureMaterialDocumentCreated copies it into Sollmenge when it clones the
                    // template.
                    var sollmengeMissingCount = allMaterialArten.Count(a => a.Menge == 0);
                    materialtext += Environment.NewLine + $"{count} " + (count == 1 ? "Position" : "Positionen") + " geplant";
                    if (sollmengeMissingCount > 0)
                    {
                        materialtext += $" ({sollmengeMissingCount} ohne Menge)";
                    }

                    return materialtext;
                }

                return GetMaterialtextGivenUserSideDocumentExists(materialDocumentApp);
            }
        }

        /// <summary>
        /// For the own document, installed means Menge above 0, planned means Artikel1LabelId above
        /// 0, and "ohne Menge" means planned with Sollmenge 0. Example: articles (Menge 2,
        /// Artikel1LabelId 5, Sollmenge 2), (0, 8, 0) and (1, 0, 0) give "2 Positionen verbaut", a
        /// line break, then "2 Positionen geplant (1 ohne Menge)".
        /// </summary>
        private string GetMaterialtextGivenUserSideDocumentExists(MatDokument materialDocumentApp)
        {
            var allMaterialArten = materialDocumentApp.GetArtikel();
            var countMengeNonzero = allMaterialArten
                .Count(a => a.Menge > 0);
            var countVorlageArtikelinStandardlisteVorhanden = allMaterialArten
                .Count(a => a.Artikel1LabelId > 0);
            var countSollmengeMissing = allMaterialArten
                .Count(a => a.Artikel1LabelId > 0 && a.Sollmenge == 0);

            var materialtext = countMengeNonzero.ToString()
                + (countMengeNonzero == 1 ? " Position" : " Positionen") + " verbaut";
            materialtext += Environment.NewLine + countVorlageArtikelinStandardlisteVorhanden.ToString()
                + (countVorlageArtikelinStandardlisteVorhanden == 1 ? " Position" : " Positionen") + " geplant";
            if (countSollmengeMissing > 0)
            {
                materialtext += $" ({countSollmengeMissing} ohne Menge)";
            }

            return materialtext;
        }

        /// <summary>
        /// Uses the singular for exactly one service, so 0 reads "0 Leistungen".
        /// </summary>
        public string LeistungserfassungText
        {
            get
            {
                return Auftrag.Leistungen.Count.ToString()
                    + (Auftrag.Leistungen.Count == 1 ? " Leistung" : " Leistungen");
            }
        }

        /// <summary>
        /// Returns an empty string when there is no signature, so the label shows nothing.
        /// </summary>
        public string UnterschriftTechnikerText
        {
            get
            {
                if (Auftrag.UnterschriftTechniker != null)
                {
                    return "Unterschrift vorhanden";
                }

                return "";
            }
        }

        /// <summary>
        /// The string file name converts implicitly to a Xamarin.Forms ImageSource. The check icon
        /// appears once a non-blank customer name is stored on the signature; otherwise the pencil
        /// icon prompts for one.
        /// </summary>
        public ImageSource UnterschriftKundeTextIcon
        {
            get
            {
                if (Auftrag.UnterschriftKunde != null && !string.IsNullOrWhiteSpace(Auftrag.UnterschriftKunde.Text))
                {
                    return "abc_check.png";
                }

                return "abc_pencil.png";
            }
        }

        /// <summary>
        /// Text holds the name entered through EnterKundenunterschriftCommand. A blank name falls
        /// back to the plain "Unterschrift vorhanden".
        /// </summary>
        public string UnterschriftKundeText
        {
            get
            {
                if (Auftrag.UnterschriftKunde != null)
                {
                    if (!string.IsNullOrWhiteSpace(Auftrag.UnterschriftKunde.Text))
                    {
                        return "Unterschrieben von " + Auftrag.UnterschriftKunde.Text;
                    }

                    return "Unterschrift vorhanden";
                }

                return "";
            }
        }

        /// <summary>
        /// Same conditions as the trash icon plus the LabelVersion check. All must pass, and they
        /// are tested in order so the version check runs even without a signature.
        /// </summary>
        public bool IsKundennameButtonVisible
        {
            get
            {
                if (!LabelVersion.IsSolriraVersionRequirementFulfilled(5, 97, new DateTime(2022, 3, 18)))
                {
                    return false;
                }

                if (Auftrag.UnterschriftKunde == null)
                {
                    return false;
                }

                if (Auftrag.IsHochladbar == 1)
                {
                    return false;
                }

                if (Auftrag.Statusnummer >= Statusnummern.Erledigt)
                {
                    return false;
                }

                return Auftrag.UnterschriftKunde.UploadStatus == SignatureUploadStatus.Outstanding;
            }
        }

        /// <summary>
        /// Returns "1" when any office note is stored and an empty string otherwise; this is never
        /// a count of notes.
        /// </summary>
        public string BueroinfoHinterlegtText
        {
            get
            {
                if (!string.IsNullOrEmpty(Auftrag.Bueroinfo))
                {
                    return "1";
                }

                return "";
            }
        }

        /// <summary>
        /// A temporary Uploader built with null is disposed after counting the results of
        /// GetFertigeLeistungen for this LabelId and 0. With no Auftrag the count is 0.
        /// UploadLeistungenCommand re-announces this after each run.
        /// </summary>
        public int NumberUploadableLeistungen
        {
            get
            {
                using (var uploader = new Uploader(null))
                {
                    if (Auftrag != null)
                    {
                        return uploader.GetFertigeLeistungen(Auftrag.LabelId, 0).Count;
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// A new Command is built on every get. Deletion is refused when there is no signature, and
        /// also when UploadStatus is Done or Failed. Otherwise a confirmation popup runs the
        /// deletion, and only its "Ja" action changes data.
        /// </summary>
        public ICommand DeleteKundenunterschriftCommand
        {
            get
            {
                return new Command(() =>
                {
                    if (Auftrag.UnterschriftKunde == null)
                    {
                        // The trash icon may be stale here, so its visibility is re-announced and
                        // the view hides it.
                        Popup.Show(text: "Kundenunterschrift ist nicht zugeordnet.");
                        NotifyPropertyChanged(nameof(IsUnterschriftKundeMuelleimerVisible));
                        return;
                    }

                    if (Auftrag.UnterschriftKunde.UploadStatus == SignatureUploadStatus.Done)
                    {
                        Popup.Show(text: "Die Kundenunterschrift kann nicht mehr gelöscht werden, da sie bereits hochgeladen wurde.");
                        return;
                    }

                    if(Auftrag.UnterschriftKunde.UploadStatus == SignatureUploadStatus.Failed)
                    {
                        // Failed is treated like Done because the upload may already have reached
                        // the server.
                        Popup.Show(text: "Die Kundenunterschrift kann nicht mehr gelöscht werden, da sie bereits hochgeladen sein könnte.");
                        return;
                    }

                    Popup.Show(text: "Sind Sie sicher, dass die Kundenunterschrift unwiderruflich gelöscht werden soll?",
                               title: "Kundenunterschrift löschen",
                               buttonText: "Ja",
                               action: () =>
                                {
                                    // Everything announced after this reads the customer signature
                                    // or the sealed state, so each of these bindings is refreshed
                                    // once the signature is gone.
                                    Auftrag.DeleteUnterschriftKunde();

                                    NotifyPropertyChanged(nameof(IsUnterschriftKundeVisible));
                                    NotifyPropertyChanged(nameof(IsUnterschriftKundeMuelleimerVisible));
                                    NotifyPropertyChanged(nameof(UnterschriftKundeText));
                                    NotifyPropertyChanged(nameof(UnterschriftKundeTextIcon));
                                    NotifyPropertyChanged(nameof(IsAddLeistungVisible));
                                    // _IsSealedHinweisText is set to null before
                                    // IsSealedHinweisText is announced, so the next read of that
                                    // property starts from null.
                                    _IsSealedHinweisText = null;
                                    NotifyPropertyChanged(nameof(IsSealedHinweisText));
                                    NotifyPropertyChanged(nameof(IsKundennameButtonVisible));
                                    NotifyPropertyChanged(nameof(IsAbschlusschecklisteEnabled));
                                    NotifyPropertyChanged(nameof(AbschlusschecklisteText));
                                },
                               cancelText: "Nein");
                });
            }
        }

        /// <summary>
        /// Applies the same guards as IsKundennameButtonVisible, except the version check, and
        /// gives each a specific message, so a stale button still cannot change a closed or
        /// uploaded signature. The entry popup is prefilled with the current name.
        /// </summary>
        public ICommand EnterKundenunterschriftCommand
        {
            get
            {
                return new Command(() =>
                {
                    if (Auftrag.UnterschriftKunde == null)
                    {
                        Popup.Show(text: "Der Kundenname kann erst hinterlegt werden, wenn die Kundenunterschrift geleistet wurde.");
                        return;
                    }

                    if (Auftrag.IsHochladbar == 1)
                    {
                        Popup.Show(text: "Der Kundenname kann nicht hinterlegt werden, da der Auftrag bereits von Ihnen abgeschlossen wurde.");
                        return;
                    }

                    if (Auftrag.Statusnummer >= Statusnummern.Erledigt)
                    {
                        Popup.Show(text: "Der Kundenname kann nicht hinterlegt werden, da der Auftrag bereits erledigt ist.");
                        return;
                    }

                    if (Auftrag.UnterschriftKunde.UploadStatus == SignatureUploadStatus.Done)
                    {
                        Popup.Show(text: "Der Kundenname kann nicht mehr hinterlegt werden, da die Unterschrift bereits hochgeladen ist.");
                        return;
                    }

                    if (Auftrag.UnterschriftKunde.UploadStatus == SignatureUploadStatus.Failed)
                    {
                        Popup.Show(text: "Der Kundenname kann nicht mehr hinterlegt werden, da die Unterschrift bereits versucht wurde hochzuladen.");
                        return;
                    }

                    Popup.Show(text: "",
                               title: "Kundenname",
                               buttonText: "Übernehmen",
                               cancelText: "Abbrechen",
                               hasEntry: true,
                               entryText: Auftrag.UnterschriftKunde.Text,
                               action: (string result) =>
                                {
                                    // The result is stored as entered and saved through the
                                    // signature's own SaveToDb. A blank result makes the texts
                                    // fall back to "Unterschrift vorhanden" and the pencil icon.
                                    Auftrag.UnterschriftKunde.Text = result;
                                    Auftrag.UnterschriftKunde.SaveToDb();

                                    NotifyPropertyChanged(nameof(UnterschriftKundeText));
                                    NotifyPropertyChanged(nameof(UnterschriftKundeTextIcon));
                                });
                });
            }
        }

        /// <summary>
        /// The loading overlay is shown before the upload and faded out before the Uploader is
        /// disposed. The collected messages are then joined, each followed by two line breaks; for
        /// example ["A", "B"] becomes "A", blank line, "B", blank line. The uploadable count is
        /// refreshed even after errors.
        /// </summary>
        public ICommand UploadLeistungenCommand
        {
            get
            {
                return new Command(async () =>
                {
                    List<string> errorMessages;
                    using (var uploader = new Uploader(null))
                    {
                        await uploader.LoadingOverlay.Show();
                        if (Auftrag != null)
                        {
                            errorMessages = await uploader.UploadLeistungen(Auftrag.LabelId, 0, false);
                        }
                        else
                        {
                            // Without an Auftrag nothing is uploaded, and this single message goes
                            // down the normal error path.
                            errorMessages = new List<string>
                            {
                                "Die Leistungen konnten nicht zugeordnet werden."
                            };
                        }

                        await uploader.LoadingOverlay.FadeOutAndPop();
                    }

                    if (errorMessages.Count > 0)
                    {
                        Popup.Show(errorMessages.Aggregate("", (result, entry) => result + entry + Environment.NewLine + Environment.NewLine));
                    }

                    NotifyPropertyChanged(nameof(NumberUploadableLeistungen));
                });
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The order and collector go to KDDetailsViewModel with false as the second argument. Back
        /// navigation and the home button both go through ShowLeavePopup, so leaving an order that
        /// is still open always asks first.
        /// </summary>
        public KDAusfuehrungViewModel(string previousPageTitle,
                                      KDAuftr auftrag,
                                      KdDocumentCollector documentCollector,
                                      KDAuftraegeDelegate kdAuftraegeDelegate = null)
            : base(auftrag, false, documentCollector, kdAuftraegeDelegate)
        {
            PreviousPageTitle = previousPageTitle;
            PageTitle = "Ausführung";

            NavigateBackCommand = new Command(() =>
            {
                ShowLeavePopup(async () =>
                {
                    await ModulePage.PopAsync();
                });
            });

            HomebuttonAction = () =>
            {
                ShowLeavePopup(() =>
                {
                    // Replaces the whole MainPage with a fresh ModuleNavigationPage, which drops
                    // the current navigation stack rather than popping it.
                    Application.Current.MainPage = new ModuleNavigationPage(new ModuleSelectionPage(""));
                });
            };
        }

        /// <summary>
        /// When IsHochladbar is 1 or the status is Erledigt or higher, leaveAction runs at once.
        /// Otherwise it runs only if the user picks "Ja"; "Abbrechen" leaves the user on the page.
        /// </summary>
        private void ShowLeavePopup(Action leaveAction)
        {
            if (Auftrag.IsHochladbar == 1 || Auftrag.Statusnummer >= Statusnummern.Erledigt)
            {
                leaveAction();
                return;
            }

            Popup.Show(            
                text: "Sie haben den Auftrag noch nicht abgeschlossen. Wollen Sie die Ausführung dennoch verlassen?",
                title: "Ausführung verlassen",
                buttonText: "Ja",
                action: leaveAction,
                cancelText: "Abbrechen");
        }

        /// <summary>
        /// The home button is always shown on this screen, regardless of the order's state.
        /// </summary>
        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        /// <summary>
        /// Mirrors the first two guards of ShowAbschlussOverlayCommand, so the entry is hidden in
        /// exactly the cases where the command would refuse.
        /// </summary>
        public bool IsAbschlussVisible
        {
            get
            {
                if (Auftrag.IsHochladbar == 1)
                    return false;

                if (Auftrag.Statusnummer >= Statusnummern.Erledigt)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Order of checks: already closed by the user, already erledigt, then GetMissingMessage as
        /// a hard block. A customer signature or an AbschlussStatus other than Offen opens the
        /// overlay directly. Otherwise the confirmation chain runs first.
        /// </summary>
        public ICommand ShowAbschlussOverlayCommand
        {
            get
            {
                return new Command(() =>
                {
                    if (Auftrag.IsHochladbar == 1)
                    {
                        Popup.Show(text: "Sie haben den Auftrag bereits abgeschlossen.");
                        return;
                    }

                    if (Auftrag.Statusnummer >= Statusnummern.Erledigt)
                    {
                        Popup.Show(text: "Der Auftrag ist bereits erledigt.");
                        return;
                    }

                    var missingMessage = GetMissingMessage();
                    if (!string.IsNullOrEmpty(missingMessage))
                    {
                        Popup.Show(text: missingMessage);

                        return;
                    }

                    if (Auftrag.UnterschriftKunde != null || (Auftrag.AbschlussStatus != KDAuftr.AbschlussStati.Offen))
                    {
                        AbschlussOverlay.Show(Auftrag, KdAuftraegeDelegate);
                    }
                    else
                    {
                        // Each step either calls its continuation at once or only from its "Ja"
                        // button, so "Abbrechen" at any step stops the chain. Example: no services
                        // and unconfirmed material show two popups in a row before the signature
                        // check.
                        CheckUnfinishedServices(() => CheckUnusedMaterial(() => CheckMissingCustomerSignature(() => AbschlussOverlay.Show(Auftrag, KdAuftraegeDelegate))));
                    }
                });
            }
        }

        private void CheckUnfinishedServices(Action continueAction)
        {
            // Count <= 0 covers the empty list; an order with services skips the question.
            if (Auftrag.Leistungen.Count <= 0)
            {
                Popup.Show(text: "Soll der Auftrag ohne Leistungen abgeschlossen werden?",
                           title: "Keine Leistung",
                           buttonText: "Ja",
                           action: () => continueAction(),
                           cancelText: "Abbrechen");
            }
            else
            {
                continueAction();
            }
        }
        
        /// <summary>
        /// GetKdMatUnverbautMessage returns an empty string when there is nothing to warn about;
        /// any other text becomes the question, with " Trotzdem fortfahren?" appended.
        /// </summary>
        private void CheckUnusedMaterial(Action continueAction)
        {
            var message = GetKdMatUnverbautMessage();
            if (message != "")
            {
                Popup.Show(text: message + " Trotzdem fortfahren?",
                           title: "Unverbautes Material",
                           buttonText: "Ja",
                           action: () => continueAction(),
                           cancelText: "Abbrechen");
            }
            else
            {
                continueAction();
            }
        }

        private void CheckMissingCustomerSignature(Action continueAction)
        {
            // The question appears only when a customer signature is offered for this order, none
            // exists, and the HinweisFehlendeKundenunterschrift feature is set.
            if (Auftrag.LMOption.KundenunterschriftAnbieten
                && Auftrag.UnterschriftKunde == null
                && GlobalFeatures.HinweisFehlendeKundenunterschrift.IsSet())
            {
                Popup.Show(text: "Soll der Auftrag ohne Kundenunterschrift abgeschlossen werden?",
                           title: "Keine Kundenunterschrift",
                           buttonText: "Ja",
                           action: () => continueAction(),
                           cancelText: "Abbrechen");
            }
            else
            {
                continueAction();
            }
        }

        public ICommand ShowLeistungListeCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await ModulePage.PushAsync(new LeistungListePage(PageTitle, Auftrag));
                });
            }
        }

        public ICommand AddLeistungCommand
        {
            get
            {
                // The project check and the opening of the service details are left to
                // LeistungDetailsPage.PruefeProjektAddLeistungAndShowLeistungDetails.
                return new Command(async () => await LeistungDetailsPage.PruefeProjektAddLeistungAndShowLeistungDetails(Auftrag, Auftrag.Projekt, PageTitle));
            }
        }

        public ICommand ShowChecklisteCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // The page is built inside the factory passed to PushAsync. ChecklistenPage is
                    // chosen only when AnzChecklisten is above 1, and ChecklistePage otherwise,
                    // including for 0.
                    await ModulePage.PushAsync(() =>
                    {
                        if(Auftrag.AnzChecklisten > 1)
                        {
                            return new ChecklistenPage(PageTitle, Auftrag);
                        }
                        return new ChecklistePage(PageTitle, Auftrag);
                    });
                });
            }
        }

        public ICommand ShowAbschlusschecklisteCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // kdabschluss: true opens the same ChecklistePage for the closing checklist
                    // instead of the ordinary one.
                    await ModulePage.PushAsync(() => new ChecklistePage(PageTitle, Auftrag, kdabschluss: true));
                });
            }
        }

        /// <summary>
        /// Opens a multi-line editor prefilled with Bueroinfo. Saving writes to the local database
        /// at once; an upload offer follows only when the LabelVersion check passes.
        /// </summary>
        public ICommand ShowBueroInfoCommand
        {
            get
            {
                return new Command(() =>
                {
                    Popup.Show(text: "",
                               title: "Büroinfo",
                               buttonText: "Speichern",
                               cancelText: "Abbrechen",
                               hasEditor: true,
                               longText: Auftrag.Bueroinfo,
                               action: (string result) =>
                               {
                                    using (var db = new SqliteDB())
                                    {
                                        // Auftrag is attached to the fresh context before
                                        // Bueroinfo is assigned, so the change is made on a
                                        // tracked object and SaveChanges writes it.
                                        db.Attach(Auftrag);
                                        Auftrag.Bueroinfo = result;
                                        db.SaveChanges();
                                    }

                                    NotifyPropertyChanged(nameof(BueroinfoHinterlegtText));

                                    if (LabelVersion.IsSolriraVersionRequirementFulfilled(5, 97, new DateTime(2022, 5, 20)))
                                    {
                                        BueroinfoSofortHochladen();
                                    }
                                });
                });
            }
        }

        /// <summary>
        /// The request's values are Auftrag.LabelId as "lfdnr" and the just-saved Bueroinfo.
        /// PrepareRequestXml must be called before SendRequestAndValidateResponse on the shared
        /// RequestHandler.Instance. An empty error string means success and shows a toast; any
        /// other text is shown as a popup.
        /// </summary>
        private void BueroinfoSofortHochladen()
        {
            Popup.Show(text: "Möchten Sie die Büroinfo sofort hochladen?",
                buttonText: "Ja",
                action: async () =>
                {
                    IDictionary<string, string> paramDict = new Dictionary<string, string>
                    {
                        { "lfdnr", Auftrag.LabelId.ToString() },
                        { "bueroinfo", Auftrag.Bueroinfo }
                    };
                    RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.KdUpdate, paramDict);

                    string errorMessage = await RequestHandler.Instance.SendRequestAndValidateResponse(true);

                    if (errorMessage == "")
                    {
                        Toast.Show("Büroinfo erfolgreich übertragen");
                    }
                    else
                    {
                        Popup.Show(errorMessage);
                    }
                },
                cancelText: "Nein");
        }

        /// <summary>
        /// Guards run in order: a missing order, then LabelId 0. A sealed order can only open its
        /// existing own material document in KdMatPage; without one it shows the first matching
        /// reason. An unsealed order starts material capture, gated by the project status when a
        /// Projekt exists.
        /// </summary>
        public ICommand ShowMaterialCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (Auftrag == null)
                    {
                        Popup.Show(text: "Der Auftrag konnte nicht gefunden werden.");
                        return;
                    }

                    if (Auftrag.LabelId == 0)
                    {
                        Popup.Show(text: "Der Auftrag ist Solrira unbekannt.");
                        return;
                    }

                    if (Auftrag.IsSealed)
                    {
                        var materialDocumentApp = MatDokument.GetOwnDokumentByKdLabelId(Auftrag.LabelId);
                        if (materialDocumentApp == null)
                        {
                            if (Auftrag.IsHochladbar == 1)
                            {
                                Popup.Show(text: "Der Auftrag wurde ohne Material abgeschlossen.");
                                return;
                            }

                            if (Auftrag.Statusnummer >= Statusnummern.Erledigt)
                            {
                                Popup.Show(text: "Es kann kein zusätzliches Material mehr erfasst werden, da der Auftrag bereits erledigt ist.");
                                return;
                            }

                            // On a sealed order without its own document, a customer signature
                            // blocks any new material capture.
                            if (Auftrag.UnterschriftKunde != null)
                            {
                                Popup.Show(text: "Es kann kein zusätzliches Material mehr erfasst werden, da der Kunde bereits unterschrieben hat.");
                                return;
                            }

                            Popup.Show(text: "Es ist kein Material hinterlegt.");
                            return;
                        }

                        await ModulePage.PushAsync(new KdMatPage(materialDocumentApp.Id));
                    }
                    else
                    {
                        if (Auftrag.Projekt == null)
                        {
                            await MatStart();
                        }
                        else
                        {
                            var pruefergebnis = Auftrag.Projekt.StatusPruefen();

                            // StatusPruefen returns a pair: Item1 selects the case, and Item2
                            // holds the text shown to the user. Stop only informs. Warnung lets
                            // the user continue through MatStart, and OK continues without asking.
                            switch (pruefergebnis.Item1)
                            {
                                case Projekt.StatusPruefergebnis.OK:
                                    await MatStart();
                                    break;
                                case Projekt.StatusPruefergebnis.Stop:
                                    Popup.Show(text: pruefergebnis.Item2, title: "Projektstatus");
                                    break;
                                case Projekt.StatusPruefergebnis.Warnung:
                                    Popup.Show(text: pruefergebnis.Item2 + "Trotzdem weiter (Status ignorieren)?",
                                               title: "Projektstatus",
                                               buttonText: "Trotzdem weiter (ignorieren)",
                                               action: async () =>
                                                {
                                                    await MatStart();
                                                },
                                               cancelText: "Nein");

                                    break;
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// The document must exist before GetOrCreateDokumentForAuftrag runs, so that call finds
        /// the copy prepared from the template. Both the finish and the back event trigger
        /// OnMaterialChanged, so the summary is re-read however the list page is left.
        /// </summary>
        private async Task<bool> MatStart()
        {
            EnsureMaterialDocumentCreated();

            var materialDokument = MatDokument.GetOrCreateDokumentForAuftrag(Auftrag);

            var materialListePage = new MatListeModel(PageTitle)
            {
                MaterialDokument = materialDokument
            };
            materialListePage.ListeAktualisieren();

            var matListePage = new MatListePage(materialListePage);
            matListePage.ViewModel.OnFertigClicked += OnMaterialChanged;
            matListePage.ViewModel.OnBackClicked += OnMaterialChanged;
            await ModulePage.PushAsync(matListePage);

            return true;
        }

        /// <summary>
        /// Refreshes the two bindings whose values depend on the own material document.
        /// </summary>
        private void OnMaterialChanged()
        {
            NotifyPropertyChanged(nameof(MaterialText));
            NotifyPropertyChanged(nameof(IsMaterialOrphaned));
        }

        /// <summary>
        /// True only when all of these hold: the status is Erledigt or higher, IsHochladbar is not
        /// 1, and an own material document exists with at least one article.
        /// </summary>
        public bool IsMaterialOrphaned
        {
            get
            {
                if (Auftrag.Statusnummer < Statusnummern.Erledigt)
                {
                    return false;
                }

                if (Auftrag.IsHochladbar == 1)
                {
                    return false;
                }

                var materialDocument = MatDokument.GetOwnDokumentByKdLabelId(Auftrag.LabelId);
                if (materialDocument == null)
                {
                    return false;
                }

                if (materialDocument.GetArtikel().Count == 0)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The overlay instance is passed into UploadMaterial. IsMaterialOrphaned is re-announced
        /// before the overlay fades, and any error text is shown after it has gone.
        /// </summary>
        public ICommand UploadMaterialCommand
        {
            get
            {
                return new Command(() =>
                {
                    Popup.Show(text: "Soll das Material hochgeladen werden? Das hinterlegte Material im Büro wird durch diesen Vorgang ersetzt. " +
                                     "Sprechen Sie sich ggf. mit dem Büro ab.",
                        title: "Material hochladen",
                        buttonText: "Ja, Hochladen",
                        action: async () =>
                        {
                            LoadingOverlay loadingOverlay = new LoadingOverlay();
                            await loadingOverlay.Show();
                            var errorMessage = await Auftrag.UploadMaterial(loadingOverlay);
                            NotifyPropertyChanged(nameof(IsMaterialOrphaned));
                            await loadingOverlay.FadeOutAndPop();
                            if (!string.IsNullOrEmpty(errorMessage))
                            {
                                Popup.Show(text: errorMessage);
                            }
                        },
                        cancelText: "Abbrechen");
                });
            }
        }

        /// <summary>
        /// The existence checks run inside the confirm action, so they see the state at the moment
        /// "Ja, Löschen" is pressed. Only a document that still has articles is deleted.
        /// </summary>
        public ICommand DeleteMaterialCommand
        {
            get
            {
                return new Command(() =>
                {
                    Popup.Show(text: "Soll das Material gelöscht werden? Das hinterlegte Material im Büro bleibt dadurch unverändert.",
                        title: "Material löschen",
                        buttonText: "Ja, Löschen",
                        action: async () =>
                        {
                            var materialDocument = MatDokument.GetOwnDokumentByKdLabelId(Auftrag.LabelId);
                            if (materialDocument == null)
                            {
                                Popup.Show(text: "Das Material-Dokument wurde bereits gelöscht.");
                                return;
                            }
                            if (materialDocument.GetArtikel().Count == 0)
                            {
                                Popup.Show(text: "Die Artikel wurden bereits gelöscht.");
                                return;
                            }
                            materialDocument.Delete();
                            NotifyPropertyChanged(nameof(IsMaterialOrphaned));
                            NotifyPropertyChanged(nameof(MaterialText));
                        },
                        cancelText: "Abbrechen");
                });
            }
        }

        /// <summary>
        /// Does nothing if the order already has its own material document. Otherwise it clones the
        /// template from GetVorlageDokumentFromDb(0, LabelId), or creates an empty document through
        /// CreateKdMaterialDocument when there is no template. Both bindings are re-announced only
        /// when a document was prepared here.
        /// </summary>
        private void EnsureMaterialDocumentCreated()
        {
            if (MatDokument.GetOwnDokumentByKdLabelId(Auftrag.LabelId) != null)
            {
                return;
            }

            var materialDokument = MatDokument.GetVorlageDokumentFromDb(0, Auftrag.LabelId);
            if (materialDokument != null)
            {
                // CloneToOwnDocument yields the order's own copy; only the copy's articles are
                // changed below, and the template keeps its quantities.
                var materialArten = materialDokument.CloneToOwnDocument().GetArtikel();

                if (materialArten.Count > 0)
                {
                    // A setting value of "1" keeps the planned quantity as already installed; any
                    // other value starts each article at 0. Example: template Menge 4 gives
                    // Sollmenge 4 and Menge 0, or Menge 4 when the setting is "1".
                    var materialSofortVerbaut = Einstellung.Lesen(Einstellung.Keys.MaterialSofortVerbaut) == "1";
                    using (var db = new SqliteDB())
                    {
                        foreach (var matArt in materialArten)
                        {
                            // Each article is attached before its fields change, so the single
                            // SaveChanges after the loop writes every change.
                            db.Attach(matArt);
                            matArt.Sollmenge = matArt.Menge;
                            if (!materialSofortVerbaut)
                            {
                                matArt.Menge = 0;
                            }
                            matArt.Lagerkennzeichen = 1;
                        }

                        db.SaveChanges();
                    }
                }
            }
            else
            {
                MatDokument.CreateKdMaterialDocument(Auftrag);
            }

            NotifyPropertyChanged(nameof(MaterialText));
            NotifyPropertyChanged(nameof(IsMaterialOrphaned));
        }

        public ICommand ShowUnterschriftTechnikerCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // "Mitarbeiter" is one of the two kontext values ShowUnterschrift accepts; it
                    // also becomes part of the page title.
                    await ShowUnterschrift("Mitarbeiter");
                });
            }
        }

        public ICommand ShowStempeluhrCommand
        {
            get
            {
                return new Command(async () => await ModulePage.PushAsync(new StempeluhrPage(PageTitle, Auftrag, true)));
            }
        }

        /// <summary>
        /// GetMissingMessage blocks first. An existing customer signature opens the signature page.
        /// An AbschlussStatus other than Offen goes straight to ZusammenfassungPage. Otherwise only
        /// the services and material checks run before the summary; the missing-signature check is
        /// left out on this path. OnKundenUnterschriftFertig is passed to the summary as its
        /// callback.
        /// </summary>
        public ICommand ShowAuftragsinformationenOrUnterschriftKundeCommand
        {
            get
            {
                return new Command(async () =>
                {
                    var missingMessage = GetMissingMessage();
                    // Comparing with "" is enough because GetMissingMessage returns an empty
                    // string, never null, when nothing is missing.
                    if (missingMessage != "")
                    {
                        Popup.Show(text: missingMessage);
                        return;
                    }

                    if (Auftrag.UnterschriftKunde != null)
                    {
                        await ShowUnterschrift("Kunde");
                    }
                    else if (Auftrag.AbschlussStatus != KDAuftr.AbschlussStati.Offen)
                    {
                        await ModulePage.PushAsync(new ZusammenfassungPage(PageTitle, Auftrag, OnKundenUnterschriftFertig));
                    }
                    else
                    {
                        CheckUnfinishedServices(() => CheckUnusedMaterial(async () => await ModulePage.PushAsync(new ZusammenfassungPage(PageTitle, Auftrag, OnKundenUnterschriftFertig))));
                    }
                });
            }
        }

        /// <summary>
        /// Returns an empty string when there is no warning. When the own document has articles,
        /// any article with Menge 0 produces a warning. When it has none, the warning appears only
        /// if a document for this order with Quelle 2 holds articles. Example: no own articles and
        /// three such articles gives the "kein Material erfasst" text.
        /// </summary>
        private string GetKdMatUnverbautMessage()
        {
            using (var db = new SqliteDB())
            {
                var aufmassDokument = MatDokument.GetOwnDokumentByKdLabelId(Auftrag.LabelId);

                var aufmassDokumentHasMaterialarten = false;
                List<MatArt> ownMatArten;
                if (aufmassDokument != null)
                {
                    // The articles are read through this method's own context by DokId, and not
                    // through GetArtikel.
                    ownMatArten = db.MatArtikel.Where(a => a.DokId == aufmassDokument.Id)
                        .ToList();
                    aufmassDokumentHasMaterialarten = ownMatArten.Count > 0;
                }
                else
                {
                    // An empty list keeps the later check false, so the code falls through to the
                    // Quelle 2 lookup.
                    ownMatArten = new List<MatArt>();
                }

                if (aufmassDokumentHasMaterialarten)
                {
                    var foundEmptyPosition = ownMatArten.FirstOrDefault(a => a.Menge == 0);
                    if (foundEmptyPosition != null)
                    {
                        return "Es gibt mindestens eine Materialposition mit der Menge 0.";
                    }
                    return "";
                }

                var vorlageDokument = db.MatDokumente.FirstOrDefault(d => d.KdAuftragId == Auftrag.LabelId && d.Quelle == 2);
                if (vorlageDokument == null)
                {
                    return "";
                }

                var matArten = db.MatArtikel.Where(a => a.DokId == vorlageDokument.Id)
                    .ToList();
                if (matArten.Count == 0)
                {
                    return "";
                }

                return "Sie haben kein Material erfasst, obwohl das Büro Material vorgegeben hat.";
            }
        }

        /// <summary>
        /// kontext picks the completion handler and the stored signature bytes to preload. Any
        /// value other than "Mitarbeiter" or "Kunde" returns false without opening a page. The
        /// handler is subscribed before the page is pushed, so it is in place when the user
        /// finishes.
        /// </summary>
        private async Task<bool> ShowUnterschrift(string kontext)
        {
            var declaredModel = new UnterschriftModel(PageTitle);
            byte[] bytes = null;

            switch (kontext)
            {
                case "Mitarbeiter":
                    declaredModel.UnterschriftFertig += OnTechnikerUnterschriftFertig;
                    if (Auftrag.UnterschriftTechniker != null)
                    {
                        bytes = Auftrag.UnterschriftTechniker.Bytes;
                    }

                    break;
                case "Kunde":
                    declaredModel.UnterschriftFertig += OnKundenUnterschriftFertig;
                    if (Auftrag.UnterschriftKunde != null)
                    {
                        bytes = Auftrag.UnterschriftKunde.Bytes;
                    }

                    break;
                default:
                    return false;
            }

            // Editierbar is always true here, including when existing bytes are loaded for
            // viewing.
            var updateParameters = new UnterschriftModel.UnterschriftParameters
            {
                PageTitle = "Unterschrift " + kontext,
                Unterschrift = bytes,
                Kontext = kontext,
                Editierbar = true
            };

            // UpdateModel receives the parameters and the function that pushes UnterschriftPage
            // with "ForceLandscape"; its result is returned to the caller.
            return await UpdateModel(declaredModel, updateParameters, async () =>
            {
                await ModulePage.PushAsync(new UnterschriftPage(declaredModel, "ForceLandscape"));
                return true;
            });
        }

        /// <summary>
        /// The previous signature object is disposed first. A new one built from the event bytes
        /// gets this order's LabelId and is saved. It is then assigned to Auftrag on a tracked
        /// context so the reference is stored. The three technician bindings are announced whether
        /// or not bytes produced a signature.
        /// </summary>
        public void OnTechnikerUnterschriftFertig(object sender, UnterschriftModel.UnterschriftEventArgs e)
        {
            if (Auftrag.UnterschriftTechniker != null)
            {
                Auftrag.UnterschriftTechniker.Dispose();
            }

            var unterschrift = Data.Database.Unterschrift.GetFromBytes(e.Unterschrift);
            if (unterschrift != null)
            {
                unterschrift.KdLabelId = Auftrag.LabelId;
                unterschrift.SaveToDb();
                using (var db = new SqliteDB())
                {
                    db.Attach(Auftrag);
                    Auftrag.UnterschriftTechniker = unterschrift;
                    db.SaveChanges();
                }
            }

            NotifyPropertyChanged(nameof(UnterschriftTechnikerText));
            NotifyPropertyChanged(nameof(IsUnterschriftTechnikerVisible));
            NotifyPropertyChanged(nameof(IsUnterschriftTechnikerEnabled));
        }

        /// <summary>
        /// Works like the technician handler, but announces many more properties, because the
        /// customer signature feeds the trash icon, the name button, add-service visibility, the
        /// closing checklist and the sealed hint.
        /// </summary>
        public void OnKundenUnterschriftFertig(object sender, UnterschriftModel.UnterschriftEventArgs e)
        {
            if (Auftrag.UnterschriftKunde != null)
            {
                Auftrag.UnterschriftKunde.Dispose();
            }

            var unterschrift = Data.Database.Unterschrift.GetFromBytes(e.Unterschrift);
            if (unterschrift != null)
            {
                unterschrift.KdLabelId = Auftrag.LabelId;
                unterschrift.SaveToDb();
                using (var db = new SqliteDB())
                {
                    db.Attach(Auftrag);
                    Auftrag.UnterschriftKunde = unterschrift;
                    db.SaveChanges();
                }
            }

            NotifyPropertyChanged(nameof(IsUnterschriftTechnikerEnabled));
            NotifyPropertyChanged(nameof(IsUnterschriftKundeVisible));
            NotifyPropertyChanged(nameof(IsUnterschriftKundeMuelleimerVisible));
            NotifyPropertyChanged(nameof(UnterschriftKundeText));
            NotifyPropertyChanged(nameof(UnterschriftKundeTextIcon));
            NotifyPropertyChanged(nameof(IsAddLeistungVisible));
            NotifyPropertyChanged(nameof(IsAbschlusschecklisteEnabled));
            // Set to null before IsSealedHinweisText is announced, as in the delete action.
            _IsSealedHinweisText = null;
            NotifyPropertyChanged(nameof(IsSealedHinweisText));
            NotifyPropertyChanged(nameof(IsKundennameButtonVisible));
        }

        /// <summary>
        /// The unfinished-services message takes priority. The technician signature is demanded
        /// only when its entry is visible, the ForceUnterschriftTechniker feature is set and no
        /// signature exists. An empty string means closing may go on, and both close commands rely
        /// on that.
        /// </summary>
        public string GetMissingMessage()
        {
            // IsFertig equal to 0 marks a service that has not been finished.
            if (Auftrag.Leistungen.Where(l => l.IsFertig == 0).Count() > 0)
            {
                return "Sie haben noch unfertige Leistungen. "
                    + "Bitte nehmen Sie diese erneut in Bearbeitung und klicken auf \"Fertig\".";
            }

            if (IsUnterschriftTechnikerVisible
                && KundendienstFeatures.ForceUnterschriftTechniker.IsSet()
                && Auftrag.UnterschriftTechniker == null)
            {
                return "Die Unterschrift des Mitarbeiters ist noch nicht vorhanden.";
            }
 
            return "";
        }

        #endregion
    }
}
