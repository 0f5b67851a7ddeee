/*
 * Shows a signature pad page whose view model is built from the given model, and gives that model
 * a reference to the page's pad control. When rotation is forced by setting and the message is
 * "ForceLandscape", it sends that message on appearing and "AllowAll" on disappearing.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using SignaturePad.Forms;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Unterschrift
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UnterschriftPage : ModulePage
    {
        UnterschriftModel unterschriftModel;
        bool RotatePage { get; set; }
        public string OrientationMsg;

        public UnterschriftPage (UnterschriftModel um, string orientationMsg)
        {
            InitializeComponent();
            this.NativeBackAllowed = false;
            this.unterschriftModel = um;
            this.OrientationMsg = orientationMsg;
            // Only the exact value "1" turns rotation on; any other stored value leaves it off.
            RotatePage = Einstellung.Lesen(Einstellung.Keys.ForceRotateSignaturePage) == "1";

            BindingContext = new UnterschriftViewModel(unterschriftModel);
            // Code holding the model can reach this page's pad control through this reference.
            unterschriftModel.signaturePadView = unterschrift;
        }
             
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if(RotatePage && OrientationMsg == "ForceLandscape")
            {
                MessagingCenter.Send(this, OrientationMsg);
            }

        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (RotatePage && OrientationMsg == "ForceLandscape")
            {
                // The condition matches OnAppearing, so "AllowAll" goes out only after a
                // "ForceLandscape" send.
                MessagingCenter.Send(this, "AllowAll");
            }

        }
    }
}
