/*
 * Builds a one-row caption grid for a material list, with the captions "Pos.", "Menge" (plus
 * "/Geplant"), "Einh." and "Artikelnr." in four proportional columns. Each call creates and
 * returns a new Grid, so no views are shared between calls. Every caption takes its text color
 * from the "SelectedItemColor" dynamic resource.
 */
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Label = Xamarin.Forms.Label;

namespace PrisaRo.Modules.Material
{
	public partial class MatListePage : ModulePage
	{
		private View LoadDataTemplate()
		{
			// The star widths add up to 10, so after spacing the columns get 15%, 40%, 15% and 30%
			// of the remaining width; for example, 300 units of space gives 45, 120, 45 and 90.
			var grid = new Grid
			{
				ColumnSpacing = 15,
				BackgroundColor = Color.Transparent,
				Margin = new Thickness(0, 0, 0, 3),
				Padding = new Thickness(3, 0, 0, 3),
				RowDefinitions =
				{
					new RowDefinition{Height = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("Auto")},
				},
				ColumnDefinitions =
				{
					new ColumnDefinition{Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("1.5*")},
					new ColumnDefinition{Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("4*")},
					new ColumnDefinition{Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("1.5*")},
					new ColumnDefinition{Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString("3*")},
				}
			};

			var lblPosCounter = new Label()
			{
				Text = "Pos.",
				HorizontalOptions = LayoutOptions.Start,
				FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Small"),
			};
			// A dynamic resource, unlike a one-time lookup, lets the color follow later changes to
			// the "SelectedItemColor" resource.
			lblPosCounter.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");
			Grid.SetRow(lblPosCounter, 0);
			Grid.SetColumn(lblPosCounter, 0);

			grid.Children.Add(lblPosCounter);

			// The quantity column stacks two labels vertically, so it is wrapped in its own layout
			// and placed in column 1 as a single child.
			var stackMenge = new StackLayout()
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.Center
			};
			Grid.SetRow(stackMenge, 0);
			Grid.SetColumn(stackMenge, 1);

			var lblMenge = new Label
			{
				Text = "Menge",
				MaxLines = 1,
				FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Small"),
			};
			lblMenge.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");

			stackMenge.Children.Add(lblMenge);

			var lblGeplant = new Label
			{
				Text = "/Geplant",
				MaxLines = 1,
				FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Micro"),
				VerticalOptions = LayoutOptions.End,

			};
			lblGeplant.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");

			// The binding has no source, so IsKdMat is read from the label's inherited
			// BindingContext; "/Geplant" is hidden whenever that value is false.
			lblGeplant.SetBinding(Label.IsVisibleProperty,
				new Binding { Path = "IsKdMat" });
			
			stackMenge.Children.Add(lblGeplant);

			grid.Children.Add(stackMenge);

			var lblEinheit = new Label()
			{
				Text = "Einh.",
				MaxLines = 1,
				HorizontalOptions = LayoutOptions.Start,
				FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Small"),
			};
			lblEinheit.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");
			Grid.SetRow(lblEinheit, 0);
			Grid.SetColumn(lblEinheit, 2);

			grid.Children.Add(lblEinheit);

			var lblArtikelnr = new Label()
			{
				Text = "Artikelnr.",
				MaxLines = 1,
				HorizontalOptions = LayoutOptions.Start,
				FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Small"),
			};
			lblArtikelnr.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");
			Grid.SetRow(lblArtikelnr, 0);
			Grid.SetColumn(lblArtikelnr, 3);

			grid.Children.Add(lblArtikelnr);

			return grid;
		}
	}
}
