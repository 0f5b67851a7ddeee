/*
 * Shows a caption above a value text in a vertical stack. Both labels bind to the control's own
 * LabelText and Text with the control as source, so the control is bound from outside like a
 * single label while the inner labels ignore the BindingContext.
 */
using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Beschriftung (TileLabel) mit dem Text darunter
    /// </summary>
    public class LabeledText : ContentView
    {
        public static readonly BindableProperty LabelTextProperty = BindableProperty.Create(nameof(LabelText), typeof(string), typeof(LabeledText));
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(LabeledText));

        public string LabelText { get => (string)GetValue(LabelTextProperty); set => SetValue(LabelTextProperty, value); }
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public LabeledText()
        {
            var caption = new TileLabel();
            caption.SetBinding(Label.TextProperty, new Binding(nameof(LabelText), source: this));
            var text = new Label();
            text.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));
            Content = new StackLayout { Children = { caption, text } };
        }
    }
}
