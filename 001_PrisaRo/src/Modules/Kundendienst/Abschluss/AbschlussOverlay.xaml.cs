/*
 * Shows a service order's closing screen as a pushed page. Show builds a new overlay from the
 * order and an optional delegate. The constructor hands both to a view model, passing itself as
 * that model's delegate, and binds to it.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Models;
using System;
using System.Threading.Tasks;
using Plugin.Media;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Kundendienst.Abschluss
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AbschlussOverlay : ModulePage, IAbschlussOverlayDelegate
    {

        #region Properties

        AbschlussViewModel AbschlussViewModel { get; set; }
        #endregion
        #region Lifecycle
        public static async void Show(KDAuftr auftrag, KDAuftraegeDelegate kdAuftraegeDelegate = null)
        {
            await ModulePage.PushAsync(new AbschlussOverlay(auftrag, kdAuftraegeDelegate), true);
        }

        public AbschlussOverlay(KDAuftr auftrag, KDAuftraegeDelegate kdAuftraegeDelegate = null)
        {
            InitializeComponent();
            // InitializeComponent runs first, so the XAML bindings exist when the view model
            // becomes BindingContext and resolve against it.
            AbschlussViewModel = new AbschlussViewModel(this, auftrag, kdAuftraegeDelegate);
            BindingContext = AbschlussViewModel;
        }
        #endregion
        #region AbschlussOverlayDelegate

        /// <summary>
        /// Completes at once without leaving the page, so a view model awaiting it continues
        /// immediately.
        /// </summary>
        public Task Pop()
        {
            return Task.CompletedTask;
        }
        #endregion
    }
}
