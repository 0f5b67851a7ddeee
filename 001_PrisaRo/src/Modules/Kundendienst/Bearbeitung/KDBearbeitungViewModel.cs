/*
 * Edits a copy of a service order (KDAuftr) and saves it only when FertigCommand succeeds. The
 * constructor hands the base class a copy, and every command changes that copy. Address and Anlage
 * choices use callbacks: the command loads data, then pushes a selection page with this view model
 * as its IAdresseSelectable or IAnlageSelectable, and that page calls back into SelectAdresse or
 * SelectAnlage. Loading code returns an error string, and an empty string means success. Each
 * command property is expression-bodied, so every read returns a new Command.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using PrisaRo.Data;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using static PrisaRo.Models.Feature;
using PrisaRo.Modules.Adressen;
using PrisaRo.Modules.AdresseAuswahl;
using PrisaRo.Modules.Anlagen;
using PrisaRo.Modules.AnlageAuswahl;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Xamarin.Forms;
using PrisaRo.Modules.AddAddress;
using PrisaRo.Modules.Dokumente;
using PrisaRo.Modules.Kalender;
using PrisaRo.Modules.Kundendienst.Details;

namespace PrisaRo.Modules.Kundendienst.Bearbeitung
{
    public class KDBearbeitungViewModel : KDDetailsViewModel, IAdresseSelectable, IAnlageSelectable
    {
        #region Plain Properties


        /// <summary>
        /// Set by OpenAdresseAuswahlCommand before the selection page opens, and read by
        /// SelectAdresse to decide which address the chosen one replaces. After a recognised
        /// parameter, exactly one of the two is true.
        /// </summary>
        private bool SelectingBauAdresse { get; set; }
        private bool SelectingRechnungsAdresse { get; set; }


        private string _EigeneAnlagenNr;
        public string EigeneAnlagenNr
        {
            get { return this._EigeneAnlagenNr; }
            set
            {
                if (value != this._EigeneAnlagenNr)
                {
                    this._EigeneAnlagenNr = value;
                }
            }
        }

        /// <summary>
        /// Re-evaluated from the Kalender feature flag on every read.
        /// </summary>
        public bool IsCalendarButtonVisible => KalenderFeatures.AccessKalender.IsSet();
        #endregion Plain Properties

        #region Commands

        public ICommand FertigCommand => new Command(async () =>
        {
            // If the start is after the end, the page stays open and nothing is uploaded.
            if (Auftrag.TerminVon > Auftrag.TerminBis)
            {
                Popup.Show("Der erfasste Termin ist ungültig. Bitte korrigieren Sie Ihre Eingabe.");
                return;
            }

            var loadingOverlay = new LoadingOverlay("Auftrag wird gespeichert");

            await loadingOverlay.Show();

            // The overlay covers only the upload and is removed before any popup, so an error
            // message is not hidden behind it.
            var errorMessage = await Auftrag.UploadChangesToSolrira();

            await loadingOverlay.FadeOutAndPop();

            // Any non-empty text is an error. The page then stays open with the edited copy
            // intact, so the user can correct it and save again.
            if (errorMessage != "")
            {
                Popup.Show("Beim Speichern des Auftrages ist der folgende Fehler aufgetreten:" + Environment.NewLine + errorMessage);
                return;
            }

            await ModulePage.PopAsync();
        });

        public ICommand ShowPersonalPickerCommand => new Command(() =>
        {
            if (!KundendienstFeatures.ChangeMitarbeiter.IsSet())
            {
                Popup.Show("Sie haben keine Berechtigung den Mitarbeiter zu ändern.");
                return;
            }

            // The permission check comes first. An order that already lists further Monteure keeps
            // its Monteur, because a single picker cannot represent several workers.
            if (!string.IsNullOrEmpty(Auftrag.WeitereMonteureLabelIdsString))
            {
                Popup.Show("Der Mitarbeiter kann nicht geändert werden, wenn bereits mehrere Mitarbeiter an dem Auftrag beteiligt sind.");
                return;
            }

            // The list is built from Personal.GewerblichPersonal, so the picker result can be cast
            // back to Personal. The current Monteur's LabelId is passed as the preselection.
            PickerPage.Show(new List<ILabelObject>(Personal.GewerblichPersonal), Auftrag.Monteur.LabelId, result =>
            {
                Auftrag.Monteur = (Personal) result;
            }, null, "Mitarbeiter wählen", false);
        });

        public ICommand ShowTerminVonTimepickerCommand => new Command(() =>
        {
        });

        public ICommand ShowTerminBisTimepickerCommand => new Command(() =>
        {
        });

        public ICommand ShowTerminVonDatepickerCommand => new Command(() =>
        {
        });

        public ICommand ShowTerminBisDatepickerCommand => new Command(() =>
        {
        });

        public ICommand ShowCalendarCommand => new Command(async () =>
        {
            var kalenderModel = new KalenderModel(PageTitle);

            // The order's Monteur is used when its LabelId is positive; otherwise the Identnr
            // setting is used. int.Parse throws if that setting is not numeric text.
            int personalId = 0;
            if (Auftrag.MonteurLabelId > 0)
            {
                personalId = Auftrag.MonteurLabelId;
            }
            else
            {
                personalId = int.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr));
            }

            // Defaults to today. A date appointment uses its interval start, and a month
            // appointment uses the 1st of that month (Monatszahl 3 gives day 1 of month 3). A week
            // appointment uses the first date that Kalenderwoche computes for that year and week.
            DateTime ausgewähltesDatum = DateTime.Today;
            if (Auftrag.Termineingrenzung != null)
            {
                if (Auftrag.Termineingrenzung.IsDatumtermin)
                {
                    var interval = Auftrag.Termineingrenzung.DatetimeInterval.Value;
                    ausgewähltesDatum = interval.Start;
                }
                else if (Auftrag.Termineingrenzung.IsMonatstermin)
                {
                    ausgewähltesDatum = new DateTime(Auftrag.Termineingrenzung.Jahr, Auftrag.Termineingrenzung.Monatszahl,1);
                }
                else if (Auftrag.Termineingrenzung.IsWochentermin)
                {
                    ausgewähltesDatum = Kalenderwoche.FirstDateOfWeekISO8601(Auftrag.Termineingrenzung.Jahr, Auftrag.Termineingrenzung.Woche);
                }
            }
            KalenderModel.KalenderUpdateParameters kalenderUpdateParameters = new KalenderModel.KalenderUpdateParameters
            {
                PersonalLabelId = personalId,
                UpdateDatum = true,
                Datum = ausgewähltesDatum

            };

            // The calendar page is pushed only inside the callback handed to UpdateModel together
            // with the model and its parameters.
            await UpdateModel(kalenderModel, kalenderUpdateParameters, async () =>
            {
                await ModulePage.PushAsync(new KalenderPage(kalenderModel, false));
                return true;
            });
        });

        public ICommand OpenAnlageAuswahlCommand => new Command(async () =>
        {
            // Anlagen are loaded by the Einsatzort's address id, so a missing address or an id of
            // zero or less cannot yield a list.
            if (Auftrag.AdrBau == null || Auftrag.AdrBau.LabelId <= 0)
            {
                Popup.Show("Die Anlage kann erst gewählt werden, wenn bereits ein Einsatzort existiert.");
                return;
            }

            var anlagenModel = new AnlagenModel(PageTitle);
            var anlagenParameters = new AnlagenModel.AnlagenParameters { AdresseId = Auftrag.AdrBau.LabelId };
            
            var loadingOverlay = new LoadingOverlay();
            await loadingOverlay.Show();

            var errorMessage = await anlagenModel.Update(anlagenParameters);

            await loadingOverlay.FadeOutAndPop();

            if (errorMessage != "")
            {
                Popup.Show(errorMessage);
                return;
            }

            // Passing this lets the selection page report the chosen Anlage through SelectAnlage.
            await ModulePage.PushAsync(new AnlageAuswahlPage(anlagenModel, this));
            
        });

        public ICommand SelectAnlageByEigeneNrIntentionCommand => new Command(async () =>
        {
            
        });

        private void SelectAnlageByEigeneNr()
        {
        }

        public ICommand OpenAdresseAuswahlCommand => new Command<object>(async (obj) =>
        {
            // The binding supplies the text. Unknown text returns before any flag changes or any
            // page opens, so the earlier flags stay in effect.
            var parameters = (string) obj;

            switch (parameters)
            {
                case "BauAdresse":
                    this.SelectingBauAdresse = true;
                    this.SelectingRechnungsAdresse = false;
                    break;

                case "RechnungsAdresse":
                    this.SelectingBauAdresse = false;
                    this.SelectingRechnungsAdresse = true;
                    break;
                
                default:
                    return;
            }

            var adressenViewModel = new AdressenViewModel();

            var loadingOverlay = new LoadingOverlay();
            await loadingOverlay.Show();

            // Loads the address data first; on a non-empty error message the selection page is not
            // opened.
            var errorMessage = await adressenViewModel.Update();

            await loadingOverlay.FadeOutAndPop();

            if (errorMessage != "")
            {
                Popup.Show(errorMessage);
                return;
            }

            // The selection page receives this view model and calls SelectAdresse with the chosen
            // address.
            await ModulePage.PushAsync(new AdresseAuswahlPage(this, PageTitle));
            
        });

        public ICommand ChangeAuftragstextCommand => new Command(() =>
        {
            // The entry box starts with the current text, and entryAction writes the entered text
            // back to the order's Auftragtext.
            Popup.Show("", "Arbeit", false, "Übernehmen", null, null, "Abbrechen", null, showEntry: true, entryText: Auftrag.Auftragtext, entryAction: result =>
            {
                Auftrag.Auftragtext = result;
            });
        });

        public ICommand ChangeAnmerkungCommand => new Command(() =>
        {
            // Same pattern as the Auftragtext popup, applied to Anmerkung.
            Popup.Show("", "Anmerkung", false, "Übernehmen", null, null, "Abbrechen", null, showEntry: true, entryText: Auftrag.Anmerkung, entryAction: result =>
            {
                Auftrag.Anmerkung = result;
            });
        });

        #endregion Commands

        #region Selectable Implementation

        /// <summary>
        /// Routed by the flags. A new Einsatzort with a different LabelId clears the Anlage,
        /// because Anlagen belong to an address: going from LabelId 12 to 15 sets Anlage to null,
        /// while reselecting 12 keeps it. With no AdrBau yet, the null-conditional gives null,
        /// which never equals an int, so Anlage is cleared.
        /// </summary>
        public void SelectAdresse(Adresse adresse)
        {
            if (this.SelectingBauAdresse)
            {
                if (Auftrag.AdrBau?.LabelId != adresse.LabelId)
                {
                    Auftrag.Anlage = null;
                }
                Auftrag.AdrBau = adresse;
                return;
            }

            if (this.SelectingRechnungsAdresse)
            {
                Auftrag.AdrRg = adresse;
            }
        }

        #endregion Selectable Implementation

        /// <summary>
        /// The base class receives auftrag.Copy(), so the caller's order is left unchanged when the
        /// user leaves without saving.
        /// </summary>
        public KDBearbeitungViewModel(string previousPageTitle, KDAuftr auftrag) : base(auftrag.Copy(), false)
        {
            PageTitle = "Auftrag ändern";
            PreviousPageTitle = previousPageTitle;

            InitializeViewModel();
        }

        private void InitializeViewModel()
        {
            // Replaces the inherited back command. Going back only pops the page and never uploads
            // the copy.
            this.NavigateBackCommand = new Command(this.BearbeitungNavigateBack);
        }

        private async void BearbeitungNavigateBack()
        {
            await ModulePage.PopAsync();
        }

        /// <summary>
        /// Called back by AnlageAuswahlPage with the chosen Anlage.
        /// </summary>
        public void SelectAnlage(Anlage anlage)
        {
            Auftrag.Anlage = anlage;
        }
    }
}
