/*
 * Builds the page's compiled XAML layout on construction and exposes its binding context typed as
 * the details view model.
 */
using LabelMobile.Localization;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.TerminDetails.Windows.NewDateConfirm;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.TerminDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TerminDetailsPage : ModulePage
    {
		/// <summary>
		/// Hides the base property; the "as" cast yields null whenever the binding context is unset
		/// or another type.
		/// </summary>
		private new TerminDetailsViewModel BindingContext => base.BindingContext as TerminDetailsViewModel;

		public TerminDetailsPage()
        {
            InitializeComponent();
        }
    }
}
