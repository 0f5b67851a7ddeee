/*
 * Shows the time-clock list as a modal popup opened for a KDAuftr, a Projekt, or with no link.
 * Each public Show overload builds a popup whose constructor creates a StempeluhrViewModel and
 * hosts a StempeluhrListe in the content view. All overloads funnel into one private Show that
 * pushes the page modally. A shared IsProcessing flag, checked and set under a lock, makes an open
 * or close that starts while another is running return at once; FadeOutAndPop uses the same flag
 * while fading out and popping.
 */
using System;
using System.Threading.Tasks;
using PrisaRo.Data;
using PrisaRo.Modules.Stempeluhr;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StempeluhrPopup : BasePopup
    {
        #region Singleton-Methods
        public static async Task Show(KDAuftr auftr)
        {
            await Show(new StempeluhrPopup(auftr));
        }

        public static async Task Show(Projekt projekt)
        {
            await Show(new StempeluhrPopup(projekt));
        }

        public static async Task Show(bool noLinkedMeldung = false)
        {
            await Show(new StempeluhrPopup(noLinkedMeldung));
        }

        /// <summary>
        /// Static and shared by opening and closing: while it is true, further Show or
        /// FadeOutAndPop calls do nothing.
        /// </summary>
        public static LockHelper<bool> IsProcessing = new LockHelper<bool>() { value = false };
        private static async Task Show(StempeluhrPopup stempeluhrPopup)
        {
            lock (IsProcessing)
            {
                if (IsProcessing.value == true)
                    return;

                IsProcessing.value = true;
            }
            // If the topmost modal page is already a StempeluhrPopup, the new instance is dropped
            // and the flag cleared, so two popups are never stacked.
            var c = Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Count;
            if (c > 0 && Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack[c - 1] is StempeluhrPopup)
            {
                lock (IsProcessing)
                {
                    IsProcessing.value = false;
                }
                return;
            }
           
            await Application.Current.MainPage.Navigation.PushModalAsync(stempeluhrPopup);
      
            // Cleared only after the push has completed, so a close cannot run during the push.
            lock (IsProcessing)
            {
                IsProcessing.value = false;
            }
        }
        #endregion

        public StempeluhrViewModel ViewModel { get; set; }

        protected StempeluhrPopup(KDAuftr auftr)
        {
            ViewModel = new StempeluhrViewModel("", auftr, this);
            Initialize();
        }

        protected StempeluhrPopup(Projekt projekt)
        {
            ViewModel = new StempeluhrViewModel("", projekt, this);
            Initialize();
        }

        protected StempeluhrPopup(bool noLinkedMeldung = false)
        {
            ViewModel = new StempeluhrViewModel("", this, noLinkedMeldung);
            Initialize();
        }

        private void Initialize()
        {
            BackgroundClickCommand = new Command(BackgroundClick);
            // Set before InitializeComponent so XAML bindings such as CancelCommand resolve
            // against this popup.
            BindingContext = this;
            InitializeComponent();
            StempeluhrContentView.Content = new StempeluhrListe(ViewModel);
        }

        /// <summary>
        /// A new Command is built on every read of this property.
        /// </summary>
        public System.Windows.Input.ICommand CancelCommand => new Command(async () => { await FadeOutAndPop(); });

        public async Task FadeOutAndPop()
        {
            lock (IsProcessing)
            {
                if (IsProcessing.value == true)
                {
                    return;
                }

                IsProcessing.value = true;
            }
            await StempeluhrView.FadeTo(0, 50);

            // Pops the topmost modal page without animation, after a 50 ms fade to zero opacity.
            if (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
                await Application.Current.MainPage.Navigation.PopModalAsync(false);
                
            lock (IsProcessing)
            {
                IsProcessing.value = false;
            }
        }

        private void OnTapped(object sender, System.EventArgs e)
        {
        }
        protected override void OnAppearing()
        {
        }
    }
}
