/*
 * Pairs a radio button with a caption and relays the control's IsChecked, ToggleCommand and
 * IsEnabled to the button through bindings whose source is the control itself. IsChecked is
 * two-way at both levels, so a change made by the button reaches whatever is bound outside.
 * Tapping the caption runs the button's toggle command, so the caption acts as part of the hit
 * area.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// RadioButton mit Beschriftung; ein Tipp auf die Beschriftung wirkt wie ein Tipp auf den Knopf
    /// </summary>
    public class LabeledRadioButton : ContentView
    {
        public static readonly BindableProperty LabelTextProperty =
            BindableProperty.Create(nameof(LabelText), typeof(string), typeof(LabeledRadioButton));
        public static readonly BindableProperty IsCheckedProperty =
            BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(LabeledRadioButton), false, BindingMode.TwoWay);
        public static readonly BindableProperty ToggleCommandProperty =
            BindableProperty.Create(nameof(ToggleCommand), typeof(ICommand), typeof(LabeledRadioButton));

        public string LabelText { get => (string)GetValue(LabelTextProperty); set => SetValue(LabelTextProperty, value); }
        public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
        public ICommand ToggleCommand { get => (ICommand)GetValue(ToggleCommandProperty); set => SetValue(ToggleCommandProperty, value); }

        public LabeledRadioButton()
        {
            var radioButton = new RadioButton();
            radioButton.SetBinding(RadioButton.IsCheckedProperty, new Binding(nameof(IsChecked), BindingMode.TwoWay, source: this));
            radioButton.SetBinding(RadioButton.ToggleCommandProperty, new Binding(nameof(ToggleCommand), source: this));
            // Both children take the control's IsEnabled, so a disabled control greys out button
            // and caption together.
            radioButton.SetBinding(IsEnabledProperty, new Binding(nameof(IsEnabled), source: this));

            var label = new TileLabel { VerticalOptions = LayoutOptions.Center, Margin = 0 };
            label.SetBinding(Label.TextProperty, new Binding(nameof(LabelText), source: this));
            label.SetBinding(IsEnabledProperty, new Binding(nameof(IsEnabled), source: this));
            // The gesture checks IsEnabled itself and asks CanExecute with the button's parameter
            // before Execute, so a caption tap on a disabled control, or one the command refuses,
            // changes nothing.
            label.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
            {
                // ToggleCommand des RadioButton schaltet selbst um, wenn keins gebunden ist
                if (IsEnabled && radioButton.ToggleCommand.CanExecute(radioButton.ToggleCommandParameter))
                    radioButton.ToggleCommand.Execute(radioButton.ToggleCommandParameter);
            }) });

            // Button first, caption to its right, five units apart.
            Content = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 5, Children = { radioButton, label } };
        }
    }
}
