/*
 * Handles the back button on the address details page and reacts to theme changes; what back does
 * depends on the view model's CanNavigateBack flag and on the address key it holds.
 */
using System.Xml.Serialization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Data;
using PrisaRo.Managers;
using PrisaRo.Modules.Phone;
using PrisaRo.Modules.Mail;
using PrisaRo.Modules.Map;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.AdresseEdit;
using PrisaRo.Modules.AufgabeList;
using PrisaRo.Modules.FotoList;
using PrisaRo.Modules.AnlageList;
using PrisaRo.Modules.Photos;
using PrisaRo.Modules.PhonePicker;
using PrisaRo.Modules.DokumentList;
using PrisaRo.Resources;

namespace PrisaRo.Modules.AdresseDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AdresseDetailsPage : ModulePage, IThemeChangedDelegate
    {
        public AdresseDetailsPage()
        {
            InitializeComponent();
        }

        protected override bool HandleBackButton()
        {
            // When going back is blocked, the page stops listening for module navigate-to messages
            // and hands control to the navigation manager's forward intersection instead.
            if (ViewModel.AdresseDetailsModel.CanNavigateBack == false)
            {
                MessagingCenter.Unsubscribe<ModuleTemplateViewModel, ModuleData>(this, NavigationManager.NavigateToMessageKey);
                NavigationManager.Instance.SetNavigationForwardIntersection();
                return true;
            }

            // Otherwise the navigation manager decides the target from the current address key;
            // both branches return true.
            NavigationManager.Instance.CheckNavigateBack(ViewModel.AdresseDetailsModel.AdresseKey);

            return true;
        }

        #region IThemeChangedDelegate implementation

        public void ThemeChanged(Theme theme)
        {
            // Reassigns the view model as binding context on each theme change.
            BindingContext = ViewModel;
        }

        #endregion
    }
}
