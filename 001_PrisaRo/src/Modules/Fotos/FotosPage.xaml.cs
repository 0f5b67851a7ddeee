/*
 * Binds the page to a photo view model, asks it to download the current image again when the page
 * is pushed and that image is unfinished, passes iOS safe-area insets to it on appearing, and
 * disposes its cancellation token source before the page is popped.
 */
using System;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Page = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page;

namespace PrisaRo.Modules.Fotos
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FotosPage : ModulePage
    {
        /// <summary>
        /// Set once in the constructor and used as the binding context, so every override acts on
        /// the same view model.
        /// </summary>
        public FotosViewModel FotosViewModel { get; set; }

        public FotosPage(FotosViewModel viewModel)
        {
            InitializeComponent();
            FotosViewModel = viewModel;
            BindingContext = FotosViewModel;
        }

        public override void OnPush()
        {
            // The empty-list check must come first, because indexing Images at Position would fail
            // on an empty list.
            if (FotosViewModel.Images.Count == 0 || FotosViewModel.Images[FotosViewModel.Position]
                .DownloadStatus == Data.FileSystem.FileDownloadStatus.Done)
                return;

            // Trigger Refresh of current Image
            FotosViewModel.DownloadImage(FotosViewModel.Images[FotosViewModel.Position],
                FotosViewModel.tokenSource.Token);
        }

        protected override void OnAppearing()
        {
            // Page here is the iOS-specific platform configuration alias, not Xamarin.Forms.Page.
            FotosViewModel.iOSSafeArea = Page.SafeAreaInsets(this.On<Xamarin.Forms.PlatformConfiguration.iOS>());
        }

        public override bool OnDisappearingBeforePop()
        {
            try
            {
                // An ObjectDisposedException raised here is swallowed, so the pop still goes
                // through to the base call.
                FotosViewModel.tokenSource.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // ignored
            }

            return base.OnDisappearingBeforePop();
        }
    }
}
