/*
 * A modal popup for entering an allowance amount as text or, when duration input is allowed, as a
 * time span. The string amount and the TimeSpan are kept in sync in decimal hours, and the
 * direction depends on the toggle. Each change flows through OnPropertyChanged. On confirm, the
 * popup closes and the callback receives the current string.
 */
namespace PrisaRo.Overlays {
	using System.Windows.Input;
	using System;
	using System.Runtime.CompilerServices;
	using Microsoft.AppCenter.Analytics;
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;
	using Converters;
	
	
	[global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
	public partial class ZulageMengeOverlay : BasePopup {
		
		public static readonly BindableProperty IsZeiteingabeToggledProperty = BindableProperty.Create(nameof(IsZeiteingabeToggled), typeof(bool), typeof(ZulageMengeOverlay), false, BindingMode.TwoWay);
		
		private string _EntityName;
		
		public static readonly BindableProperty ZulageMengeProperty = BindableProperty.Create(nameof(ZulageMenge), typeof(string), typeof(ZulageMengeOverlay), null, BindingMode.TwoWay);
		
		public static readonly BindableProperty DauerProperty = BindableProperty.Create(nameof(Dauer), typeof(TimeSpan), typeof(ZulageMengeOverlay), default(TimeSpan), BindingMode.TwoWay);

		public bool IsZeiteingabeToggled { get => (bool)GetValue(IsZeiteingabeToggledProperty); set => SetValue(IsZeiteingabeToggledProperty, value); }
		
		public string ZulageMenge { get => (string)GetValue(ZulageMengeProperty); set => SetValue(ZulageMengeProperty, value); }
		
		public TimeSpan Dauer { get => (TimeSpan)GetValue(DauerProperty); set => SetValue(DauerProperty, value); }
		
		public Action<string> ConfirmAction { get; set; }
		
		public bool IsDauereingabePossible { get; set; }
		
		/// <summary>
		/// 23.9833333 is 23 hours 59 minutes (23 + 59/60) expressed in hours.
		/// </summary>
		public double TimePickerMaximalNumber { get => IsDauereingabePossible ? 23.9833333 : 9999999999; }
		
		public string SubTitle { get => IsDauereingabePossible ? $"Dauer der {_EntityName}" : $"Menge der {_EntityName}"; }
		
		public ZulageMengeOverlay(string zulageMenge, string entityName, bool isDauereingabePossible, Action<string> confirmAction) {
			InitializeComponent();
			
			_EntityName = entityName;
			ZulageMenge = zulageMenge;
			IsDauereingabePossible = isDauereingabePossible;
			IsZeiteingabeToggled = isDauereingabePossible;
			// Parsing uses the current culture. For example, "1,5" under a comma culture becomes
			// 1.5 hours, which is 1:30.
			if (IsDauereingabePossible && double.TryParse(ZulageMenge, out double menge)) {
				Dauer = TimeSpan.FromHours(menge);
			}
			ConfirmAction = confirmAction;
			
			BindingContext = this;
		}
		
		
		protected override void OnPropertyChanged([CallerMemberName] string propertyName = null) {
			base.OnPropertyChanged(propertyName);
			
			// With the toggle off, the typed amount drives Dauer, so switching the toggle on shows
			// a matching time.
			if (propertyName == ZulageMengeProperty.PropertyName && !IsZeiteingabeToggled
				&& IsDauereingabePossible && double.TryParse(ZulageMenge, out double menge)) { // zulagemenge: source -> dauer (wenn die dauer eingabe möglich ist und abgewählt wurde)
				Dauer = TimeSpan.FromHours(menge);
			}
			if (propertyName == DauerProperty.PropertyName && IsZeiteingabeToggled) {
				// Only the Hours and Minutes components count, so seconds are dropped. For
				// example, 1:45 gives 1 + 45/60 = 1.75.
				var neueZulageMenge = (double)Dauer.Hours;
				if (Dauer.Minutes > 0) {
					neueZulageMenge += (Dauer.Minutes / 60d);
				}
				var zulageMengeString = neueZulageMenge.ToString();
				// A value like 2:20 gives 2.333…, which is cut to ten characters. The cut can
				// leave a trailing comma, and the next check removes it.
				if (zulageMengeString.Length > 10) {
					zulageMengeString = zulageMengeString.Substring(0, 10);
				}
				if (zulageMengeString.EndsWith(",")) {
					zulageMengeString = zulageMengeString.Substring(0, zulageMengeString.Length - 1);
				}
				// Setting ZulageMenge re-enters this method, but the first branch needs the toggle
				// off, so no loop arises.
				ZulageMenge = zulageMengeString; // dauer: source -> zulagemenge
			}
		}


		public static new void Show(string zulageMenge, string entityName, bool isDauereingabePossible, Action<string> confirmAction) {
			Application.Current.MainPage.Navigation.PushModalAsync(new ZulageMengeOverlay(zulageMenge, entityName, isDauereingabePossible, confirmAction), false);
		}

		#region commands
		/// <summary>
		/// The current ZulageMenge is read when the command runs, not when the popup is built.
		/// </summary>
		public ICommand ConfirmCommand => new Command(async () => await PopAndInvokeAction(ConfirmAction, ZulageMenge));
		#endregion
	}
}
