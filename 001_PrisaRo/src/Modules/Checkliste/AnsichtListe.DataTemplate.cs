/*
 * Builds in code the cell for the list view: each item becomes a tile whose grid holds a status
 * circle and a row with the item's text and a comment button. Item values bind through the cell's
 * own context, while both commands bind through this view's BindingContext. Converters are found
 * by key, first in the view's resources, then in the application's.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Checkliste
{
	public partial class AnsichtListe : ContentView
	{
		/// <summary>
		/// Each call builds a new cell tree, so no control is shared between cells.
		/// </summary>
		private object LoadDataTemplate()
		{
			ViewCell cell = new ViewCell();

			Tile tile = new Tile
			{
				Margin = new Thickness(0, 0, 0, 5)
			};

			Grid grid = new Grid();
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			// The 25-unit column holds the 24-unit circle with one unit to spare.
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

			Ellipse status = new Ellipse
			{
				HeightRequest = 24,
				WidthRequest = 24,
				HorizontalOptions = LayoutOptions.Start,
				Margin = new Thickness(0),
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(status, 0);
			status.SetBinding(Shape.FillProperty, new Binding(nameof(KDCheck.StatusColor)));
			status.SetDynamicResource(Shape.StrokeProperty, "BorderColorDisplayFrame");

			TapGestureRecognizer statusTap = new TapGestureRecognizer();
			// With source set to this view, the path reads the view's BindingContext rather than
			// the item; no CommandParameter is bound here.
			statusTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.StatusFrameCommand", source: this));
			status.GestureRecognizers.Add(statusTap);
			grid.Children.Add(status);

			StackLayout stack = new StackLayout
			{
				Orientation = StackOrientation.Horizontal
			};
			Grid.SetColumn(stack, 1);

			Label text = new Label
			{
				FontSize = 16,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center
			};
			text.SetBinding(Label.TextProperty, new Binding(nameof(KDCheck.Leistungstext), converter: GetConverter("StringTrimWithoutNewLinerConverter")));
			stack.Children.Add(text);

			CommentButton comment = new CommentButton
			{
				HorizontalOptions = LayoutOptions.End
			};
			comment.SetValue(CircleBarButton.CircleTextProperty, "!");
			comment.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(KDCheck.Bemerkung), converter: GetConverter("StringNotNullOrEmptyBoolConverter")));
			comment.SetBinding(CircleBarButton.CommandProperty, new Binding("BindingContext.BemerkungCommand", source: this));
			// The path "." passes the bound item itself to the command.
			comment.SetBinding(CircleBarButton.CommandParameterProperty, new Binding("."));
			stack.Children.Add(comment);

			grid.Children.Add(stack);

			tile.Content = grid;
			cell.View = tile;
			return cell;
		}

		private IValueConverter GetConverter(string key)
		{
			// A local entry wins over an application entry with the same key; a local entry that
			// is not an IValueConverter yields null without checking the application.
			if (Resources != null && Resources.TryGetValue(key, out object local))
				return local as IValueConverter;
			if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out object global))
				return global as IValueConverter;
			// Null when neither dictionary has the key, so the binding gets no converter.
			return null;
		}
	}
}
