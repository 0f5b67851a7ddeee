/*
 * Wraps a multi-line editor in a rounded frame and forwards Text, Placeholder and MaxLength to it
 * through bindings whose source is the control itself, so the outer BindingContext never reaches
 * the inner editor. Text is two-way at both levels, so typing flows out to whatever is bound to
 * Text. Enabling or disabling the control switches the editor to read-only and the frame border to
 * another theme color.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Mehrzeiliges Eingabefeld mit Rahmen, Gegenstück zu BorderedEntry
    /// </summary>
    public class BorderedEditor : ContentView
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(BorderedEditor), null, BindingMode.TwoWay);
        public static readonly BindableProperty PlaceholderProperty =
            BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(BorderedEditor));
        public static readonly BindableProperty MaxLengthProperty =
            BindableProperty.Create(nameof(MaxLength), typeof(int), typeof(BorderedEditor), int.MaxValue);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
        public int MaxLength { get => (int)GetValue(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }

        readonly WhiteEditor editor = new WhiteEditor { FontSize = 15, VerticalOptions = LayoutOptions.FillAndExpand };
        readonly Frame frame;

        public BorderedEditor()
        {
            Margin = new Thickness(0, 0, 0, 10);
            editor.SetBinding(Editor.TextProperty, new Binding(nameof(Text), BindingMode.TwoWay, source: this));
            editor.SetBinding(Editor.PlaceholderProperty, new Binding(nameof(Placeholder), source: this));
            editor.SetBinding(InputView.MaxLengthProperty, new Binding(nameof(MaxLength), source: this));
            frame = new Frame { CornerRadius = 5, Padding = new Thickness(6, 0), Margin = new Thickness(0, 2, 0, 0), HasShadow = false, Content = editor };
            frame.SetDynamicResource(BackgroundColorProperty, "BackgroundColorFrame");
            // Must run after frame is assigned, since it sets the frame's border color.
            UpdateEnabled();
            Content = frame;
        }

        /// <summary>
        /// Hides VisualElement.Focus, so only calls through a BorderedEditor reference move focus
        /// into the inner editor.
        /// </summary>
        public new bool Focus() => editor.Focus();

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == IsEnabledProperty.PropertyName)
                UpdateEnabled();
        }

        void UpdateEnabled()
        {
            // The editor itself stays enabled and only refuses input; the border color key is a
            // dynamic resource, so a theme change recolors it.
            editor.IsReadOnly = !IsEnabled;
            frame.SetDynamicResource(Frame.BorderColorProperty, IsEnabled ? "BorderColorTextInputFrame" : "BorderColorDisabledFrame");
        }
    }
}
