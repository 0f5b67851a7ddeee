/*
 * Shows a short text message that dismisses itself. Show builds the toast, displays it and
 * schedules the dismissal on the main thread: wait durationMs, fade out over 500 ms, then pop.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Toast : BasePopup
    {
        #region Properties

        public string Text { get; set; }

        #endregion

        #region Methods

        public Toast(string text)
        {
            Text = text;
            // The frame sits at the bottom, inset 20 at the sides, 40 at the top and 90 at the
            // bottom.
            FrameVerticalLayoutOptions = LayoutOptions.EndAndExpand;
            FramePadding = new Thickness(10);
            FrameMargin = new Thickness(20, 40, 20, 90);
            // The handler's body is empty, so a background tap runs nothing here.
            BackgroundClickCommand = new Command(BackgroundClick);

            InitializeComponent();

            BindingContext = this;
        }

        public static void Show(string text, int durationMs = 1000)
        {
            var toast = new Toast(text);
            Popup.Show(toast);
            // With the default 1000 ms, the toast stays fully visible for about 1 s and is popped
            // after about 1.5 s.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Task.Delay(durationMs);
                await toast.FadeTo(0, 500);
                await toast.Pop();
            });
        }

        private void BackgroundClick()
        {
        }

        #endregion
    }
}
