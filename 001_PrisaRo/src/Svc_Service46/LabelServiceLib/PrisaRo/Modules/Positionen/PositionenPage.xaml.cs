using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LabelMobile.Resources;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.AushubVerfuellung;

namespace PrisaRo.Modules.Positionen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PositionenPage : ModulePage
    {
        public PositionenPage(PositionenModel positionenModel)
        {
            InitializeComponent();

            BindingContext = new PositionenViewModel(positionenModel);
        }
    }
}
