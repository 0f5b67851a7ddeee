/*
 * Defines a constructor for this part of the Xamarin.Forms page, which hands a settings path to
 * the ModulePage base and then builds the page's XAML content.
 */
using LabelMobile.Core.Data.Repositories;
using LabelMobile.Core.Enums;
using LabelMobile.Core.Helper.Connectivity;
using LabelMobile.Core.Helper.QRCode;
using LabelMobile.Core.Helper.WorkingTime;
using LabelMobile.Core.Resources;
using LabelMobile.Core.Services;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.Auftragwahl;
using PrisaRo.Modules.ModuleTemplate;
using LabelMobile.Resources;
using LabelMobile.Services;
using LabelMobile.Settings;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using Timer = System.Timers.Timer;
using PrisaRo.Data.Views;

namespace PrisaRo.Modules.Buchungen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BuchungenPage : ModulePage
    {
        /// <summary>
        /// The base constructor receives AppSettings.BuchungenVorlagenPath and runs before any line
        /// of this body.
        /// </summary>
        public BuchungenPage() : base(AppSettings.BuchungenVorlagenPath)
        {
            // Builds the controls declared in the page's XAML, compiled ahead of time because of
            // the XamlCompilation attribute.
            InitializeComponent();
        }
    }
}
