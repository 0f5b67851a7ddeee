/*
 * Xamarin.Forms module page that receives its view model through the constructor and binds its
 * compiled XAML to it.
 */
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.TeamSelection
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class TeamSelectionPage : ModulePage
  {
    private readonly TeamSelectionViewModel teamSelectionViewModel;
    public TeamSelectionPage(TeamSelectionViewModel viewModel)
    {
      teamSelectionViewModel = viewModel;
      // Set before InitializeComponent so the XAML bindings resolve against this view model as
      // soon as they are created.
      BindingContext = teamSelectionViewModel;
      
      InitializeComponent();
    }
  }
}
