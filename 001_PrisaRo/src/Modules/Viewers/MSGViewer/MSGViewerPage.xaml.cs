/*
 * Builds a view model from the previous page's title and a local file, then makes it the page's
 * binding context before loading the XAML layout.
 */
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Viewers.MSGViewer
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MSGViewerPage : ModulePage
    {
        public MSGViewerViewModel MSGViewerViewModel { get; set; }

        public MSGViewerPage(string previousPageTitle, Data.FileSystem.LocalFile localFile)
        {
            MSGViewerViewModel = new MSGViewerViewModel(previousPageTitle, localFile);
            // The binding context is set before InitializeComponent, so the XAML bindings already
            // have this view model as their source when they are created.
            BindingContext = MSGViewerViewModel;
            InitializeComponent();
        }
    }
}
