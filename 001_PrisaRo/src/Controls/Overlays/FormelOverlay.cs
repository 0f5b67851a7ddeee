/*
 * Provides a calculator overlay that evaluates an arithmetic term entered through button input and
 * exposes the term and its result through bindable properties. Setting Show to true makes the
 * overlay visible, copies Formel into the Formelanzeige label and evaluates it. Setting Show to
 * false fades the overlay out and then hides it. Each string passed to InputCommand goes to Input,
 * which edits the label text and calls rechnen, so the result label, Formel, Ergebnis and the
 * commit button follow the text after every edit.
 */
using System;
using System.Data;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class FormelOverlay : ContentView
    {
        //Value
        public static readonly BindableProperty ErgebnisProperty = BindableProperty.Create(nameof(Ergebnis), typeof(double), typeof(FormelOverlay),0d, BindingMode.TwoWay);
        /// <summary>
        /// Runs Input with the command parameter; only string parameters have any effect.
        /// </summary>
        public ICommand InputCommand { get; set; }

        /// <summary>
        /// Result of the last valid term, read back from the two-decimal display text, so it is
        /// rounded to two decimals; it is set to 0 whenever the term is invalid.
        /// </summary>
        public double Ergebnis
        {
            get
            {
                return (double)GetValue(ErgebnisProperty);
            }

            set
            {
                SetValue(ErgebnisProperty, value);
            }
        }

        //Formel mit Rückgabe des Ergebnisses
        public static readonly BindableProperty FormelProperty = BindableProperty.Create(nameof(Formel), typeof(string), typeof(FormelOverlay), null, BindingMode.TwoWay);

        /// <summary>
        /// The term is read into the display when the overlay is shown, then overwritten by rechnen
        /// with the display text after a valid evaluation, or with an empty string after an invalid
        /// one.
        /// </summary>
        public string Formel
        {
            get { return (string)GetValue(FormelProperty); }
            set { SetValue(FormelProperty, value); }
        }

        //Abbrechen, übernehmen
        public static readonly BindableProperty CommittedCommandProperty = BindableProperty.Create(nameof(CommittedCommand), typeof(ICommand), typeof(FormelOverlay), null, BindingMode.OneWay);
        public static readonly BindableProperty CanceledCommandProperty = BindableProperty.Create(nameof(CanceledCommand), typeof(ICommand), typeof(FormelOverlay), null, BindingMode.OneWay);

        public ICommand CommittedCommand
        {
            get { return (ICommand)GetValue(CommittedCommandProperty); }
            set { SetValue(CommittedCommandProperty, value); }
        }      

        /// <summary>
        /// Like the commit command, the default only hides the overlay, so Formel and Ergebnis keep
        /// the values from the last evaluation after cancelling.
        /// </summary>
        public ICommand CanceledCommand
        {
            get { return (ICommand)GetValue(CanceledCommandProperty); }
            set { SetValue(CanceledCommandProperty, value); }
        }

        //Anzeigen / verstecken
        public static readonly BindableProperty ShowProperty = BindableProperty.Create(nameof(Show), typeof(bool), typeof(FormelOverlay), false, BindingMode.TwoWay, null, HandleShowChanged);

        /// <summary>
        /// Every change runs HandleShowChanged, which shows the overlay or fades it out.
        /// </summary>
        public bool Show
        {
            get { return (bool)GetValue(ShowProperty); }
            set { SetValue(ShowProperty, value); }
        }

        private static async void HandleShowChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var formelOverlay = (FormelOverlay)bindable;

            if(formelOverlay.Show)
            {
                formelOverlay.IsVisible = true;
                // Opacity is reset because the hiding branch fades it to 0.
                formelOverlay.Opacity = 1;
                formelOverlay.InputTransparent = false;
                // Evaluates the loaded term at once, so the result and the commit button match it
                // before any key is pressed.
                formelOverlay.Formelanzeige.Text = formelOverlay.Formel;
                formelOverlay.rechnen();
            }
            else
            {
                await formelOverlay.FadeTo(0, 300);
                // Show may be set back to true during the 300 ms fade; the showing branch has then
                // already run, and the view must stay visible and accept input.
                if (formelOverlay.Show)
                    return;
                formelOverlay.InputTransparent = true;
                formelOverlay.IsVisible = false;
            }
        }

        public FormelOverlay()
        {
            IsVisible = false;
            // The value equals the property's default, so HandleShowChanged does not run;
            // IsVisible is set directly instead.
            Show = false;
            InputCommand = new Command(Input);
            CommittedCommand = new Command(() => {
                Show = false;
            });
            CanceledCommand = new Command(() => {
                Show = false;
            });

            // Formelanzeige, Ergebnisanzeige and CommitBtn exist only after this call.
            InitializeComponent();
        }

        private void Input(object btn)
        {
            if(btn is string)
            {
                switch (btn as string)
                {
                    // Any other string is appended, but a lone "0" is replaced: "5" on "0" gives
                    // "5", while "5" on "12" gives "125".
                    case "C":
                        Formelanzeige.Text = "0";
                        break;
                    case "CE":
                        // A one-character term becomes "0" rather than an empty string.
                        if (Formelanzeige.Text.Length < 2)
                        {
                            Formelanzeige.Text = "0";
                        }
                        else
                        {
                            Formelanzeige.Text = Formelanzeige.Text.Substring(0, Formelanzeige.Text.Length - 1);
                        }

                        break;
                    default:
                        if (Formelanzeige.Text == "0")
                        {
                            Formelanzeige.Text = btn as string;
                        }
                        else
                        {
                            Formelanzeige.Text += btn as string;
                        }

                        break;
                }

                rechnen();
            }
        }

        private void rechnen()
        {
            var ok = false;

            if (string.IsNullOrEmpty(Formelanzeige.Text))
            {
                Formelanzeige.Text = "0";
            }

            try
            {
                var ansichtdata = new DataTable();
                // Commas become decimal points and colons become division signs, so "7,5:3" is
                // computed as "7.5/3", which gives 2.5.
                var ansicht = ansichtdata.Compute(Formelanzeige.Text.Replace(",", ".").Replace(":","/"), null);
                double ansichtzahl;

                if (double.TryParse(Convert.ToString(ansicht), out ansichtzahl))
                {
                    Ergebnisanzeige.Text = string.Format("{0:0.00}", ansichtzahl);
                    Formel = Formelanzeige.Text;
                    Ergebnisanzeige.TextColor = Color.Green;
                    Ergebnisanzeige.FontAttributes = FontAttributes.Bold;
                    CommitBtn.IsEnabled = true;

                    // The display above is already green, but an infinite result leaves ok false,
                    // so the invalid branch overwrites it.
                    if(double.IsInfinity(ansichtzahl))
                    {
                        ok = false;
                    }
                    else
                    {
                        ok = true;
                    }
                }
                else
                {
                    ok = false;
                }
            }
            catch (Exception)
            {
                ok = false;
            }

            if (!ok)
            {
                Ergebnis = 0;
                Ergebnisanzeige.Text = "Term ungültig";
                // The display keeps the typed text, so editing can continue.
                Formel = "";
                Ergebnisanzeige.TextColor = Color.Red;
                Ergebnisanzeige.FontAttributes = FontAttributes.None;
                CommitBtn.IsEnabled = false;
            }
            else
            {
                // Parsing uses the same current culture as the formatting above, so 10/3 gives an
                // Ergebnis of 3.33, not 3.333….
                Ergebnis = double.Parse(Ergebnisanzeige.Text);
            }
        }
    }
}
