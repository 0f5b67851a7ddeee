/*
 * Displays one KDAuftr in a Xamarin.Forms content view, holding it in a bindable property that the
 * constructor fills before the XAML content is built.
 */
using PrisaRo.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Leistung.Zusammenfassung.AuftragView
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AuftragView : ContentView
    {
        /// <summary>
        /// Registered under the name "Auftrag" with a default of null, so the wrapper below reads
        /// null until a value is set.
        /// </summary>
        public static readonly BindableProperty AuftragProperty =
            BindableProperty.Create("Auftrag", typeof(KDAuftr), typeof(AuftragView), null);

        public KDAuftr Auftrag
        {
            get { return (KDAuftr)GetValue(AuftragProperty); }
            set { SetValue(AuftragProperty, value); }
        }

        public AuftragView(KDAuftr auftrag)
        {
            // Assigned before InitializeComponent, so the order already exists when the
            // XAML-defined elements are created.
            Auftrag = auftrag;
            InitializeComponent();
        }
    }
}
