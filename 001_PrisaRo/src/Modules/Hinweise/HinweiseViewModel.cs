/*
 * Holds a page's model, three label and text pairs, and a command that runs an update through the
 * base class with a new parameter object.
 */
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Modules.Hinweise
{
    public class HinweiseViewModel : ModulePageViewModel
    {
        public ICommand SendRequestHinweiseCommand { get; protected set; }

        public string LabelText1 { get; set; }
        public string Text1 { get; set; }


        public string LabelText2 { get; set; }
        public string Text2 { get; set; }

        public string LabelText3 { get; set; }
        public string Text3 { get; set; }

        /// <summary>
        /// The same instance is also handed to the base constructor.
        /// </summary>
        public HinweiseModel HinweiseModel { get; protected set; }

        public HinweiseViewModel(HinweiseModel hinweiseModel) : base(hinweiseModel)
        {
            this.HinweiseModel = hinweiseModel;
            // No canExecute delegate is given, so the command can run at any time.
            SendRequestHinweiseCommand = new Command(SendRequestHinweise);            
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        public async void SendRequestHinweise()
        {
            // The parameters keep their default values; nothing from the Text properties is copied
            // in.
            HinweiseModel.HinweiseParameters parameters = new HinweiseModel.HinweiseParameters();
            await UpdateModel(parameters);
        }
    }
}
