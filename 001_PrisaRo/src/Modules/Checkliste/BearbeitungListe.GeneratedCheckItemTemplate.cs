/*
 * Builds in code the list cell for one checklist item: a tile holding a horizontal row of text
 * label, comment button and checkbox, each bound to the item's properties. LoadDataTemplate
 * creates and wires the views. FindResource and FindByName look up converters and the element
 * named "this" by walking the parentValues list, and FindResource then falls back to application
 * resources.
 */
using System.Linq;
using PrisaRo.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PrisaRo.Modules.Checkliste 
{
    public partial class BearbeitungListe : Xamarin.Forms.ContentView
    {
        private sealed partial class CheckItemTemplate
        {
            internal object LoadDataTemplate()
            {
                var label = new Label();
                var commentButton = new CommentButton();
                var checkbox = new Checkbox();
                var stack = new StackLayout();
                var tile = new Tile();
                var cell = new ViewCell();
                // Each cell gets a fresh name scope of its own.
                NameScope.SetNameScope(cell, new NameScope());

                tile.Margin = new Thickness(0, 0, 0, 5);
                stack.Orientation = StackOrientation.Horizontal;

                Grid.SetColumn(label, 1);
                // The converter is looked up by key. If no resource has that key, FindResource
                // returns null, the as cast gives a null converter, and the binding shows
                // Leistungstext unconverted.
                label.SetBinding(Label.TextProperty, new Binding("Leistungstext", converter: FindResource("StringTrimWithoutNewLinerConverter") as IValueConverter));
                label.FontSize = 16;
                label.HorizontalOptions = LayoutOptions.FillAndExpand;
                label.VerticalTextAlignment = TextAlignment.Center;
                stack.Children.Add(label);

                commentButton.SetValue(CircleBarButton.CircleTextProperty, "!");
                // Whether the "!" circle is hidden follows Bemerkung through the converter
                // resource.
                commentButton.SetBinding(CircleBarButton.IsCircleHiddenProperty, new Binding("Bemerkung", converter: FindResource("StringIsEmptyBoolConverter") as IValueConverter));
                // The command comes from the BindingContext of the element named "this", not from
                // the item. The "." binding below passes the item itself as the parameter.
                commentButton.SetBinding(CircleBarButton.CommandProperty, new Binding("BindingContext.BemerkungCommand", source: FindByName("this")));
                commentButton.SetBinding(CircleBarButton.CommandParameterProperty, new Binding("."));
                commentButton.Margin = new Thickness(0, 0, 0, 3);
                commentButton.HorizontalOptions = LayoutOptions.End;
                stack.Children.Add(commentButton);

                Grid.SetColumn(checkbox, 0);
                checkbox.SetBinding(Checkbox.IsCheckedProperty, new Binding("OK"));
                // Toggling follows the same pattern as the comment button: a command from the
                // "this" element's context, with the item as parameter.
                checkbox.SetBinding(Checkbox.ToggleCommandProperty, new Binding("BindingContext.ToggleOKCommand", source: FindByName("this")));
                checkbox.SetBinding(Checkbox.ToggleCommandParameterProperty, new Binding("."));
                checkbox.Margin = new Thickness(10, 0, 5, 0);
                checkbox.VerticalOptions = LayoutOptions.Center;
                checkbox.IsEnabled = true;
                stack.Children.Add(checkbox);

                tile.SetValue(ContentView.ContentProperty, stack);
                cell.View = tile;
                return cell;
            }

            private object FindResource(string key)
            {
                // Parents are searched in list order and the first resource dictionary holding the
                // key wins. Application resources are only a fallback, and null results when
                // neither has the key.
                if (parentValues != null)
                {
                    foreach (var parent in parentValues)
                    {
                        if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                            return value;
                    }
                }

                if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                    return appValue;

                return null;
            }

            private object FindByName(string name)
            {
                if (parentValues == null)
                    return null;

                // Only bindable parents have name scopes. The first scope that knows the name
                // wins, and null results when parentValues is null or nothing matches.
                foreach (var parent in parentValues.OfType<BindableObject>())
                {
                    var scope = NameScope.GetNameScope(parent);
                    var found = scope?.FindByName(name);
                    if (found != null)
                        return found;
                }

                return null;
            }
        }
    }
}
