using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Data;

namespace PrisaRo.Modules.AddAddress
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddAddressPage : ModulePage
    {
        /// <summary>
        /// Page erstellen.
        /// </summary>
        /// <param name="previousPageTitle">Titel der vorherigen Seite</param>
        /// <param name="createAddressDelegate">Callback nach dem Adresse hinzugefügt wurde</param>
        public AddAddressPage(string previousPageTitle, ICreateAddressDelegate createAddressDelegate)
        {
            // The view model is set before InitializeComponent, so the XAML bindings already find
            // it when they are created during component initialisation.
            this.BindingContext = new AddAddressViewModel(previousPageTitle, createAddressDelegate);
            InitializeComponent();
        }
    }
}
