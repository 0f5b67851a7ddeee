/*
 * Shows a compiled XAML page whose bindings read from a view model built for one document id.
 */
using FFImageLoading.Forms;
using PrisaRo.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Material
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KdMatPage : PrisaRo.Modules.ModuleTemplate.ModulePage
    {
        public KdMatPage(int documentId)
        {
            InitializeComponent();
            // Each page gets its own new view model for that id.
            BindingContext = new KdMatViewModel(documentId);
        }
    }
}
