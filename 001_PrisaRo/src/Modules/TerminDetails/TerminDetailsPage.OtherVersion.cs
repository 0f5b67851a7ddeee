/*
 * Builds the appointment details page: the constructor loads the XAML layout first, then stores
 * the calendar and details models and creates a TerminDetailsViewModel over the same two model
 * instances.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


using PrisaRo.Models;
using PrisaRo.Overlays;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Kundendienst.Ansicht;
using PrisaRo.Modules.Kalender;
using PrisaRo.Modules.ProjektDetails;

namespace PrisaRo.Modules.TerminDetails
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TerminDetailsPage : ModulePage
	{
		public TerminDetailsPage(TerminDetailsModel terminDetailsModel, KalenderModel kalenderModel)
        {
            InitializeComponent();

            KalenderModel = kalenderModel;

            Model = terminDetailsModel;
            ViewModel = new TerminDetailsViewModel(terminDetailsModel, kalenderModel);
		}
    }
}
