/*
 * Edits a copy of Text and writes it back only on confirm. Turning Show on copies Text into the
 * inner editor and makes the overlay visible; the confirm button copies the editor back to Text
 * and turns Show off, while the cancel button only turns Show off. Show and Text are two-way, so
 * both the closing and the committed text flow back to bound properties.
 */
using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Überlagerung zum Bearbeiten eines Textes: "Übernehmen" schreibt den Text zurück, "Abbrechen" verwirft ihn
    /// </summary>
    public class TextEditorOverlay : ContentView
    {
        public static readonly BindableProperty ShowProperty =
            BindableProperty.Create(nameof(Show), typeof(bool), typeof(TextEditorOverlay), false, BindingMode.TwoWay, propertyChanged: HandleShowChanged);
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(TextEditorOverlay), null, BindingMode.TwoWay);
        public static readonly BindableProperty TitelProperty =
            BindableProperty.Create(nameof(Titel), typeof(string), typeof(TextEditorOverlay));

        public bool Show { get => (bool)GetValue(ShowProperty); set => SetValue(ShowProperty, value); }
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Titel { get => (string)GetValue(TitelProperty); set => SetValue(TitelProperty, value); }

        readonly WhiteEditor editor = new WhiteEditor { HeightRequest = 150, FontSize = 15 };

        public TextEditorOverlay()
        {
            // Hidden until Show turns true; after this, HandleShowChanged alone drives IsVisible.
            IsVisible = false;
            var titel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18, HorizontalTextAlignment = TextAlignment.Center };
            titel.SetBinding(Label.TextProperty, new Binding(nameof(Titel), source: this));
            var abbrechen = new Button { Text = "Abbrechen", HorizontalOptions = LayoutOptions.FillAndExpand, Command = new Command(() => Show = false) };
            var uebernehmen = new Button
            {
                Text = "Übernehmen",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Command = new Command(() =>
                {
                    // Text is written before Show turns off, so anything reacting to the close
                    // already sees the new value.
                    Text = editor.Text;
                    Show = false;
                })
            };
            var frame = new Frame
            {
                CornerRadius = 5,
                Padding = 15,
                Margin = 20,
                HasShadow = false,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Content = new StackLayout
                {
                    Spacing = 10,
                    Children = { titel, editor, new StackLayout { Orientation = StackOrientation.Horizontal, Children = { abbrechen, uebernehmen } } }
                }
            };
            frame.SetDynamicResource(BackgroundColorProperty, "BackgroundColorFrame");
            // The control's own background takes the overlay color, and the frame sits centered on
            // it.
            SetDynamicResource(BackgroundColorProperty, "OverlayBackgroundColor");
            Content = frame;
        }

        /// <summary>
        /// Runs only when Show's value actually changes. Copying on every opening discards any text
        /// left in the editor by an earlier cancel.
        /// </summary>
        static void HandleShowChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var overlay = (TextEditorOverlay)bindable;
            if ((bool)newValue)
                overlay.editor.Text = overlay.Text;
            overlay.IsVisible = (bool)newValue;
        }
    }
}
