/*
 * Centered notice text inside a framed, warning-colored box with margins on every side. The label
 * binds to the control's own Text, and text, background and border colors come from dynamic
 * resources, so they follow theme changes.
 */
using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Hinweis-Kasten über dem Modul-Inhalt (BaseModule)
    /// </summary>
    public class MessageBox : ContentView
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MessageBox));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public MessageBox()
        {
            var label = new Label { HorizontalTextAlignment = TextAlignment.Center };
            label.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));
            label.SetDynamicResource(Label.TextColorProperty, "TextColorDefault");
            var frame = new Frame { CornerRadius = 5, Padding = 10, Margin = 10, HasShadow = false, Content = label };
            frame.SetDynamicResource(BackgroundColorProperty, "BackgroundColorWarning");
            frame.SetDynamicResource(Frame.BorderColorProperty, "BorderColorDisplayFrame");
            Content = frame;
        }
    }
}
