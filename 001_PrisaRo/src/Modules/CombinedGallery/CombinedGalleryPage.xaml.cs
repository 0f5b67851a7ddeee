/*
 * Shows a gallery in a collection view whose binding context is a view model built from the
 * constructor arguments. The page passes the view's height and scroll offsets to that view model
 * and jumps back to the top when it reports a new item. The gallery is initialized only after the
 * collection view first gets a positive height.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Modules.CombinedGallery.Settings;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.CombinedGallery
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CombinedGalleryPage
    {
        private CombinedGalleryViewModel CombinedGalleryViewModel { get; set; }
        /// <summary>
        /// Set on the first usable size allocation so InitializeGallery runs once, although
        /// OnSizeAllocated fires on every layout pass.
        /// </summary>
        private bool InitializationStarted { get; set; }

        public CombinedGalleryPage(
                GallerySettings gallerySettings,
                string previousPageTitle,
                bool showHomeSidebarButton = true)
        {
            InitializeComponent();
            CombinedGalleryViewModel
                    = new CombinedGalleryViewModel(gallerySettings, previousPageTitle, showHomeSidebarButton);
            BindingContext = CombinedGalleryViewModel;
            CombinedGalleryViewModel.NewItemAdded += (s, e) =>
            {
                // Jumps to the first item without animation.
                CollectionView.ScrollTo(0, -1, ScrollToPosition.Start, false);
            };
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Layout can run before the collection view has a height; size-dependent values need a
            // positive one.
            if (CollectionView.Height <= 0)
            {
                return;
            }

            // Recomputed on every allocation, not only the first, so size changes after startup
            // are also handled.
            CombinedGalleryViewModel.CalcAndSetScreenSizeDependentProperties(CollectionView.Height);

            if (InitializationStarted)
            {
                return;
            }
            InitializationStarted = true;
            CombinedGalleryViewModel.InitializeGallery();
        }

        #pragma warning disable IDE1006
#nullable enable
        void CollectionView_Scrolled(object? sender, ItemsViewScrolledEventArgs e)
#nullable disable
        #pragma warning restore IDE1006
        {
            // Sends the current vertical offset together with the visible height.
            CombinedGalleryViewModel.OnScrollEvent(e.VerticalOffset, CollectionView.Height);
        }
    }
}
