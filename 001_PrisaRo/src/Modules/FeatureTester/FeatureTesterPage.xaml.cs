/*
 * Builds a compiled XAML page and binds it to a view model that wraps the supplied model.
 */
namespace PrisaRo.Modules.FeatureTester
{
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FeatureTesterPage : ModuleTemplate.ModulePage
    {
        public FeatureTesterPage(FeatureTesterModel featureTesterModel)
        {
            InitializeComponent();
            // Each page instance gets its own view model around the injected model.
            BindingContext = new FeatureTesterViewModel(featureTesterModel);
        }
    }
}
