/*
 * Gives the XAML-compiled page class, which derives from ModulePage, a publicly readable and
 * writable view model property.
 */
using FFImageLoading.Forms;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.TextParser.V1;
using Microsoft.AppCenter.Crashes;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Kundendienst.Bearbeitung
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KDBearbeitungPage : ModulePage
    {
        /// <summary>
        /// A plain auto-property: any caller may swap the view model at any time.
        /// </summary>
        public KDBearbeitungViewModel KDBearbeitungViewModel { get; set; }
    }
}
