/*
 * Shows a projects page bound to a view model wrapping the given model, and refreshes the model's
 * last project when the page reappears after a pop.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Projekte
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjektePage : Modules.ModuleTemplate.ModulePage
    {
        public ProjektePage(ProjekteModel projekteModel)
        {
            this.BindingContext = new ProjekteViewModel(projekteModel);
            InitializeComponent();
        }

        /// <summary>
        /// The cast assumes BindingContext is still the ProjekteViewModel set in the constructor;
        /// any other object throws InvalidCastException.
        /// </summary>
        public override void OnAppearingAfterPop()
        {
            ((ProjekteViewModel)this.BindingContext).ProjekteModel.UpdateLetztesProjekt();
        }
    }
}
