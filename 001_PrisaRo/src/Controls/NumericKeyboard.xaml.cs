/*
 * Implements an on-screen numeric keypad whose digits, comma and backspace edit the bound Input
 * string. Key presses reach the control through InputCommand and RevertCommand, which the
 * constructor wires to TypeInput and Revert. Each keypress builds a candidate string and commits
 * it to Input only if it passes length, comma and MaximalNumber checks.
 */
using System;
using System.Linq;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NumericKeyboard : ContentView
    {
        /// <summary>
        /// Declared TwoWay, so every accepted edit flows back to the bound source.
        /// </summary>
        public static readonly BindableProperty InputProperty =
            BindableProperty.Create(nameof(Input), typeof(string), typeof(NumericKeyboard), default(string), BindingMode.TwoWay);

        public static readonly BindableProperty InputCommandProperty =
            BindableProperty.Create(nameof(InputCommand), typeof(ICommand), typeof(NumericKeyboard), default(ICommand), BindingMode.OneWay);

        public static readonly BindableProperty RevertCommandProperty =
            BindableProperty.Create(nameof(RevertCommand), typeof(ICommand), typeof(NumericKeyboard), default(ICommand), BindingMode.OneWay);

        public string Input
        {
            get => (string)GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }

        /// <summary>
        /// The default of 0 would reject any positive entry, which is why the constructor replaces
        /// it.
        /// </summary>
        public static readonly BindableProperty MaximalNumberProperty =
            BindableProperty.Create(nameof(MaximalNumber), typeof(double), typeof(NumericKeyboard), 0d, BindingMode.OneWay);
        public ICommand InputCommand
        {
            get => (ICommand)GetValue(InputCommandProperty);
            set => SetValue(InputCommandProperty, value);
        }

        public ICommand RevertCommand
        {
            get => (ICommand)GetValue(RevertCommandProperty);
            set => SetValue(RevertCommandProperty, value);
        }

        public double MaximalNumber
        {
            get => (double)GetValue(MaximalNumberProperty);
            set => SetValue(MaximalNumberProperty, value);
        }

        public NumericKeyboard()
        {
            InitializeComponent();
            // Starts with no practical upper bound until a binding supplies one.
            MaximalNumber = Double.MaxValue;
            InputCommand = new Command(TypeInput);
            RevertCommand = new Command(Revert);
        }

        /// <summary>
        /// Removes the last character, but a single remaining character becomes "0" rather than
        /// empty, so "7" goes to "0" and "12," goes to "12".
        /// </summary>
        private void Revert()
        {
            if (String.IsNullOrEmpty(Input))
            {
                return;
            }

            if (Input.Length == 1)
            {
                Input = "0";
                return;
            }

            Input = Input.Substring(0, Input.Length - 1);
        }

        private void TypeInput(object obj)
        {
            if (!(obj is String))
            {
                return;
            }
            var str = (string)obj;

            // Once Input has ten characters, every further key is ignored.
            if (!String.IsNullOrEmpty(Input) && Input.Length >= 10)
            {
                return;
            }
            if (str == ",")
            {
                // A comma is accepted only after some input and only once.
                if (string.IsNullOrEmpty(Input) || Input.Contains(","))
                {
                    return;
                }
            }
            var result = Input;
            // A digit replaces a lone "0", so "0" then "5" gives "5", while a comma extends it to
            // "0,".
            if (String.IsNullOrEmpty(Input) || Input == "0")
            {
                if (str != ",")
                    result = str;
                else
                    result += str;
            }
            else
            {
                result += str;
            }

            // The candidate must parse as a double and not exceed MaximalNumber. With a maximum of
            // 100, "12" then "3" gives 123 and is discarded.
            if (double.TryParse(result, out var resulted))
            {
                if (resulted > MaximalNumber)
                {
                    return;
                }
            }
            else
            {
                return;
            }
            Input = result;
        }
    }
}
