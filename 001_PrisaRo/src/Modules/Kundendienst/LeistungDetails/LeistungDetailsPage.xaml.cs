using System;
using System.Threading.Tasks;
using PrisaRo.Data;
using PrisaRo.Controls;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Overlays;
using System.Linq;

namespace PrisaRo.Modules.Kundendienst.LeistungDetails
{
    ///<summary>Die View (also die Benutzeroberfläche - typischerweise Steuerelemente wie Textboxen, Labels, Buttons, Listboxen etc.) für die View "LeistungDetails".</summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LeistungDetailsPage : ModulePage
    {
        ///<summary>Relevanter Code für die Funktion des Moduls</summary>
        public LeistungDetailsViewModel LeistungDetailsViewModel { get; set; }

        ///<summary>Eine neue Instanz der LeistungDetailsPage für Kundendienstaufträge mit einer bestehenden Leistung wird im Code vorbereitet</summary>
        public LeistungDetailsPage(string previousPageTitle, KDAuftr auftrag, Data.Leistung leistung, ILeistungDelegate leistungDelegate = null)
        {
            // InitializeComponent must come first because it assigns the scrollview field that is
            // handed to the view model below.
            InitializeComponent();

            NativeBackAllowed = false;

            LeistungDetailsViewModel = new LeistungDetailsViewModel(previousPageTitle, auftrag, leistung, leistungDelegate);
            LeistungDetailsViewModel.Scrollable = this.scrollview;

            // The binding context is set only after Scrollable is assigned, so the bindings see a
            // fully prepared view model.
            BindingContext = LeistungDetailsViewModel;
        }

        ///<summary>Eine neue Instanz der LeistungDetailsPage für Projektaufträge wird im Code vorbereitet</summary>
        public LeistungDetailsPage(string previousPageTitle, Projekt projekt, Data.Leistung leistung, ILeistungDelegate leistungDelegate = null)
        {
            InitializeComponent();

            NativeBackAllowed = false;

            LeistungDetailsViewModel = new LeistungDetailsViewModel(previousPageTitle, projekt, leistung, leistungDelegate);
            LeistungDetailsViewModel.Scrollable = this.scrollview;

            BindingContext = LeistungDetailsViewModel;
        }

        ///<summary>Eine neue Instanz der LeistungDetailsPage für Kundendienstaufträge wird im Code vorbereitet</summary>
        public LeistungDetailsPage(string previousPageTitle, KDAuftr auftrag, ILeistungDelegate leistungDelegate = null)
        {
            InitializeComponent();

            NativeBackAllowed = false;

            LeistungDetailsViewModel = new LeistungDetailsViewModel(previousPageTitle, auftrag, leistungDelegate);
            LeistungDetailsViewModel.Scrollable = this.scrollview;

            BindingContext = LeistungDetailsViewModel;
        }

        ///<summary>Eine neue Instanz der LeistungDetailsPage für Projektaufträge wird im Code vorbereitet</summary>
        public LeistungDetailsPage(string previousPageTitle, Projekt projekt, ILeistungDelegate leistungDelegate = null)
        {
            InitializeComponent();

            NativeBackAllowed = false;

            LeistungDetailsViewModel = new LeistungDetailsViewModel(previousPageTitle, projekt, leistungDelegate);
            LeistungDetailsViewModel.Scrollable = this.scrollview;

            BindingContext = LeistungDetailsViewModel;
        }

        /// <summary>
        /// Runs the project status check before opening the page. Without a project, there is no
        /// check and the page opens directly. Stop shows the message and never navigates. Warnung
        /// navigates only from the confirm callback. OK, and any status not listed in the switch,
        /// fall through to the navigation at the end.
        /// </summary>
        public static async Task PruefeProjektAddLeistungAndShowLeistungDetails(KDAuftr auftrag, Projekt projekt, string previousPageTitle)
        {
            if (projekt != null)
            {
                var (status, meldung) = projekt.StatusPruefen();
                switch (status)
                {
                    case Projekt.StatusPruefergebnis.OK:
                        break;
                    case Projekt.StatusPruefergebnis.Stop:
                        Popup.Show(meldung, "", false);
                        return;
                    case Projekt.StatusPruefergebnis.Warnung:
                        // The method returns straight after showing the popup, so the page is
                        // opened only if the user confirms.
                        Popup.Show(meldung + "Trotzdem weiter (Status ignorieren)?", "Projektstatus", false, "Trotzdem weiter", null, async () =>
                        {
                            await AddLeistungAndShowLeistungDetails(auftrag, projekt, previousPageTitle);
                        }, "Nein");
                        return;
                }
            }

            await AddLeistungAndShowLeistungDetails(auftrag, projekt, previousPageTitle);
        }

        static async Task AddLeistungAndShowLeistungDetails(KDAuftr auftrag, Projekt projekt, string previousPageTitle)
        {
            // The order gives the order precedence over the project. If both are null, nothing is
            // pushed.
            if (auftrag != null)
            {
                await ModulePage.PushAsync(() => new LeistungDetailsPage(previousPageTitle, auftrag));
            }
            else if (projekt != null)
            {
                await ModulePage.PushAsync(() => new LeistungDetailsPage(previousPageTitle, projekt));
            }
        }

        ///<summary>Schnelle, einfache Aktionen die beim Aufruf der Funktion/Maske ausgeführt werden sollen (Speziell: Popup für leere Stundenartenliste anzeigen)</summary>
        public override void OnPush()
        {
            base.OnPush();

            // The warning is only relevant while no hour type is selected (id 0). A null list
            // counts as empty.
            if ((this.LeistungDetailsViewModel.Leistung.StundenartLabelId == 0))
            {
                if (this.LeistungDetailsViewModel.Stundenarten == null || this.LeistungDetailsViewModel.Stundenarten.Count <= 0)
                    Popup.Show("Sie werden diese Leistung nicht abschließen können, da auf diesem Gerät keine Stundenarten gefunden wurden. Prüfen Sie, ob in Solrira Stundenarten eingerichtet sind und diese an Label Mobile übertragen werden.", "", false);
            }
        }

        ///<summary>Schnelle, einfache Aktionen die beim Zurückkehren auf diese Seite ausgeführt werden sollen (Speziell: Variable zum verbleibenden Foto in Lokalspeicher zurücksetzen)</summary>
        public override void OnAppearingAfterPop()
        {
            // The count is reset before the notification so that the FotosText binding re-reads it
            // with the default value.
            this.LeistungDetailsViewModel.SetLocalImageCountValueToDefault();
            this.LeistungDetailsViewModel.NotifyPropertyChanged("FotosText");
        }

        ///<summary>Schnelle, einfache Aktionen die beim Erscheinen dieser Seite ausgeführt werden sollen (Speziell: das ViewModel wird beim aktuellen Benutzer als Delegate registriert)</summary>
        public override void OnAppearingAfterPushOrPop()
        {
            base.OnAppearingAfterPushOrPop();
            // This runs on every appearance, so the view model is registered again when the user
            // returns from a pushed page.
            PrisaRo.Models.AttendanceRecorder.CurrentUser.RegisterDelegate(LeistungDetailsViewModel);
        }
    }
}
