/*
 * Sets up a checklist editing view: after the XAML loads, it swaps the template selector's
 * templates for ones built in code, then binds the given view model.
 */
using PrisaRo.Modules.Checkliste;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Checkliste
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BearbeitungListe : ContentView
    {
        public ChecklisteViewModel ViewModel { get; set; }
        public BearbeitungListe(ChecklisteViewModel viewModel)
        {
            // Must run first, because it loads the XAML resources that hold the template selector
            // looked up below.
            InitializeComponent();
            // die Vorlagen der .xaml binden ein anderes Datenmodell: die Zellen für KDCheck stehen im Code
            var vorlagen = (ChecklisteItemTemplateSelector)Resources["ChecklisteItemTemplateSelector"];
            // The chained assignment gives these three item kinds one shared DataTemplate
            // instance.
            vorlagen.NormalTemplate = vorlagen.AnkreuzTemplate = vorlagen.KarteieintragTemplate = new DataTemplate(CreateCheckCell);
            vorlagen.TextTemplate = new DataTemplate(LoadCheckItemTemplate);
            vorlagen.InaktivTemplate = new DataTemplate(LoadCheckTemplate);
            vorlagen.EmptyTemplate = new DataTemplate(LoadEmptyTemplate);
            ViewModel = viewModel;
            // Set only after the templates are replaced.
            BindingContext = ViewModel;
        }
    }
}
