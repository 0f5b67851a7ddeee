/*
 * Adds a settable AnlageDetailsViewModel property to the partial AnlageDetailsPage, whose XAML is
 * compiled at build time.
 */
using PrisaRo.Data;
using PrisaRo.Logger;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Utils;
using PrisaRo.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static PrisaRo.Types.LabelTypes;

namespace PrisaRo.Modules.AnlageDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnlageDetailsPage : ModulePage
    {
        /// <summary>
        /// Auto-property with no change notification; it stays null until some code assigns it.
        /// </summary>
        public AnlageDetailsViewModel AnlageDetailsViewModel { get; set; }
    }
}
