/*
 * View model of the AI request page. A command sends the bound Prompt, then writes the answer or
 * the error text to Result, and change notifications keep the view in step.
 */
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Modules.KIChat
{
    public class KIChatViewModel : ModulePageViewModel
    {
        string _Prompt = "";
        string _Result = "";

        public KIChatViewModel(string previousPageTitle) 
            : base(previousPageTitle, "KI-Anfrage")
        {
        }

        public string Prompt
        {
            get { return _Prompt; }
            set { _Prompt = value; NotifyPropertyChanged("Prompt"); }
        }

        public string Result
        {
            get { return _Result; }
            set { _Result = value; NotifyPropertyChanged("Result"); }
        }

        /// <summary>
        /// The expression body creates a new Command each time the property is read.
        /// </summary>
        public ICommand SendPromptCommand => new Command(async () => 
        {
            // Clearing Result first hides the previous answer while the request runs.
            Result = "";
            OpenAI.AiResult result = await OpenAI.SendKi(Prompt, OpenAI.BausteinTyp.KeinBaustein);
            if (string.IsNullOrEmpty(result?.ErrorMessage))
            {
                Result = result.Response;
            }
            else
            {
                Result = result.ErrorMessage;
            }
        });
    }
}
