/*
 * Builds the row template for a list of KDCheck items: a grid with a narrow status-colored bar on
 * the left, the Leistungstext above an editable Bemerkung field on the right, and a tap recognizer
 * that passes the tapped item along.
 */
using AppCenter = Microsoft.AppCenter.AppCenter;
using Microsoft.AppCenter.Crashes;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Data;
using ZXing.Net.Mobile.Forms;
using Xamarin.Essentials;
using Xamarin.Forms.PlatformConfiguration;

namespace PrisaRo.Modules.Checkliste
{
	public partial class AnsichtListe : ContentView
	{
	

		private DataTemplate CreateCheckTemplate ()
		{
			// The factory runs once per displayed row, so each row gets its own views, bound to
			// that row's item.
			return new DataTemplate (() =>
			{
				var status = new BoxView { WidthRequest = 8 };
				status.SetBinding (BoxView.ColorProperty, nameof (KDCheck.StatusColor));

				var leistungstext = new Label ();
				leistungstext.SetBinding (Label.TextProperty, nameof (KDCheck.Leistungstext), BindingMode.TwoWay);

				var bemerkung = new Entry ();
				// TwoWay so text typed into the field is written back to the item's Bemerkung.
				bemerkung.SetBinding (Entry.TextProperty, nameof (KDCheck.Bemerkung), BindingMode.TwoWay);

				var tap = new TapGestureRecognizer ();
				// The "." path binds the whole row item, not one of its properties, as the command
				// parameter.
				tap.SetBinding (TapGestureRecognizer.CommandParameterProperty, ".");

				var grid = new Grid
				{
					ColumnDefinitions =
					{
						new ColumnDefinition { Width = GridLength.Auto },
						new ColumnDefinition { Width = GridLength.Star }
					},
					RowDefinitions =
					{
						new RowDefinition { Height = GridLength.Auto },
						new RowDefinition { Height = GridLength.Auto }
					}
				};
				grid.Children.Add (status, 0, 0);
				// Spanning both rows lets the 8-unit bar run alongside the text and the entry.
				Grid.SetRowSpan (status, 2);
				grid.Children.Add (leistungstext, 1, 0);
				grid.Children.Add (bemerkung, 1, 1);
				grid.GestureRecognizers.Add (tap);

				return grid;
			});
		}
	}
}
