/*
 * Builds a Xamarin.Forms page that creates its view model from the five constructor arguments,
 * binds to it, and sets NativeBackAllowed to false.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Material.Dokument
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MatDokPage : ModuleTemplate.ModulePage
    {
        public MatDokViewModel ViewModel { get; private set; }
        public MatDokPage(string previousPageTitle, int projektLabelId, int kdLabelId, int aufgabeId, int dokumentId)
        {
            ViewModel = new MatDokViewModel(previousPageTitle, projektLabelId, kdLabelId, aufgabeId, dokumentId);
            // The binding context is set before InitializeComponent, so bindings declared in XAML
            // resolve against the view model as the page is built.
            BindingContext = ViewModel;
            InitializeComponent();
            NativeBackAllowed = false;
        }
    }
}
