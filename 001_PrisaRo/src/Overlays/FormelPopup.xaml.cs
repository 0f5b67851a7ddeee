/*
 * A modal calculator popup. Button presses reach InputCommand as strings, which edit the formula
 * text and then call rechnen to re-evaluate it. rechnen updates the result label, Ergebnis, Formel
 * and the commit button together. Committing passes the formula text and Ergebnis to the callback
 * given to the constructor, then closes the popup.
 */
using PrisaRo.Models;
using System;
using System.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FormelPopup : BasePopup
	{
		public static readonly BindableProperty ErgebnisProperty = BindableProperty.Create("Ergebnis", typeof(double), typeof(FormelPopup), 0.0, BindingMode.TwoWay);
		public static readonly BindableProperty FormelProperty = BindableProperty.Create("Formel", typeof(string), typeof(FormelPopup), null, BindingMode.TwoWay);

		private Action<string, double> _formelAction;

		public double Ergebnis
		{
			set { SetValue(ErgebnisProperty, value); }
			get { return (double)GetValue(ErgebnisProperty); }
		}

		public string Formel
		{
			set { SetValue(FormelProperty, value); }
			get { return (string)GetValue(FormelProperty); }
		}

		public System.Windows.Input.ICommand CommittedCommand => new Command(async () =>
		{
			// The callback receives the displayed formula text, not Formel.
			_formelAction(Formelanzeige.Text, Ergebnis);
			await Pop();
		});

		public System.Windows.Input.ICommand CanceledCommand => new Command(async () =>
		{
			await Pop();
		});

		public System.Windows.Input.ICommand InputCommand => new Command((btn) =>
		{
			if (btn is string)
			{
				var s = (string) btn;
				switch (s)
				{
					case "CE":
						// CE removes the last character, and a single remaining character becomes
						// "0", so the display is never left empty.
						if (Formelanzeige.Text.Length > 1)
							Formelanzeige.Text = Formelanzeige.Text.Substring(0, Formelanzeige.Text.Length - 1);
						else
							Formelanzeige.Text = "0";
						break;
					case "C":
						Formelanzeige.Text = "0";
						break;
					default:
						// A lone "0" is replaced, so pressing 5 gives "5" rather than "05".
						if (Formelanzeige.Text == "0")
							Formelanzeige.Text = s;
						else
							Formelanzeige.Text += s;
						break;
				}
				rechnen();
			}
		});

		private void rechnen()
		{
			var b = false;
			if (string.IsNullOrEmpty(Formelanzeige.Text))
			{
				Formelanzeige.Text = "0";
			}

			try
			{
				double erg;
				// Decimal commas and ":" are rewritten into DataTable expression syntax, so
				// "1,5:3" becomes "1.5/3" and evaluates to 0.5; malformed terms throw and are
				// caught below.
				if (double.TryParse(Convert.ToString(new DataTable().Compute(Formelanzeige.Text.Replace(",", ".").Replace(":", "/"), null)), out erg))
				{
					Ergebnisanzeige.Text = $"{erg:0.00}";
					Formel = Formelanzeige.Text;
					Ergebnisanzeige.TextColor = Color.Green;
					Ergebnisanzeige.FontAttributes = FontAttributes.Bold;
					CommitBtn.IsEnabled = true;
					// An infinite result counts as invalid, and the branch below overrides the
					// green display just set.
					b = !double.IsInfinity(erg);
				}
				else
				{
					b = false;
				}
			}
			catch (Exception)
			{
				b = false;
			}

			if (!b)
			{
				Ergebnis = 0.0;
				Ergebnisanzeige.Text = "Term ungültig";
				Formel = "";
				Ergebnisanzeige.TextColor = Color.Red;
				Ergebnisanzeige.FontAttributes = FontAttributes.None;
				CommitBtn.IsEnabled = false;
			}
			else
			{
				// Ergebnis is parsed back from the two-decimal text, so 1.234 is shown as "1.23"
				// and stored as 1.23.
				Ergebnis = double.Parse(Ergebnisanzeige.Text);
			}
		}

		public FormelPopup(Action<string, double> formelAction, string formel = "")
		{
			InitializeComponent();
			_formelAction = formelAction;
			BindingContext = this;
			if (string.IsNullOrEmpty(formel))
				Formelanzeige.Text = "0";
			else
				Formelanzeige.Text = formel;
			// Evaluating here sets the result label and commit button state before the popup
			// appears.
			rechnen();
		}

		public static void Show(Action<string, double> formelAction, string formel = "")
		{
			var cnt = Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Count;
			if (cnt > 0)
			{
				// Skips opening a second popup when the top modal is already a FormelPopup with
				// the same formula.
				if (Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack[cnt - 1] is FormelPopup e && e.Formelanzeige.Text == formel)
					return;
			}
			var Dialog = new FormelPopup(formelAction, formel);
			Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(Dialog, false);
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
		}
	}
}
