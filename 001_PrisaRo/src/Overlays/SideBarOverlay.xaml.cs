/*
 * Shows a right-aligned sidebar popup whose buttons and grouped content come from the ISidebar
 * passed to the constructor, with the popup itself as the binding source. Push opens it as a modal
 * and slides it in from the right by SidebarWidth. A background click slides it back out by the
 * same distance before popping it. Each command first pops the sidebar, then opens its target or
 * navigates home.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleSelection;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Stempeluhr;
using PrisaRo.Selectables;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SideBarOverlay : BasePopup
    {
        public double SidebarWidth { get; set; }
        uint TranslationTimeMs { get; set; }
        public bool IsHomebuttonVisible { get; set; }
        public bool IsStampButtonVisible { get; private set; }
        /// <summary>
        /// Needs both the feature flag and a stored setting other than "0".
        /// </summary>
        public bool IsKIChatVisible => Feature.CustomFeatures.KIChat.IsSet() && Einstellung.Lesen(Einstellung.Keys.KIVerfuegbar) != "0";
        public bool IsEmailButtonVisible => Feature.Paket != Feature.Pakete.Grund && Feature.Paket != Feature.Pakete.Undefiniert;

        private object NachrichtObjekt { get; set; }
        private Action HomebuttonAction { get; set; }

        public SideBarOverlay(ISidebar sidebar)
        {
            InitializeComponent();

            IsHomebuttonVisible = sidebar.IsHomebuttonVisible();
            GroupedSidebarContent.ItemsSource = sidebar.GetAdditionalSidebarContent();
            NachrichtObjekt = sidebar.GetNachrichtObjekt();
            HomebuttonAction = sidebar.HomebuttonAction;

            // Without the Stempeluhr feature, IsStampButtonVisible keeps its default of false
            // whatever the sidebar reports.
            if (Feature.Stempeluhr)
            {
                IsStampButtonVisible = sidebar.IsStampButtonVisible();
            }

            // Also the slide distance: with 200, Push starts the popup 200 units to the right of
            // its resting X.
            SidebarWidth = 200;

            TranslationTimeMs = 150;
            BackgroundColor = Color.Transparent;
            FrameHorizontalLayoutOptions = new LayoutOptions(LayoutAlignment.End, true);
            FrameVerticalLayoutOptions = new LayoutOptions(LayoutAlignment.Fill, true);
            FrameCornerRadius = 0;
            FrameMargin = new Thickness(0, 0, -2, -2); // kompensiert damit Overlay nicht 2px am Rand offen ist
            BackgroundClickCommand = new Command(BackgroundClick);

            // The XAML bindings to the visibility flags and commands resolve against this popup.
            BindingContext = this;
        }

        public ICommand HauptmenuCommand => new Command(async () =>
        {
            // With no home action, the app's main page is replaced by a fresh module selection
            // page without popping the sidebar first.
            if (this.HomebuttonAction != null)
            {
                // Wenn wir in einer Hauptseite sind,
                // dann wollen wir eben nichtmehr die Select zeigen
                await Pop();
                this.HomebuttonAction.Invoke();
            }
            else
            {
                Application.Current.MainPage = new ModuleNavigationPage(new ModuleSelectionPage());
            }
        });

        public ICommand NachrichtSendenCommand => new Command(async () =>
        {
            await Pop();
            var p = new NachrichtSendenOverlay(NachrichtObjekt);
            await p.Push();
        });

        public ICommand StempelnCommand => new Command(async () =>
        {
            await Pop();
            await StempeluhrPopup.Show(false);
        });

        public ICommand KIChatCommand => new Command(async () =>
        {
            await Pop();
            OpenAI.ShowKiAnfragePopup("");
        });

        public async void BackgroundClick()
        {
            var orgX = TranslationX;
            var orgY = TranslationY;

            // Slides out by the width before Pop, so closing mirrors the opening animation.
            await this.TranslateTo(orgX + SidebarWidth, orgY, TranslationTimeMs);
            await Pop();
        }

        public async Task Push()
        {
            // Hidden while pushed so it is not seen at its resting position before being shifted
            // right.
            Opacity = 0;
            await Application.Current.MainPage.Navigation.PushModalAsync(this, false);

            var orgX = TranslationX;
            var orgY = TranslationY;

            // With orgX 0, it jumps to 200 and then animates back to 0 over 150 ms.
            TranslationX = orgX + SidebarWidth;

            Opacity = 1;
            await this.TranslateTo(orgX, orgY, TranslationTimeMs);
        }
    }
}
