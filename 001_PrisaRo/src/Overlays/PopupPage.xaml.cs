/*
 * Shows a modal popup that can hold a message, an optional single-line entry or multi-line editor
 * with a character counter, and confirm/cancel buttons. The constructor stores every option on the
 * page and makes the page its own binding context. Show pushes it onto the modal stack, and
 * OnAppearing fades the background in and focuses the input. Confirm, Cancel and background taps
 * all go through FadeOutAndPop before any caller callbacks run. OnDisappearing then notifies the
 * page now on top of the navigation stack.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupPage : ContentPage
    {
        /// <summary>
        /// Only these three text properties are bindable, so they are the ones the view refreshes
        /// after construction; the plain properties below are read once when BindingContext is set.
        /// </summary>
        public static readonly BindableProperty EntryTextProperty = BindableProperty.Create(nameof(EntryText), typeof(string), typeof(PopupPage), null, BindingMode.TwoWay);
        public static readonly BindableProperty EditorTextProperty = BindableProperty.Create(nameof(EditorText), typeof(string), typeof(PopupPage), null, BindingMode.TwoWay);
        public static readonly BindableProperty CurrentAndMaxLengthTextProperty = BindableProperty.Create(nameof(CurrentAndMaxLengthText), typeof(string), typeof(PopupPage), null, BindingMode.OneWay);

        public string Message { get; protected set; }
        public bool IsMessageCentered { get; protected set; }
        public TextAlignment MessageTextAlignment => IsMessageCentered ? TextAlignment.Center : TextAlignment.Start;

        /// <summary>
        /// Without cancel text the confirm button expands to fill the row; with it, the decline
        /// button expands instead and confirm keeps its natural width.
        /// </summary>
        public LayoutOptions ConfirmButtonHorizontalLayoutOptions => string.IsNullOrEmpty(CancelText) ? new LayoutOptions(LayoutAlignment.End, true) : new LayoutOptions(LayoutAlignment.End, false);
        public LayoutOptions DeclineButtonHorizontalLayoutOptions => string.IsNullOrEmpty(CancelText) ? new LayoutOptions(LayoutAlignment.End, false) : new LayoutOptions(LayoutAlignment.End, true);

        public bool ShowEntry { get; set; }
        public bool EntryIsPassword { get; set; }

        public string EntryText { get => (string) GetValue(EntryTextProperty); set => SetValue(EntryTextProperty, value); }
        public string EntryPlaceholderText { get; set; }
        public Action<string> EntryAction { get; set; }

        public bool ShowEditor { get; set; }

        public double EditorHeight { get; set; }

        public string EditorText { get => (string) GetValue(EditorTextProperty); set => SetValue(EditorTextProperty, value); }
        public string EditorPlaceholderText { get; set; }
        public int MaxLength { get; set; }

        public string CurrentAndMaxLengthText { get => (string) GetValue(CurrentAndMaxLengthTextProperty); set => SetValue(CurrentAndMaxLengthTextProperty, value); }
        public Action<string> EditorAction { get; set; }

        public bool ShowTextVerbessernButton { get; set; }
        /// <summary>
        /// All four conditions must hold: the caller asked for the button, the feature is set, and
        /// neither stored setting reads "0".
        /// </summary>
        public bool ShowTextVerbessernButtonVisible => ShowTextVerbessernButton && 
                                                       Models.Feature.CustomFeatures.KIHilfsfunktionen.IsSet() &&
                                                       Data.Einstellung.Lesen(Data.Einstellung.Keys.KIVerfuegbar) != "0" &&
                                                       Data.Einstellung.Lesen(Data.Einstellung.Keys.KIVerbessernVerfuegbar) != "0";

        public bool CancelOnBackgroundClick { get; set; }
        public ICommand ConfirmCommand { get; set; }
        public string ConfirmText { get; protected set; }
        private Func<System.Threading.Tasks.Task> ConfirmTask { get; set; }
        public Action ConfirmAction { get; set; }
        /// <summary>
        /// Short labels get a minimum width of 62, so "Ok" (length 2) yields 62; labels of five or
        /// more characters get -1 and use their natural width.
        /// </summary>
        public int ConfirmMinimumWidth => ConfirmText.Length >= 5 ? -1 : 62;
        public ICommand CancelCommand { get; set; }
        public ICommand BackgroundClickCommand { get; set; }
        public string CancelText { get; protected set; }
        public Action CancelAction { get; set; }
        public int CancelMinimumWidth => CancelText.Length >= 5 ? -1 : 62;
        /// <summary>
        /// Guards FadeOutAndPop so a second tap during the fade does not pop a second modal page.
        /// </summary>
        private bool IsPopping { get; set; }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // After this popup closes, the last page of the main navigation stack is told through
            // IOverlayDelegate that the overlay has gone.
            int stackSize = Application.Current.MainPage.Navigation.NavigationStack.Count;

            if (stackSize > 0 && Application.Current.MainPage.Navigation.NavigationStack[stackSize - 1] is IOverlayDelegate page)
                page.OnOverlayClosed();
        }

        public LayoutOptions FrameVerticalLayoutOptions { get; protected set; }

        public PopupPage(string message = "", string title = "", bool isMessageCentered = false, string confirmText = "Ok", Func<System.Threading.Tasks.Task> confirmTask = null, Action confirmAction = null,
                         string cancelText = "", Action cancelAction = null, bool cancelOnBackground = true,
                         bool showEntry = false, string entryText = "", bool entryIsPassword = false, string entryPlaceholderText = "", Action<string> entryAction = null,
                         bool showEditor = false, string editorText = "", double editorHeight = 200, string editorPlaceholderText = "", int editorMaxLength = -1, Action<string> editorAction = null, bool showTextVerbessernButton = false)
        {
            InitializeComponent();

            // Starts the background transparent; OnAppearing fades it in over 100 ms.
            BackgroundView.Opacity = 0;

            Title = title;
            Message = message;
            IsMessageCentered = isMessageCentered;
            MaxLength = editorMaxLength;

            ShowEntry = showEntry;

            if (ShowEntry)
            {
                // Entry values are only stored when the entry is shown, so EntryText otherwise
                // stays null and EntryAction stays unset.
                EntryText = entryText ?? "";
                EntryIsPassword = entryIsPassword;
                EntryPlaceholderText = entryPlaceholderText;
                EntryAction = entryAction;
            }

            ShowEditor = showEditor;

            if (ShowEditor)
            {
                EditorText = editorText ?? "";
                EditorHeight = editorHeight;
                EditorPlaceholderText = editorPlaceholderText;
                EditorAction = editorAction;
                // The improve-text button is tied to the editor and is only enabled when the
                // editor is shown.
                ShowTextVerbessernButton = showTextVerbessernButton;
            }

            ConfirmCommand = new Command(Confirm);
            ConfirmText = confirmText;
            ConfirmTask = confirmTask;
            ConfirmAction = confirmAction;

            CancelCommand = new Command(Cancel);
            BackgroundClickCommand = new Command(BackgroundClick);
            CancelText = cancelText;
            CancelAction = cancelAction;

            // Popups with an input sit at the top of the screen; plain messages are centred
            // vertically.
            if (ShowEntry || ShowEditor)
                FrameVerticalLayoutOptions = new LayoutOptions(LayoutAlignment.Start, false);
            else
                FrameVerticalLayoutOptions = new LayoutOptions(LayoutAlignment.Center, false);

            CancelOnBackgroundClick = cancelOnBackground;

            // Editor popups ignore background taps whatever cancelOnBackground says.
            if (ShowEditor)
                CancelOnBackgroundClick = false;

            // Must come last, because the view reads the plain properties only when the binding
            // context is set.
            BindingContext = this;
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == EditorTextProperty.PropertyName && ShowEditor)
            {
                // Produces the counter text, e.g. "Hallo" with MaxLength 200 gives "5 / 200
                // Zeichen"; the entry branch uses the same MaxLength, which comes from
                // editorMaxLength.
                CurrentAndMaxLengthText = $"{EditorText?.Length.ToString() ?? "0"} / {MaxLength.ToString()} Zeichen";
            }
            else if (propertyName == EntryTextProperty.PropertyName && ShowEntry)
            {
                CurrentAndMaxLengthText = $"{EntryText?.Length.ToString() ?? "0"} / {MaxLength.ToString()} Zeichen";
            }
        }

        public void Show()
        {
            int modalIndex = Application.Current.MainPage.Navigation.ModalStack.Count;

            // If the topmost modal page is already a popup with the same message, nothing is
            // pushed, which keeps repeated calls from stacking identical popups.
            if (modalIndex > 0 && Application.Current.MainPage.Navigation.ModalStack[modalIndex - 1] is PopupPage page && page.Message == Message)
                return;

            Application.Current.MainPage.Navigation.PushModalAsync(this, false);
        }

        private async void Confirm()
        {
            // The popup is removed first; then the entry and editor callbacks get the current
            // text, ConfirmTask is awaited, and ConfirmAction runs last.
            await FadeOutAndPop();

            EntryAction?.Invoke(EntryText);
            EditorAction?.Invoke(EditorText);

            if (ConfirmTask != null)
                await ConfirmTask();

            ConfirmAction?.Invoke();
        }

        private async void Cancel()
        {
            await FadeOutAndPop();

            CancelAction?.Invoke();
        }

        private void BackgroundClick()
        {
            if (!CancelOnBackgroundClick)
                return;

            // Background taps take the same path as the cancel button, including CancelAction.
            Cancel();
        }

        private async System.Threading.Tasks.Task FadeOutAndPop()
        {
            if (IsPopping)
                return;

            IsPopping = true;

            await this.FadeTo(0, 50);

            // Pops only when a modal page exists, so a close with an empty modal stack does not
            // fail.
            if (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
                await Application.Current.MainPage.Navigation.PopModalAsync(false);

            IsPopping = false;
        }

        /// <summary>
        /// A new command is created on every read of the property.
        /// </summary>
        public ICommand SendKICommand => new Command(async () =>
        {
            if (string.IsNullOrEmpty(EditorText))
            {
                Popup.Show("Geben Sie einen Text zum verbessern ein.");
                return;
            }

            // The editor text is sent with the improvement type. An error message takes
            // precedence; otherwise a non-empty response is offered in a second popup whose
            // confirm action writes it into EditorText.
            var result = await Models.OpenAI.SendKi(EditorText, Models.OpenAI.BausteinTyp.Verbessern);

            if (!string.IsNullOrEmpty(result.ErrorMessage))
                Popup.Show(result.ErrorMessage);
            else if (!string.IsNullOrEmpty(result.Response))
                Popup.Show(result.Response, "Text verbessern", false, "Übernehmen", null, () => { EditorText = result.Response; }, "Abbrechen");
        });

        protected override void OnAppearing()
        {
            base.OnAppearing();


            // The overlay colour comes from the application resources and is applied when the page
            // appears.
            Application.Current.Resources.TryGetValue("OverlayBackgroundColor", out object color);
            BackgroundView.BackgroundColor = (Color) color;

            if (ShowEditor)
            {
                // Wenn der Editor initial angezeigt wird machen wir hier einen Zeilenumbruch der
                // beim Löschen wieder entfernt wird.
                // iOS delayed Änderungen im Editor, bzw. behebt z.B. nicht sofort Zeilenumbrüche am Anfang des Textes.
                if (Device.RuntimePlatform == Device.iOS)
                    EditorText += Environment.NewLine;
                // Raising the change for EditorText refreshes the character counter for the
                // initial text.
                OnPropertyChanged(nameof(EditorText));
            }

            BackgroundView.FadeTo(1, 100);

            if (ShowEditor && Device.RuntimePlatform == Device.iOS)
            {
                // Removes the last character of the text, which is the newline appended above on
                // iOS, and refreshes the counter again.
                EditorText = EditorText.Substring(0, EditorText.Length - 1);
                OnPropertyChanged(nameof(EditorText));
            }

            // The entry takes precedence when both inputs are shown.
            if (ShowEntry)
                borderedEntry.Focus();
            else if (ShowEditor)
                borderedEditor.Focus();
        }
    }
}
