/*
 * Shows a Xamarin.Forms module page whose XAML bindings read from a view model wrapping the given
 * AnlagenModel.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Anlagen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnlagenPage : Modules.ModuleTemplate.ModulePage
    {
        public AnlagenPage(AnlagenModel anlagenModel)
        {
            // Set before InitializeComponent, so the XAML elements inherit this view model as
            // their binding context.
            BindingContext = new AnlagenViewModel(anlagenModel);
            InitializeComponent();
        }
    }
}
