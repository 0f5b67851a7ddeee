/*
 * Read-only text shown in a rounded frame styled like the input fields. Text is bound to the inner
 * label with the control as source; border and background colors are dynamic resources, so they
 * follow theme changes.
 */
using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Text in einem Rahmen (nur Anzeige)
    /// </summary>
    public class BorderedLabel : ContentView
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(BorderedLabel));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public BorderedLabel()
        {
            var label = new Label { VerticalTextAlignment = TextAlignment.Center };
            label.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));
            var frame = new Frame { CornerRadius = 5, Padding = new Thickness(8, 4), HasShadow = false, Content = label };
            frame.SetDynamicResource(Frame.BorderColorProperty, "BorderColorDisplayFrame");
            frame.SetDynamicResource(BackgroundColorProperty, "BackgroundColorFrame");
            Content = frame;
        }
    }
}
