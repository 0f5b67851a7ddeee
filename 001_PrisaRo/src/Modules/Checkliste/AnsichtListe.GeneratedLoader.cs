/*
 * Builds the checklist's list row in code: a ViewCell holding a Tile with a two-column grid, with
 * a status circle on the left and a trimmed service text plus remark button on the right.
 * LoadDataTemplate creates the controls and their bindings, and resolves element references and
 * converters through FindReference and FindResource. Those helpers search the template's own name
 * scope or the entries of parentValues, then the application resources, and throw when nothing
 * matches. Item data binds directly, while commands bind through the element named "this" to its
 * BindingContext.
 */
using System;
using PrisaRo.Controls;
using SignaturePad.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Checkliste
{
    public partial class AnsichtListe : ContentView
    {
        private sealed partial class ahq
        {
            internal object LoadDataTemplate()
            {
                var cell = new ViewCell();
                var nameScope = new NameScope();
                // The name scope is attached to the cell before any binding is created, so
                // FindReference can search it first when resolving "this".
                NameScope.SetNameScope(cell, nameScope);

                var tile = new Tile { Margin = new Thickness(0, 0, 0, 5) };

                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The fixed 25-unit first column fits the 24-unit status circle, and the star
                // column takes all remaining width.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var statusEllipse = new Ellipse();
                Grid.SetColumn(statusEllipse, 0);
                statusEllipse.SetBinding(Shape.FillProperty, new Binding("StatusColor"));
                statusEllipse.SetDynamicResource(Shape.StrokeProperty, "BorderColorDisplayFrame");
                statusEllipse.HeightRequest = 24;
                statusEllipse.WidthRequest = 24;
                statusEllipse.HorizontalOptions = LayoutOptions.Start;
                statusEllipse.Margin = new Thickness(0);
                statusEllipse.VerticalOptions = LayoutOptions.Center;

                var statusTap = new TapGestureRecognizer();
                // The command is read from the BindingContext of the element named "this", not
                // from the list item, so every row uses the same StatusFrameCommand.
                statusTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.StatusFrameCommand", source: FindReference(nameScope, "this")));
                statusEllipse.GestureRecognizers.Add(statusTap);
                grid.Children.Add(statusEllipse);

                var contentStack = new StackLayout { Orientation = StackOrientation.Horizontal };
                Grid.SetColumn(contentStack, 1);

                var leistungLabel = new Label();
                leistungLabel.SetBinding(Label.TextProperty, new Binding("Leistungstext", converter: (IValueConverter)FindResource("StringTrimWithoutNewLinerConverter")));
                leistungLabel.HorizontalOptions = LayoutOptions.FillAndExpand;
                leistungLabel.FontSize = 16;
                leistungLabel.VerticalTextAlignment = TextAlignment.Center;
                contentStack.Children.Add(leistungLabel);

                var commentButton = new CommentButton();
                commentButton.SetValue(CircleBarButton.CircleTextProperty, "!");
                // The remark button is visible only when the converter reports Bemerkung as
                // non-empty, and the "." binding below passes the whole row item as the command
                // parameter.
                commentButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("Bemerkung", converter: (IValueConverter)FindResource("StringNotNullOrEmptyBoolConverter")));
                commentButton.SetBinding(CircleBarButton.CommandProperty, new Binding("BindingContext.BemerkungCommand", source: FindReference(nameScope, "this")));
                commentButton.SetBinding(CircleBarButton.CommandParameterProperty, new Binding("."));
                commentButton.HorizontalOptions = LayoutOptions.End;
                contentStack.Children.Add(commentButton);

                grid.Children.Add(contentStack);

                // The grid becomes the tile's content through ContentProperty, and the tile
                // becomes the cell's view.
                tile.SetValue(ContentView.ContentProperty, grid);
                cell.View = tile;
                return cell;
            }

            /// <summary>
            /// Searches the template's own scope, then the name scope of each BindableObject in
            /// parentValues in order. The first non-null match wins; if none is found, it throws.
            /// </summary>
            object FindReference(INameScope templateScope, string name)
            {
                var value = templateScope.FindByName(name);
                if (value != null)
                    return value;

                foreach (var parent in parentValues)
                {
                    if (parent is BindableObject bindable)
                    {
                        var scope = NameScope.GetNameScope(bindable);
                        value = scope?.FindByName(name);
                        if (value != null)
                            return value;
                    }
                }

                throw new InvalidOperationException($"Can not find the object referenced by `{name}`");
            }

            /// <summary>
            /// Resources on VisualElement entries of parentValues are checked in order before
            /// Application.Current.Resources. A missing key throws instead of returning null, so a
            /// bad key fails while the row is being built.
            /// </summary>
            object FindResource(string key)
            {
                foreach (var parent in parentValues)
                {
                    if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                        return value;
                }

                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                    return appValue;

                throw new InvalidOperationException($"StaticResource not found for key {key}");
            }
        }
    }
}
