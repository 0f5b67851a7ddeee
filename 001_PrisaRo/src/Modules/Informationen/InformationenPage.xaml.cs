using System;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Informationen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InformationenPage : ModulePage
    {
        private InformationenViewModel InformationenViewModel { get; set; }

        public InformationenPage(string previousPageTitle)
        {
            InitializeComponent();

            InformationenViewModel = new InformationenViewModel(previousPageTitle);
            BindingContext         = InformationenViewModel;
        }

        protected override async void OnAppearing()
        {
            await InformationenViewModel.UpdateUnreadNews();
        }
    }
}
