/*
 * Declares an empty part of the LeistungDetailsPage partial class and Erfassungskontrolle, a plain
 * class holding two strings and a Xamarin.Forms color, with no logic.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Models;
using System.Dynamic;
using Plugin.Media;
using Plugin.Media.Abstractions;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace PrisaRo.Modules.Kundendienst.LeistungDetails
{
    public partial class LeistungDetailsPage : ModulePage
    {
    }

    public class Erfassungskontrolle
    {
        /// <summary>
        /// Beschriftung and Text stay null until a caller assigns them.
        /// </summary>
        public string Beschriftung { get; set; }
        public string Text { get; set; }
        public Color TextColor { get; set; }
    }
}
