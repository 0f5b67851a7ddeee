using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Label = Xamarin.Forms.Label;

namespace PrisaRo.Modules.Material
{
	public partial class MatListePage : ModulePage
	{
		private View LoadDataTemplate()
		{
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
			lblPosCounter.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");
			Grid.SetRow(lblPosCounter, 0);
			Grid.SetColumn(lblPosCounter, 0);

			grid.Children.Add(lblPosCounter);

			var stackArtikelnr = new StackLayout()
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.Center
			};
			Grid.SetRow(stackArtikelnr, 0);
			Grid.SetColumn(stackArtikelnr, 1);

			var lblBelegNummer = new Label
			{
				Text = "Menge",
				MaxLines = 1,
				FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Small"),
			};
			lblBelegNummer.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");

			stackArtikelnr.Children.Add(lblBelegNummer);

			var lblKdBestellung = new Label
			{
				Text = "/Geplant",
				MaxLines = 1,
				FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Micro"),
				VerticalOptions = LayoutOptions.End,

			};
			lblKdBestellung.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");

			lblKdBestellung.SetBinding(Label.IsVisibleProperty,
				new Binding { Path = "IsKdMat" });
			
			stackArtikelnr.Children.Add(lblKdBestellung);

			grid.Children.Add(stackArtikelnr);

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

			var lblKdAuftrag = new Label()
			{
				Text = "Artikelnr.",
				MaxLines = 1,
				HorizontalOptions = LayoutOptions.Start,
				FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Small"),
			};
			lblKdAuftrag.SetDynamicResource(Label.TextColorProperty, "SelectedItemColor");
			Grid.SetRow(lblKdAuftrag, 0);
			Grid.SetColumn(lblKdAuftrag, 3);

			grid.Children.Add(lblKdAuftrag);

			return grid;
		}
	}
}
