using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Kundendienst.Services;
using LabelMobile.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LabelMobile.CustomClasses;
using LabelMobile.Mobile;
using PrisaRo.Models;
using System.Dynamic;
using Plugin.Media;
using Plugin.Media.Abstractions;
using ZXing;
using ZXing.Net.Mobile.Forms;
using ZXing.Net.Mobile.Core;
using static PrisaRo.Models.LeistungMitMitarbeitern;
using PrisaRo.Modules.Musterbestellung;

namespace PrisaRo.Modules.Kundendienst.LeistungDetails
{
    public partial class LeistungDetailsPage : ModulePage
    {
    }

    public class Erfassungskontrolle
    {
        public string Beschriftung { get; set; }
        public string Text { get; set; }
        public Color TextColor { get; set; }
    }
}
