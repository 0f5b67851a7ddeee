/*
 * Shows a modal popup for editing a text, with an optional list of suggestions. The static Show
 * builds the page and pushes it onto the main page's modal stack. The constructor binds the page
 * to itself, copies the suggestions into an observable collection and sets the frame's bottom
 * margin from the main page's height, recomputing it on each resize until the page disappears.
 * Picking a suggestion replaces the editor text, and the confirm and cancel commands hand off to
 * the confirm or cancel action.
 */
using PrisaRo.Converters;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KarteikarteEditorOverlay : BasePopup
    {
        /// <summary>
        /// Two-way bindable; each change is forwarded to suggestionList in OnPropertyChanged.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create("ItemsSource", typeof(ObservableCollection<string>), typeof(KarteikarteEditorOverlay), null, BindingMode.TwoWay);


        public string EditorText { get; set; }
        public string ListTitle { get; set; }
        public ICommand ConfirmCommand { get; set; }
        public System.Action<string> ConfirmAction { get; set; }
        public ICommand CancelCommand { get; set; }
        public System.Action CancelAction { get; set; }

        public ICommand SelectSuggestionCommand
        {
            get
            {
                // A new Command is built on every read. The parameter is cast to string, and the
                // auto-property raises no notification itself, so OnPropertyChanged is called by
                // hand.
                return new Command((obj) =>
                {
                    EditorText = (string)obj;
                    OnPropertyChanged("EditorText");
                });
            }
        }

        KarteikarteEditorOverlay(string editorText, List<string> itemSource,
                                 System.Action<string> confirmAction = null,
                                 System.Action cancelAction = null,
                                 string title = "",
                                 string listTitle = "")
        {
            Initialize();
            Title = title;

            // With no suggestions, ListTitle stays null even if a title was passed.
            if (itemSource != null && itemSource.Count() > 0)
            {
                ListTitle = listTitle;
            }

            FrameVerticalLayoutOptions = new LayoutOptions(LayoutAlignment.Start, false);
            FrameHorizontalLayoutOptions = new LayoutOptions(LayoutAlignment.Fill, true);
            EditorText = editorText;
            // A null list becomes an empty collection, and the caller's list is copied rather than
            // shared.
            ItemsSource = new ObservableCollection<string>(itemSource ?? new List<string>());

            ConfirmAction = confirmAction;
            CancelAction = cancelAction;

            // The XAML bindings resolve against this page's own properties.
            BindingContext = this;

            // This handler is removed again in OnDisappearing; the direct call sets the margin
            // before the first resize.
            Xamarin.Forms.Application.Current.MainPage.SizeChanged += CalculateBottomMargin;
            CalculateBottomMargin(this, null);
        }

        private void CalculateBottomMargin(object sender, System.EventArgs e)
        {
            var height = Xamarin.Forms.Application.Current.MainPage.Height;
            double bottomMargin;
            var minHeightSuggestions = 0;

            // A main page below 750 high gets only a 20 margin when suggestions exist. For
            // example, height 700 gives 20 and height 800 gives Max(285, 400) = 400. Without
            // suggestions the threshold is 0, so height 400 gives Max(285, 200) = 285.
            if (ItemsSource != null && ItemsSource.Count > 0)
            {
                minHeightSuggestions = 750;
            }

            if (height < minHeightSuggestions)
            {
                bottomMargin = 20;
            }
            else
            {
                bottomMargin = System.Math.Max(285, height * 0.5);
            }

            popup.FrameMargin = new Thickness(20, 10, 20, bottomMargin);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Xamarin.Forms.Application.Current.MainPage.SizeChanged -= CalculateBottomMargin;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // On iOS the text is set twice, first with an extra newline and then with that last
            // character cut off, so the bound editor gets two distinct updates ending on the
            // original text.
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                EditorText += System.Environment.NewLine;
                OnPropertyChanged("EditorText");

                EditorText = EditorText.Substring(0, EditorText.Length - 1);
                OnPropertyChanged("EditorText");
            }
        }

        public static async void Show(string editorText,
                                      List<string> stringListe = null,
                                      System.Action<string> confirmAction = null,
                                      System.Action cancelAction = null,
                                      string title = "",
                                      string listTitle = "")
        {
            // The page is pushed without animation; Show is async void, so it returns to its
            // caller before the push completes.
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(new KarteikarteEditorOverlay(editorText, stringListe, confirmAction, cancelAction, title, listTitle), false);
        }

        void Initialize()
        {
            InitializeComponent();
            ConfirmCommand = new Command(Confirm);
            CancelCommand = new Command(Cancel);
        }

        public ObservableCollection<string> ItemsSource { get { return (ObservableCollection<string>)GetValue(ItemsSourceProperty); } set { SetValue(ItemsSourceProperty, value); } }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == ItemsSourceProperty.PropertyName)
            {
                // Replacing a null with an empty collection re-enters this method once with a
                // non-null value.
                if (ItemsSource == null) ItemsSource = new ObservableCollection<string>();
                suggestionList.ItemsSource = ItemsSource;
            }
        }

        async void Confirm()
        {
            // Passes the current EditorText, including any suggestion picked.
            await PopAndInvokeAction(ConfirmAction, EditorText);
        }

        async void Cancel()
        {
            await PopAndInvokeAction(CancelAction);
        }
    }
}
