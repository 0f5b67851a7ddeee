/*
 * A modal page that shows a title, a message and an optional progress value while work runs, and
 * lets the user request cancellation. It is its own binding context, so the XAML reads these
 * properties directly and each setter's change notification updates the view. Callers push it with
 * Show, update it through the setter methods, check GetIsCanceled or TokenSource's token, and
 * remove it with FadeOutAndPop.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingOverlay : ContentPage, INotifyPropertyChanged, Interfaces.ILoader
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling setter's name, so each property setter raises the
        /// event for itself without passing a string.
        /// </summary>
        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Prefix and infix raise no notification and only take effect on the next SetMessage call;
        /// with prefix "A: " and infix "B ", SetMessage("x") shows "A: B x". An unset part
        /// concatenates as empty.
        /// </summary>
        private string MessagePrefix { get; set; }
        private string MessageInfix { get; set; }

        private string _Title;
        private string _Message;
        private double? _Progress;
        private string _CancelButtonText;
        private bool _IsCanceled;

        public string Title { get { return this._Title; } set { this._Title = value; this.NotifyPropertyChanged(); } }
        public string Message { get { return this._Message; } set { this._Message = value; this.NotifyPropertyChanged(); } }
        public double? Progress { get { return this._Progress; } set { this._Progress = value; this.NotifyPropertyChanged(); } }
        public string CancelButtonText { get { return this._CancelButtonText; } private set { this._CancelButtonText = value; this.NotifyPropertyChanged(); } }
        public bool IsCanceled { get { return this._IsCanceled; } private set { this._IsCanceled = value; this.NotifyPropertyChanged(); } }

        public System.Windows.Input.ICommand CancelCommand { get; protected set; }
        public bool IsInterruptible { get; protected set; }

        public CancellationTokenSource TokenSource { get; set; }

        public LoadingOverlay(string message = "", string title = "", bool isInterruptible = false)
        {
            this.InitializeComponent();

            // Starts fully transparent so OnAppearing can fade the background in.
            this.BackgroundView.Opacity = 0;

            this.Title = title;
            this.Message = message;
            this.CancelButtonText = "Abbrechen";
            this.IsInterruptible = isInterruptible;

            this.CancelCommand = new Command(this.Cancel);

            this.TokenSource = new CancellationTokenSource();

            this.BindingContext = this;
        }

        public async Task Show()
        {
            // Pushed without platform animation; the visible transition comes from the fade in
            // OnAppearing.
            await App.Current.MainPage.Navigation.PushModalAsync(this, false);
        }

        private void Cancel()
        {
            this.CancelButtonText = "Wird abgebrochen...";
            this.IsCanceled = true;
            // Cancel does not close the page; the running work must observe the token or
            // IsCanceled and then call FadeOutAndPop itself.
            this.TokenSource.Cancel();
        }

        public async Task FadeOutAndPop()
        {
            // The count check avoids popping an empty modal stack; the pop removes whichever modal
            // page is on top.
            if (App.Current.MainPage.Navigation.ModalStack.Count > 0)
            {
                await App.Current.MainPage.Navigation.PopModalAsync(false);
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            object color;
            // The resource must exist, because TryGetValue otherwise leaves color null and
            // unboxing null to Color throws.
            App.Current.Resources.TryGetValue("OverlayBackgroundColor", out color);

            this.BackgroundView.BackgroundColor = (Color)color;
            // The 100 ms fade is not awaited, so OnAppearing returns before the animation
            // finishes.
            this.BackgroundView.FadeTo(1, 100, null);
        }

        public void SetMessage(string message)
        {
            this.Message = this.MessagePrefix + this.MessageInfix + message;
        }

        public void SetProgress(double? progress)
        {
            this.Progress = progress;
        }

        public void SetMessagePrefix(string messagePrefix)
        {
            this.MessagePrefix = messagePrefix;
        }

        public void SetMessageInfix(string messageInfix)
        {
            this.MessageInfix = messageInfix;
        }

        public double? GetProgress()
        {
            return this.Progress;
        }

        public bool GetIsCanceled()
        {
            return this.IsCanceled;
        }
    }
}
