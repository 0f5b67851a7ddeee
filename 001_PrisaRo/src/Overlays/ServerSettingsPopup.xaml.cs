/*
 * Modal popup that lets the user edit a server number and port taken from stored settings, then
 * hands them to the request handler and closes itself. The number is cut out of the stored request
 * URL, and on confirm it is put back into the same URL pattern.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Overlays
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ServerSettingsPopup : BasePopup
	{
		public ICommand ConfirmSocketCommand { get; private set; }

		public string ServerNumber { get; set; }
		public string Port { get; set; }

		public ServerSettingsPopup()
		{
			InitializeComponent();

			ServerNumber = GetCurrentServerNumber();
			Port = Einstellung.Lesen(Einstellung.Keys.AnfragePort);
			ConfirmSocketCommand = new Command(ConfirmSocket);
			// Set after the properties are filled, since they raise no change notifications and
			// the bindings must read the final values.
			BindingContext = this;
		}

		string GetCurrentServerNumber()
        {
			string input = Einstellung.Lesen(Einstellung.Keys.AnfrageDomain);
			string part1 = "https://s";
			string part2 = ".server.example/api/label.php";
			if (string.IsNullOrEmpty(input) || !input.StartsWith(part1) || !input.EndsWith(part2))
				return "";

			int locationOfPart1 = part1.Length;
			int locationOfPart2 = input.IndexOf(part2);
			return input.Substring(locationOfPart1, locationOfPart2 - locationOfPart1);
		}

		public static async Task Show()
		{
			var page = new ServerSettingsPopup();
			await Application.Current.MainPage.Navigation.PushModalAsync(page);
		}

		async void ConfirmSocket()
		{
			string requestApi = "";
			// A non-numeric server number or port is passed on as an empty string rather than
			// rejected.
			if (int.TryParse(ServerNumber, out int check))
				requestApi = "https://s" + ServerNumber + ".server.example/api/label.php";

			string port = "";
			if (int.TryParse(Port, out check))
				port = Port;

			RequestHandler.Instance.SetDummySocket(requestApi, port);
			await Pop();
		}
	}
}
