/*
 * Partial page class, derived from the module page base, that builds its XAML-compiled layout on
 * construction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Material.DalveliaKatalog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DalveliaPage : Modules.ModuleTemplate.ModulePage
    {
        public DalveliaPage()
        {
            // Generated from the page's XAML; controls declared there stay null until this call
            // runs.
            InitializeComponent();
        }
    }
}
