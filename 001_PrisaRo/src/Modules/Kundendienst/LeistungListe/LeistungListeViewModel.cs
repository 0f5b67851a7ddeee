/*
 * Backs a list of Leistungen that belongs either to a KDAuftr or to a Projekt. Most branches check
 * Auftrag before Projekt, so Auftrag wins when both are set; ShowStempeluhrCommand checks Projekt
 * first. UpdateLeistungListe loads the list, and assigning Leistungen recomputes
 * LeistungCollectionEmpty, whose setter raises notifications for the derived empty-state text and
 * plus-button flag. Commands open the detail, booking and time-clock pages, or upload finished
 * Leistungen and then reload the list. The page reloads the list in OnAppearing before the base
 * handler runs, and a tapped item opens its detail page.
 */
using PrisaRo.Modules.Kundendienst.LeistungDetails;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.Buchungen;
using PrisaRo.Modules.Stempeluhr;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace PrisaRo.Modules.Kundendienst.LeistungListe
{
    public class LeistungListeViewModel : ModulePageViewModel
    {
        /// <summary>
        /// Set only through the LeistungCollectionEmpty setter, which the Leistungen setter calls.
        /// </summary>
        bool _LeistungCollectionEmpty = false;
        Models.Leistungen _Leistungen = null;

        public KDAuftr Auftrag { get; set; }
        public Projekt Projekt { get; set; }

        public bool LeistungCollectionEmpty
        {
            get
            {
                return this._LeistungCollectionEmpty;
            }
            set
            {
                _LeistungCollectionEmpty = value;
                // Both derived properties read this flag and IsAddLeistungVisible, and Auftrag and
                // Projekt raise no notification of their own, so the derived values are refreshed
                // only here.
                NotifyPropertyChanged(nameof(IsCollectionEmptyAndPlusButtonShown));
                NotifyPropertyChanged(nameof(CollectionEmptyAndPlusButtonInvisibleMessage));
                NotifyPropertyChanged(nameof(LeistungCollectionEmpty));
            }
        }

        /// <summary>
        /// Yields "" unless the list is empty and the plus button is hidden. For a sealed Auftrag,
        /// a Stop result from the project check returns its text; otherwise the message depends on
        /// whether Statusnummer has reached Erledigt. For a Projekt whose Erfassung is not
        /// possible, its StatusPruefergebnisText is returned.
        /// </summary>
        public string CollectionEmptyAndPlusButtonInvisibleMessage
        {
            get
            {
                // Hintergrundtext nur anzeigen, wenn die Collection leer aber der Plus-Button nicht sichtbar ist.
                if (this._LeistungCollectionEmpty && !IsAddLeistungVisible)
                {
                    if (Auftrag != null)
                    {
                        if (Auftrag.IsSealed)
                        {
                            var (StatusPruefergebnis, StatusPruefergebnisText) = Auftrag.Projekt.StatusPruefen();
                            if (StatusPruefergebnis == Projekt.StatusPruefergebnis.Stop) return StatusPruefergebnisText;

                            // Any Statusnummer at or beyond Erledigt gets the "erledigt" text;
                            // lower values get the "abgeschlossen or signed" text.
                            if (Auftrag.Statusnummer >= Statusnummern.Erledigt)
                                return "Es können keine Leistungen erfasst werden, da der Auftrag bereits erledigt ist.";
                            else
                                return "Es können keine Leistungen erfasst werden, da der Auftrag bereits abgeschlossen oder vom Kunden unterschrieben worden ist.";
                        }
                    }
                    else if (Projekt != null)
                    {
                        if (!Projekt.IsErfassungMoeglich) return Projekt.StatusPruefergebnisText;
                    }
                }

                return "";
            }
        }

        public bool IsCollectionEmptyAndPlusButtonShown
        {
            get
            {
                return this._LeistungCollectionEmpty && IsAddLeistungVisible;
            }
        }

        public Models.Leistungen Leistungen
        {
            get
            {
                return _Leistungen;
            }
            set
            {
                _Leistungen = value;
                // Count is read on the new value, so the assigned collection must not be null.
                LeistungCollectionEmpty = (Leistungen.Count == 0);
                NotifyPropertyChanged(nameof(Leistungen));
            }
        }

        public ICommand ShowLeistungCommand { get; protected set; }

        /// <summary>
        /// Hinzufügen von neuen Meldungen ist nur dann möglich, wenn der Kundendienst noch nicht erledigt ist.
        /// </summary>
        public bool IsAddLeistungVisible
        {
            get
            {
                // With neither Auftrag nor Projekt set, the plus button is shown.
                if (Auftrag != null) return !Auftrag.IsSealed;
                else if (Projekt != null) return Projekt.IsErfassungMoeglich;
                else return true;
            }
        }

        public int NumberUploadableObjects
        {
            get
            {
                // A new Uploader is created and disposed on every read; the result is 0 when
                // neither Auftrag nor Projekt is set.
                using (Uploader uploader = new Uploader())
                {
                    if (Auftrag != null) return uploader.GetFertigeLeistungen(auftragID: Auftrag.LabelId).Count;
                    else if (Projekt != null) return uploader.GetFertigeLeistungen(projektID: Projekt.LabelId).Count;
                }

                return 0;
            }
        }

        public LeistungListeViewModel(string previousPageTitle, KDAuftr auftrag) : base(previousPageTitle, "Leistungen")
        {
            // The command is created first, then the owner is assigned; the base receives the
            // fixed title "Leistungen".
            InitializeViewModel();

            Auftrag = auftrag;
        }
        public LeistungListeViewModel(string previousPageTitle, Projekt projekt) : base(previousPageTitle, "Leistungen")
        {
            InitializeViewModel();

            Projekt = projekt;
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        void InitializeViewModel()
        {
            ShowLeistungCommand = new Command(ShowLeistung);
        }

        /// <summary>
        /// Each get builds a new Command instance.
        /// </summary>
        public ICommand AddLeistungCommand // Plus
        {
            get
            {
                return new Command(async () =>
                {
                    // For an Auftrag its own Projekt is passed along; for a plain Projekt the
                    // Auftrag argument is null.
                    if (Auftrag != null) await LeistungDetailsPage.PruefeProjektAddLeistungAndShowLeistungDetails(Auftrag, Auftrag.Projekt, this.PageTitle);
                    else if (Projekt != null) await LeistungDetailsPage.PruefeProjektAddLeistungAndShowLeistungDetails(null, Projekt, this.PageTitle);
                });
            }
        }

        public ICommand ShowBuchungenCommand // Glühbirne
        {
            get
            {
                return new Command(async () =>
                {
                    // Uses PreviousPageTitle, while the other navigation commands pass PageTitle.
                    await ModulePage.PushAsync(new BuchungenPage(PreviousPageTitle));
                });
            }
        }

        public ICommand HochladenCommand // Pfeil hoch
        {
            get
            {
                return new Command(async () =>
                {
                    List<string> errorMessages;

                    using (Uploader uploader = new Uploader())
                    {
                        // The overlay is faded out inside the using block, so it closes before the
                        // Uploader is disposed.
                        await uploader.LoadingOverlay.Show();

                        if (Auftrag != null) errorMessages = await uploader.UploadLeistungen(auftragID: Auftrag.LabelId);
                        else if (Projekt != null) errorMessages = await uploader.UploadLeistungen(projektID: Projekt.LabelId);
                        else errorMessages = new List<string>() { "Die Leistungen konnten nicht zugeordnet werden." };

                        await uploader.LoadingOverlay.FadeOutAndPop();
                    }

                    if (errorMessages.Count > 0)
                    {
                        // Each message is followed by two line breaks, e.g. ["A", "B"] becomes
                        // "A", two newlines, "B", two newlines.
                        Popup.Show(errorMessages.Aggregate("", (result, entry) => result + entry + Environment.NewLine + Environment.NewLine));
                    }

                    // The uploadable count is only re-read after this notification, and the reload
                    // below refreshes the list.
                    NotifyPropertyChanged(nameof(NumberUploadableObjects));

                    UpdateLeistungListe();
                });
            }
        }

        public ICommand ShowStempeluhrCommand // Uhr
        {
            get
            {
                return new Command(async () =>
                {
                    // Projekt is checked before Auftrag here; with neither set the page opens
                    // without an owner.
                    if (Projekt != null) await ModulePage.PushAsync(new StempeluhrPage(PageTitle, Projekt));
                    else if (Auftrag != null) await ModulePage.PushAsync(new StempeluhrPage(PageTitle, Auftrag));
                    else await ModulePage.PushAsync(new StempeluhrPage(PageTitle));
                });
            }
        }

        async void ShowLeistung(object obj)
        {
            // The command parameter must be a Data.Leistung, or the cast throws.
            Data.Leistung leistung = (Data.Leistung)obj;
            // Pushes through a page factory, whereas the tap handler below passes a ready page
            // instance.
            if (Auftrag != null) await ModulePage.PushAsync(() => new LeistungDetailsPage(PageTitle, Auftrag, leistung, null));
            else if (Projekt != null) await ModulePage.PushAsync(() => new LeistungDetailsPage(PageTitle, Projekt, leistung, null));
            else Popup.Show("Die Leistung konnte zu keinem Projekt oder Auftrag zugeordnet werden.");
        }

        public void UpdateLeistungListe()
        {
            if (Auftrag != null)
            {
                // The Auftrag branch queries with abgeschlossen 0 and filters by the Auftrag's
                // LabelId.
                int abgeschlossen = 0;
                int auftragID = Auftrag.LabelId;
                Leistungen = Models.Leistungen.GetLeistungenFromDb(abgeschlossen, null, null, kdLabelId: auftragID);
            }
            else if (Projekt != null)
            {
                // Projekt lists come from a separate query keyed by the Projekt's LabelId.
                Leistungen = Models.Leistungen.GetProjektLeistungenWithoutPriorToTodayUploaded(Projekt.LabelId);
            }
            else
            {
                // With no owner the list is empty, which sets LeistungCollectionEmpty to true.
                Leistungen = new Models.Leistungen();
            }
        }
    }

    public partial class LeistungListePage : ModulePage
    {
        /// <summary>
        /// Reloading on every appearance shows changes made on pushed pages; BindingContext must be
        /// a LeistungListeViewModel.
        /// </summary>
        protected override void OnAppearing()
        {
            ((LeistungListeViewModel)BindingContext).UpdateLeistungListe();
            base.OnAppearing();
        }

        async void LeistungView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // A null item ends the handler before the selection is cleared.
            if (e.Item == null) return;

            // Clearing the selection lets the same row be tapped again.
            LeistungListe.SelectedItem = null;

            var viewModel = (LeistungListeViewModel)BindingContext;
            // Same owner order and fallback popup as ShowLeistung, but the tapped item is pushed
            // directly.
            if (viewModel.Auftrag != null)
                await PushAsync(new LeistungDetailsPage(viewModel.PageTitle, viewModel.Auftrag, (Data.Leistung)e.Item, null));
            else if (viewModel.Projekt != null)
                await PushAsync(new LeistungDetailsPage(viewModel.PageTitle, viewModel.Projekt, (Data.Leistung)e.Item, null));
            else
                Popup.Show("Die Leistung konnte zu keinem Projekt oder Auftrag zugeordnet werden.");
        }
    }
}
