/*
 * Xamarin.Forms page that loads its compiled XAML layout and binds it to a view model wrapping the
 * given positions model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Positionen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PositionenPage : ModulePage
    {
        public PositionenPage(PositionenModel positionenModel)
        {
            InitializeComponent();

            // Each page gets a new view model built around the passed model, and the page's XAML
            // bindings resolve against it.
            BindingContext = new PositionenViewModel(positionenModel);
        }
    }
}
