/*
 * Provides a checklist row made of a checkbox and a label, driven by four bindable properties. The
 * checkbox's state, command, parameter and enabled state are bound to the cell itself, so a
 * consumer sets them on the cell and the inner Checkbox follows. A tap on the label runs the same
 * command, guarded by IsEnabled and CanExecute; the label tap does not set Checked itself, which
 * has to come from the bound data.
 */
using System.Windows.Input;
using PrisaRo.Controls;
using Xamarin.Forms;

namespace PrisaRo.Modules.Checkliste
{
    /// <summary>
    /// Ankreuz-Zeile der Checkliste: Checkbox mit Text; ein Tipp auf Kästchen oder Text führt CheckTapped aus
    /// </summary>
    public class CheckBoxCell : ContentView
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(CheckBoxCell));
        public static readonly BindableProperty CheckedProperty = BindableProperty.Create(nameof(Checked), typeof(bool), typeof(CheckBoxCell), false);
        public static readonly BindableProperty CheckTappedProperty = BindableProperty.Create(nameof(CheckTapped), typeof(ICommand), typeof(CheckBoxCell));
        public static readonly BindableProperty CheckTappedParameterProperty = BindableProperty.Create(nameof(CheckTappedParameter), typeof(object), typeof(CheckBoxCell));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public bool Checked { get => (bool)GetValue(CheckedProperty); set => SetValue(CheckedProperty, value); }
        public ICommand CheckTapped { get => (ICommand)GetValue(CheckTappedProperty); set => SetValue(CheckTappedProperty, value); }
        public object CheckTappedParameter { get => GetValue(CheckTappedParameterProperty); set => SetValue(CheckTappedParameterProperty, value); }

        public CheckBoxCell()
        {
            var checkbox = new Checkbox { VerticalOptions = LayoutOptions.Center };
            // source: this binds to the cell's own properties instead of the inherited
            // BindingContext, which keeps pointing at the row's data item.
            checkbox.SetBinding(Checkbox.IsCheckedProperty, new Binding(nameof(Checked), source: this));
            checkbox.SetBinding(Checkbox.ToggleCommandProperty, new Binding(nameof(CheckTapped), source: this));
            checkbox.SetBinding(Checkbox.ToggleCommandParameterProperty, new Binding(nameof(CheckTappedParameter), source: this));
            // Disabling the cell also disables the checkbox.
            checkbox.SetBinding(IsEnabledProperty, new Binding(nameof(IsEnabled), source: this));

            var label = new Label { FontSize = 17, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.FillAndExpand };
            label.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));
            label.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
            {
                // Nothing runs while the cell is disabled, when no command is set, or when
                // CanExecute refuses the parameter.
                if (IsEnabled && CheckTapped != null && CheckTapped.CanExecute(CheckTappedParameter))
                    CheckTapped.Execute(CheckTappedParameter);
            }) });

            Content = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 10, Margin = new Thickness(10, 5), Children = { checkbox, label } };
        }
    }
}
