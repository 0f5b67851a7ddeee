/*
 * Shows a numeric keyboard popup that edits text and, on confirm, closes and passes the result to
 * a callback, either as text or parsed as a double. The static Show overloads decide which
 * callback is stored, and the confirm command tries the text callback first.
 */
using System;
using System.Windows.Input;
using PrisaRo.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class NumericKeyboardOverlay : BasePopup
	{
		public string Input { get; set; }

		private Action<string> ConfirmActionString { get; }
		private Action<double> ConfirmActionDouble { get; }

		private NumericKeyboardOverlay(string input, Action<string> confirmAction, string title = "")
		{
			InitializeComponent();
			Title = title;
			Input = input;
			ConfirmActionString = confirmAction;
			BindingContext = this;
		}

		private NumericKeyboardOverlay(string input, Action<double> confirmAction, string title = "")
		{
			InitializeComponent();
			Title = title;
			Input = input;
			ConfirmActionDouble = confirmAction;
			BindingContext = this;
		}

		public static void Show(string input, Action<string> confirmAction, string title = "")
		{
			Popup.Show(new NumericKeyboardOverlay(input, confirmAction, title));
		}
		
		public static void Show(double input, Action<double> confirmAction, string title = "")
		{
			// The value is turned into text with current-culture formatting, and the confirm
			// command parses it back under that culture.
			Popup.Show(new NumericKeyboardOverlay(input.ToString(), confirmAction, title));
		}
		
		public ICommand ConfirmCommand => new Command(async () =>
		{
			if (ConfirmActionString != null)
			{
				await PopAndInvokeAction(ConfirmActionString, Input);
				return;
			}
			// If parsing fails, the popup still closes but the double callback is never called.
			if (ConfirmActionDouble != null && double.TryParse(Input, out var doubleInput))
			{
				await PopAndInvokeAction(ConfirmActionDouble, doubleInput);
				return;
			}
			await Pop();
			
		});
	}
}
