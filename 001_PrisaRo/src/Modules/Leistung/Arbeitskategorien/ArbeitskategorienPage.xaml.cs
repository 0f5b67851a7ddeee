using PrisaRo.Controls;
using PrisaRo.Data.Database;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Leistung.Arbeitskategorien
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ArbeitskategorienPage : ModulePage
    {
        private ArbeitskategorienViewModel ArbeitskategorienViewModel { get; set; }
        
        public ArbeitskategorienPage(ArbeitskategorienModel arbeitskategorienModel)
        {
            ArbeitskategorienViewModel = new ArbeitskategorienViewModel(arbeitskategorienModel);
            BindingContext = ArbeitskategorienViewModel;
            InitializeComponent();
        }

        void KategorienListviewItemTapped(object sender, ItemTappedEventArgs e)
        {
	        ArbeitskategorienViewModel.StyledArea selectedHeart = e.Item as ArbeitskategorienViewModel.StyledArea;

	        ArbeitskategorienViewModel.SelectCategory(selectedHeart.Arbeitskategorie);
        }
        
        void BereicheListviewItemTapped(object sender, ItemTappedEventArgs e)
        {
	        ArbeitskategorienViewModel.StyledArea selectedHeart = e.Item as ArbeitskategorienViewModel.StyledArea;

	        ArbeitskategorienViewModel.SelectArea(selectedHeart.Arbeitsbereich);
        }
    }
}
