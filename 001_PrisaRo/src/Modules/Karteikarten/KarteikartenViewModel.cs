/*
 * View model for the card list page: it keeps the typed model and offers a command that asks the
 * model to show the edit page. It also exposes whether editing is allowed.
 */
using PrisaRo.Data;
using static PrisaRo.Models.Feature;
using PrisaRo.Modules.ModuleTemplate;
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Modules.Karteikarten
{
    public class KarteikartenViewModel : ModulePageViewModel
    {
        public KarteikartenModel KarteikartenModel { get; protected set; }
        public ICommand ShowKarteikarteEditCommand { get; protected set; }

        /// <summary>
        /// Read once when the instance is built, so a later change to the feature setting does not
        /// affect an existing view model.
        /// </summary>
        public bool IsEditingAllowed { get; } = CustomFeatures.ChangeKarteikarte.IsSet();

        public KarteikartenViewModel(KarteikartenModel karteikartenModel) : base(karteikartenModel)
        {

            KarteikartenModel = karteikartenModel;

            ShowKarteikarteEditCommand = new Command(ShowKarteikarteEdit);
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        /// <summary>
        /// async void so it fits the Action that Command expects; the edit page is only requested
        /// through UpdateModel with ShowEditPage set.
        /// </summary>
        async void ShowKarteikarteEdit()
        {
            var updateParams = new KarteikartenModel.KarteikarteParameters { ShowEditPage = true };
            await UpdateModel(updateParams);
        }
    }
}
