/*
 * Shows the details of one appointment by binding a view model built from the details model and a
 * calendar model. When the page reappears after a page above it is popped, it reloads the details
 * model, then either closes itself on result code "39" or shows any error and refreshes the
 * bindings.
 */
using System;
using System.Runtime.CompilerServices;
using FluentValidation.Results;
using PrisaRo.Modules.Kalender;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.TerminDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TerminDetailsPage : ModulePage
    {
        TerminDetailsModel tdm;
        TerminDetailsViewModel tvm;

        public TerminDetailsPage(TerminDetailsModel terminDetailsModel, KalenderModel kalenderModel)
        {
            InitializeComponent();

            NativeBackAllowed = false;

            tdm = terminDetailsModel;

            tvm = new TerminDetailsViewModel(terminDetailsModel, kalenderModel);

            BindingContext = tvm;
        }


        public override async void OnAppearingAfterPop()
        {
            var (errorMessage, resCode) = await tdm.UpdateFromSolrira();

            // This check runs before the error check, so on this code the page closes and no error
            // popup is shown.
            if (resCode == "39")
            {
                await ModulePage.PopAsync(true, 1, false, false);
                return;
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                Popup.Show(errorMessage);
            }

            // A null property name, by the INotifyPropertyChanged convention, marks every property
            // as changed, so all bindings re-read the reloaded model.
            tvm.NotifyPropertyChanged(null);

        }

    }
}
