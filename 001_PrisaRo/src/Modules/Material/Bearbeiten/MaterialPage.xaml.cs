/*
 * Shows a material through a view model bound as page context, refreshing it when a page above is
 * popped.
 */
using PrisaRo.Controls;
using PrisaRo.Converters;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace PrisaRo.Modules.Material
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MaterialPage : ModulePage
    {
        private MaterialViewModel MaterialViewModel { get; set; }

        public MaterialPage(MaterialModel materialModel)
        {
            MaterialViewModel = new MaterialViewModel(materialModel);
            // Set before InitializeComponent so the XAML bindings find their source as they are
            // created.
            BindingContext = MaterialViewModel;

            InitializeComponent();

            NativeBackAllowed = false;
        }

        public override void OnAppearingAfterPop()
        {
            MaterialViewModel.SetCountToDefault();
            // Raised by hand so views bound to FotosText refresh after returning.
            MaterialViewModel.NotifyPropertyChanged(nameof(MaterialViewModel.FotosText));
            base.OnAppearingAfterPop();
        }
    }
}
