/*
 * Shows an address's two note texts in a popup: Show builds the popup from the address and awaits
 * Push, and the popup binds to its own copied note properties.
 */
using System.Threading.Tasks;
using PrisaRo.Data;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HinweisePopup : BasePopup
    {
        public string Anmerkung { get; set; }
        public string KdAnmerkung { get; set; }

        public HinweisePopup(Adresse adresse)
        {
            InitializeComponent();

            Anmerkung = adresse.Anmerkung;
            KdAnmerkung = adresse.KdAnmerkung;
            // Set after both notes are copied, so bindings read the filled values.
            BindingContext = this;
        }

        public static async Task Show(Adresse adresse)
        {
            var popup = new HinweisePopup(adresse);
            await popup.Push();
        }
    }
}
