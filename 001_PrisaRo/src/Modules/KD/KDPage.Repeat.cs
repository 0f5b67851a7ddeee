/*
 * Code-behind for the KD page, a ModulePage whose XAML markup is compiled at build time.
 */
using LabelMobile.Converter;
using PrisaRo.Models.Validator;
using PrisaRo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using FFImageLoading.Forms;

namespace PrisaRo.Modules.KD
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KDPage : ModulePage
    {
        private KDViewModel KDViewModel { get; set; }
        public KDPage()
        {
            // Builds the controls declared in the XAML; named elements stay null until this call
            // returns.
            InitializeComponent();
        }
    }
}
