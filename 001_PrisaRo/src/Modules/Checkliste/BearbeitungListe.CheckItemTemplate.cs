/*
 * Builds the visual cell for one checklist entry bound to a KDCheck item. A framed tile stacks a
 * header row, holding the service text and a comment button, above an image tile that shows the
 * entered text. Both buttons reach their commands through this view's own BindingContext and pass
 * the row's item as the parameter, so the handler knows which entry was tapped.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;
using PrisaRo.Controls;
using PrisaRo.Data;

namespace PrisaRo.Modules.Checkliste {
    public partial class BearbeitungListe : ContentView {

        /// <summary>
        /// Creates a fresh control tree on each call, so every row gets its own controls, and
        /// returns the cell typed as object.
        /// </summary>
        private object LoadCheckItemTemplate() {
            var viewCell = new ViewCell();

            // The bottom margin of 5 spaces consecutive rows apart.
            var tile = new Tile {
                Margin = new Thickness(0, 0, 0, 5)
            };

            var contentStack = new StackLayout {
                Orientation = StackOrientation.Vertical
            };

            var headerStack = new StackLayout {
                Orientation = StackOrientation.Horizontal
            };

            var leistungLabel = new Label {
                FontSize = 16,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Padding = new Thickness(0),
                VerticalTextAlignment = TextAlignment.Center
            };
            leistungLabel.SetBinding(Label.TextProperty, new Binding(nameof(KDCheck.Leistungstext), converter: FindConverter("StringTrimWithoutNewLinerConverter")));
            headerStack.Children.Add(leistungLabel);

            var commentButton = new CommentButton();
            commentButton.SetValue(CircleBarButton.CircleTextProperty, "!");
            // The "!" circle's hidden state follows Bemerkung through the named converter.
            commentButton.SetBinding(CircleBarButton.IsCircleHiddenProperty, new Binding(nameof(KDCheck.Bemerkung), converter: FindConverter("StringIsEmptyBoolConverter")));
            // The source is this view, not the cell's KDCheck, so the path walks to the view's
            // BindingContext to find the command.
            commentButton.SetBinding(CircleBarButton.CommandProperty, new Binding("BindingContext.BemerkungCommand", source: this));
            // "." binds the cell's own context, the KDCheck row, so the command receives that
            // item.
            commentButton.SetBinding(CircleBarButton.CommandParameterProperty, new Binding("."));
            commentButton.Margin = new Thickness(0, 0, 49, 3);
            commentButton.HorizontalOptions = LayoutOptions.End;
            headerStack.Children.Add(commentButton);

            contentStack.Children.Add(headerStack);

            var imageTile = new ImageTile();
            imageTile.SetBinding(ImageTile.CommandProperty, new Binding("BindingContext.TexteingabeCommand", source: this));
            imageTile.SetBinding(ImageTile.CommandParameterProperty, new Binding("."));
            imageTile.SetValue(ImageTile.SourceProperty, "navigate_down_purple.png");

            var eingabeLabel = new Label();
            eingabeLabel.SetBinding(Label.TextProperty, new Binding(nameof(KDCheck.Eingabetext), converter: FindConverter("StringTrimWithoutNewLinerConverter")));
            // The label is the tile's content, so tapping the entered text sends
            // TexteingabeCommand with the row.
            imageTile.Content = eingabeLabel;

            contentStack.Children.Add(imageTile);

            tile.Content = contentStack;
            viewCell.View = tile;
            return viewCell;
        }
    }
}
