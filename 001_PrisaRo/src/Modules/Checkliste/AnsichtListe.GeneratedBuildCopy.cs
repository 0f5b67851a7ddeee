/*
 * Builds in code the row layout for one checklist item and returns it as a ViewCell that wraps a
 * Tile holding a four-row, three-column grid. Row 0 shows the trimmed service text next to a
 * comment button, row 1 a separator line, row 2 fixed column headings, and row 3 the item's
 * article number and quantity. All values bind to the row item, except the button's command, which
 * comes from the binding context of the enclosing AnsichtListe. The two converters and the
 * separator colour are looked up in the application resources when a row is built.
 */
using PrisaRo.Data;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;
using SignaturePad.Forms;
using ZXing.Mobile;
using SkiaSharp;
using Microsoft.EntityFrameworkCore;
using Plugin.Media;
using Plugin.Media.Abstractions;
using FluentValidation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using FFImageLoading.Forms;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using ZXing.Common;
using Xamarin.Forms.Skeleton;
using PrisaRo.Controls;
using PrisaRo.Models;
using Color = Xamarin.Forms.Color;

namespace PrisaRo.Modules.Checkliste
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnsichtListe : ContentView
    {
        private sealed partial class CheckItemTemplate
        {
            /// <summary>
            /// Each call creates a fresh cell with its own controls, so rows share no view
            /// instances; only the resource-based converters and colour are shared.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var cell = new ViewCell();
                var tile = new Tile { Margin = new Thickness(0, 0, 0, 5) };

                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Column 0 is a fixed 26 units wide and holds no control of its own; only the
                // separator spans into it, so every text appears indented from the tile edge.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var headerStack = new StackLayout { Orientation = StackOrientation.Horizontal };
                Grid.SetRow(headerStack, 0);
                Grid.SetColumn(headerStack, 1);
                Grid.SetColumnSpan(headerStack, 2);

                var leistungLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = 16
                };
                // The converter is cast from the application resources, so that key must be
                // registered before any row is built.
                leistungLabel.SetBinding(Label.TextProperty, new Binding("Leistungstext",
                    converter: (IValueConverter)Application.Current.Resources["StringTrimWithoutNewLinerConverter"]));
                headerStack.Children.Add(leistungLabel);

                var commentButton = new CommentButton();
                commentButton.SetValue(CircleBarButton.CircleTextProperty, "!");
                // The "!" button appears only when Bemerkung holds text, so rows without a remark
                // show just the service text across the header.
                commentButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("Bemerkung",
                    converter: (IValueConverter)Application.Current.Resources["StringNotNullOrEmptyBoolConverter"]));
                // The command is not on the item: FindAncestor walks up the visual tree to the
                // enclosing AnsichtListe and binds to BemerkungCommand on that view's
                // BindingContext.
                commentButton.SetBinding(CircleBarButton.CommandProperty, new Binding("BindingContext.BemerkungCommand",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(AnsichtListe))));
                // Binding to "." passes the whole row item as the parameter, so the shared command
                // can tell which row was tapped.
                commentButton.SetBinding(CircleBarButton.CommandParameterProperty, new Binding("."));
                commentButton.HorizontalOptions = LayoutOptions.End;
                headerStack.Children.Add(commentButton);
                grid.Children.Add(headerStack);

                var separator = new BoxView
                {
                    HeightRequest = 1,
                    Margin = new Thickness(-2, 5, 0, 3),
                    Color = (Color)Application.Current.Resources["SeparatorLineColor"]
                };
                Grid.SetRow(separator, 1);
                Grid.SetColumn(separator, 0);
                Grid.SetColumnSpan(separator, 3);
                grid.Children.Add(separator);

                var artikelHeader = new Label { Text = "Artikel-Nr.", FontAttributes = FontAttributes.Bold };
                Grid.SetRow(artikelHeader, 2);
                Grid.SetColumn(artikelHeader, 1);
                grid.Children.Add(artikelHeader);

                var anzahlHeader = new Label { Text = "Anzahl", FontAttributes = FontAttributes.Bold };
                Grid.SetRow(anzahlHeader, 2);
                Grid.SetColumn(anzahlHeader, 2);
                grid.Children.Add(anzahlHeader);

                var artikelLabel = new Label();
                Grid.SetRow(artikelLabel, 3);
                Grid.SetColumn(artikelLabel, 1);
                // Article number and quantity sit directly under their headings in columns 1 and
                // 2, so each value lines up with its label.
                artikelLabel.SetBinding(Label.TextProperty, new Binding("Artikelnr"));
                grid.Children.Add(artikelLabel);

                var anzahlLabel = new Label();
                Grid.SetRow(anzahlLabel, 3);
                Grid.SetColumn(anzahlLabel, 2);
                anzahlLabel.SetBinding(Label.TextProperty, new Binding("Anzahl"));
                grid.Children.Add(anzahlLabel);

                tile.Content = grid;
                cell.View = tile;
                return cell;
            }
        }
    }
}
