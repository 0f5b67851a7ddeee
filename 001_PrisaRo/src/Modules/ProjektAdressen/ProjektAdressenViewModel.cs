/*
 * Shows the addresses of a project and opens the details page of the address the user picks.
 */
using System.Windows.Input;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.AdresseDetails;
using Xamarin.Forms;

namespace PrisaRo.Modules.ProjektAdressen
{
    public class ProjektAdressenViewModel : ModulePageViewModel
    {
        public ICommand OpenAdresseDetailsCommand { get; protected set; }

        public ProjektAdressenModel ProjektAdressenModel { get; protected set;}

        public ProjektAdressenViewModel(ProjektAdressenModel projektAdressenModel) : base(projektAdressenModel)
        {
            this.OpenAdresseDetailsCommand = new Command(OpenAdresseDetails);
            ProjektAdressenModel = projektAdressenModel;
        }

        /// <summary>
        /// The command parameter must be a boxed int label id, or the cast throws. The current page
        /// title becomes the previous title of the details page. UpdateModel receives the details
        /// model, its parameters and a callback that pushes the details page onto the module page.
        /// </summary>
        public async void OpenAdresseDetails(object parameter)
        {
            int labelId = (int)parameter;

            //Öffne die Details des ausgewählten Projektes
            AdresseDetailsModel adresseDetailsModel = new AdresseDetailsModel(Model.PageTitle);
            AdresseDetailsModel.AdresseDetailsParameters parameters = new AdresseDetailsModel.AdresseDetailsParameters() { LabelId = labelId };
            await UpdateModel(adresseDetailsModel, parameters, async () => { await ModulePage.PushAsync(new AdresseDetailsPage(adresseDetailsModel, null), true); return true; });
        }
    }
}
