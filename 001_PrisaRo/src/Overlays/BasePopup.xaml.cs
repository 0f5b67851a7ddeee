/*
 * A page shown modally that acts as a popup. Its constructor sets frame layout defaults, which are
 * exposed as bindable properties for the XAML, and wires the close and background-tap commands.
 * Push shows the page on the main page's modal stack without animation. Each pop path fades the
 * page out, removes the top modal page if one exists, and may then run a callback or task. All pop
 * paths share the IsProcessing flag, so a pop requested while another is in progress is ignored.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BasePopup : ContentPage
    {
        /// <summary>
        /// The constructor replaces each default below except the vertical layout options, which
        /// keeps default(LayoutOptions).
        /// </summary>
        public static readonly BindableProperty FrameCornerRadiusProperty = BindableProperty.Create(nameof(FrameCornerRadius), typeof(float), typeof(BasePopup), 0f, BindingMode.OneWay);
        public static readonly BindableProperty FramePaddingProperty = BindableProperty.Create(nameof(FramePadding), typeof(Thickness), typeof(BasePopup), default(Thickness), BindingMode.OneWay);
        public static readonly BindableProperty FrameMarginProperty = BindableProperty.Create(nameof(FrameMargin), typeof(Thickness), typeof(BasePopup), default(Thickness), BindingMode.OneWay);
        public static readonly BindableProperty FrameVerticalLayoutOptionsProperty = BindableProperty.Create(nameof(FrameVerticalLayoutOptions), typeof(LayoutOptions), typeof(BasePopup), default(LayoutOptions), BindingMode.OneWay);
        public static readonly BindableProperty FrameHorizontalLayoutOptionsProperty = BindableProperty.Create(nameof(FrameHorizontalLayoutOptions), typeof(LayoutOptions), typeof(BasePopup), default(LayoutOptions), BindingMode.OneWay);
        public static readonly BindableProperty CloseCommandProperty = BindableProperty.Create(nameof(CloseCommand), typeof(ICommand), typeof(BasePopup), null, BindingMode.OneWay);
        public static readonly BindableProperty BackgroundClickCommandProperty = BindableProperty.Create(nameof(BackgroundClickCommand), typeof(ICommand), typeof(BasePopup), null, BindingMode.OneWay);
        public Thickness FrameMargin
        {
            get { return (Thickness)GetValue(FrameMarginProperty); }
            set { SetValue(FrameMarginProperty, value); }
        }
        public float FrameCornerRadius
        {
            get => (float)GetValue(FrameCornerRadiusProperty);
            set => SetValue(FrameCornerRadiusProperty, value);
        }
        public LayoutOptions FrameVerticalLayoutOptions
        {
            get => (LayoutOptions)GetValue(FrameVerticalLayoutOptionsProperty);
            set => SetValue(FrameVerticalLayoutOptionsProperty, value);
        }
        public LayoutOptions FrameHorizontalLayoutOptions
        {
            get => (LayoutOptions)GetValue(FrameHorizontalLayoutOptionsProperty);
            set => SetValue(FrameHorizontalLayoutOptionsProperty, value);
        }
        public Thickness FramePadding
        {
            get => (Thickness)(GetValue(FramePaddingProperty));
            set => SetValue(FramePaddingProperty, value);
        }
        public ICommand CloseCommand
        {
            get => (ICommand)GetValue(CloseCommandProperty);
            set => SetValue(CloseCommandProperty, value);
        }
        public ICommand BackgroundClickCommand
        {
            get => (ICommand)GetValue(BackgroundClickCommandProperty);
            set => SetValue(BackgroundClickCommandProperty, value);
        }

        /// <summary>
        /// While true, Pop, both PopAndInvokeAction overloads and PopAndAwaitTask return at once
        /// without doing anything.
        /// </summary>
        private bool IsProcessing { get; set; }

        public BasePopup()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            // Only on iOS is the page content pushed down by 40 units of top padding.
            if (Device.RuntimePlatform == "iOS")
            {
                Padding = new Thickness(0, 40, 0, 0);
            }
            FramePadding = new Thickness(20);
            // Left 20, top 40, right 20, bottom 50.
            FrameMargin = new Thickness(20,40,20,50);
            FrameCornerRadius = 5f;
            FrameHorizontalLayoutOptions = new LayoutOptions(LayoutAlignment.Center, false);
            // The frame values are assigned before InitializeComponent and the commands after it.
            // A frame value set in the XAML would replace the default assigned above.
            InitializeComponent();

            CloseCommand = new Command(Close);
            BackgroundClickCommand = new Command(BackgroundClick);
        }
        
        /// <summary>
        /// The false argument disables the push animation, and the page goes onto the modal stack
        /// of Application.Current.MainPage.
        /// </summary>
        public async Task Push()
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(this, false);
        }

        public async Task Pop()
        {
            if (IsProcessing)
            {
                return;
            }
            IsProcessing = true;
            await PopWithoutProcessing();
            IsProcessing = false;
        }

        private async Task PopWithoutProcessing()
        {
            // Opacity is faded to 0 over 50 ms before the page is removed.
            await this.FadeTo(0,50);
            // The count check skips PopModalAsync when the stack is empty. Otherwise it removes
            // whichever page is on top of the modal stack.
            if (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
            {
                await Application.Current.MainPage.Navigation.PopModalAsync(false);
            }
        }
        public async Task PopAndInvokeAction<T>(Action<T> action, T parameter)
        {
            if (IsProcessing)
            {
                return;
            }
            IsProcessing = true;
            await PopWithoutProcessing();
            // The action runs only after the page has been removed. A null action is skipped, and
            // the flag is still cleared.
            action?.Invoke(parameter);
            IsProcessing = false;
        }
        public async Task PopAndInvokeAction(Action action)
        {
            if (IsProcessing)
            {
                return;
            }
            IsProcessing = true;
            await PopWithoutProcessing();
            action?.Invoke();
            IsProcessing = false;
        }
        /// <summary>
        /// The task is awaited before the flag is cleared, so every further pop stays blocked until
        /// the task completes.
        /// </summary>
        public async Task PopAndAwaitTask(Func<Task> task)
        {
            if (IsProcessing)
            {
                return;
            }
            IsProcessing = true;
            await PopWithoutProcessing();
            if (task != null)
            {
                await task();
            }
            IsProcessing = false;
        }

        /// <summary>
        /// Declared async void so it matches the Command(Action) constructor used for CloseCommand.
        /// </summary>
        public async void Close()
        {
            await Pop();
        }

        public async void BackgroundClick()
        {
            // On macOS a background tap does nothing, so only CloseCommand can close the popup
            // there.
            if (Device.RuntimePlatform == "macOS")
            {
                return;
            }
            await Pop();
        }
    }
}
