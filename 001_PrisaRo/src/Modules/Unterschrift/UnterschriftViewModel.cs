/*
 * Shows the signature page without sidebar or stamp bar and, when editing is finished, asks the
 * model to save and then leaves the page.
 */
using System;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Unterschrift
{
    public class UnterschriftViewModel : ModulePageViewModel
    {
        public UnterschriftModel UnterschriftModel { get; protected set; }
        public System.Windows.Input.ICommand FinishEditModeCommand { get; protected set; }

        public UnterschriftViewModel(UnterschriftModel umodel) : base(umodel)
        {
            this.UnterschriftModel = umodel;

            this.FinishEditModeCommand = new Xamarin.Forms.Command(this.FinishEditMode);

            this.IsSidebarVisible = false;
            this.HideStampBar = true;
        }

        /// <summary>
        /// Sends Save through UpdateModel with a callback that pops the page stack by the model's
        /// PopCount and reports true.
        /// </summary>
        private async void FinishEditMode()
        {
            UnterschriftModel.UnterschriftParameters updateParameters = new UnterschriftModel.UnterschriftParameters
            {
                Save = true
            };

            await UpdateModel(updateParameters, async () =>
            {
                await ModulePage.PopAsync(true, this.UnterschriftModel.PopCount, true, false);
                return true;
            }, null);
        }
    }
}
