/*
 * Shows a modal popup for choosing a Farbe: Show pushes it without animation, a picked colour goes
 * with the stored callback to PopAndInvokeAction, and cancelling only pops.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Models;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AufgabenColorPicker : BasePopup
    {
        public System.Action<Farbe> ConfirmAction { get; set; }
        /// <summary>
        /// Expression-bodied, so each read builds a new Command; the parameter must be a Farbe or
        /// the cast throws.
        /// </summary>
        public System.Windows.Input.ICommand ColorPickedCommand => new Command((obj) =>
        {
            PopAndInvokeAction(ConfirmAction, (Farbe)obj);
        });
        public System.Windows.Input.ICommand CancelCommand => new Command(async () =>
        {
            await Pop();
        });

        public AufgabenColorPicker(System.Action<Farbe> confirmAction)
        {         
            InitializeComponent();
            Title = "Farbe wählen";

            ConfirmAction = confirmAction;
        }

        /// <summary>
        /// The callback defaults to null, so ConfirmAction may be unset.
        /// </summary>
        public static async Task Show(System.Action<Farbe> confirmAction = null)
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(new AufgabenColorPicker(confirmAction), false);
        }
    }
}
