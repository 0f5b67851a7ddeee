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
            InitializeComponent();
            ViewModel = viewModel;
            BindingContext = ViewModel;
        }
    }
}
