/*
 * Wraps the given model in a view model, makes it the page's binding context, and forwards taps on
 * two list views to that view model's category and area selection.
 */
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
            // The binding context is set before InitializeComponent, so the XAML bindings find the
            // view model as soon as they are created.
            BindingContext = ArbeitskategorienViewModel;
            InitializeComponent();
        }

        void KategorienListviewItemTapped(object sender, ItemTappedEventArgs e)
        {
	        ArbeitskategorienViewModel.StyledArea kategorie = e.Item as ArbeitskategorienViewModel.StyledArea;

	        // List items are StyledArea wrappers, so the Arbeitskategorie is passed on rather than
	        // the wrapper.
	        ArbeitskategorienViewModel.SelectCategory(kategorie.Arbeitskategorie);
        }
        
        void BereicheListviewItemTapped(object sender, ItemTappedEventArgs e)
        {
	        ArbeitskategorienViewModel.StyledArea bereich = e.Item as ArbeitskategorienViewModel.StyledArea;

	        // Same pattern as the category list, using the wrapper's Arbeitsbereich.
	        ArbeitskategorienViewModel.SelectArea(bereich.Arbeitsbereich);
        }
    }
}
