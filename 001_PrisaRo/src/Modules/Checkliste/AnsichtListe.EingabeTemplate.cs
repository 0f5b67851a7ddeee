/*
 * Builds the row template for input items in the checklist list. Each row is a tile with a
 * vertical stack: an indented line holding the Leistungstext label and a "!" comment button, then
 * a separator and the entered answer. Everything binds to the row's item, except the button
 * command, which is taken from the enclosing AnsichtListe. The converters and the separator colour
 * are read from Application.Current.Resources each time a row is built, so those keys must exist
 * by then.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


using PrisaRo.Controls;

namespace PrisaRo.Modules.Checkliste
{
    public partial class AnsichtListe : ContentView
    {
        #region -----------------------------------------------------------------------------------------
        /* Data Template */
        #endregion -----------------------------------------------------------------------------------------
        private static DataTemplate LoadEingabeDataTemplate()
        {
            // The factory runs for every row the list creates, so each row gets its own view
            // instances; a view cannot sit in several parents.
            return new DataTemplate(() =>
            {
                var cell = new ViewCell();

                var wrapper = new Tile { Margin = new Thickness(0, 0, 0, 5) };
                var html = new StackLayout();


                html.Orientation = StackOrientation.Vertical;
                var spaltenStack = new StackLayout();
                spaltenStack.Orientation = StackOrientation.Horizontal;
                // This 30-unit left indent matches the answer label's margin, so question and
                // answer line up.
                spaltenStack.Margin = new Thickness(30,0,0,0); 

                var label = new Label
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                    FontSize = 16
                };
                label.SetBinding(Label.TextProperty, path: @"Leistungstext", converter: (IValueConverter)Application.Current.Resources["StringTrimWithoutNewLinerConverter"]);
                spaltenStack.Children.Add(label);

                var button = new CommentButton
                {
                    CircleText = "!",
                    HorizontalOptions = LayoutOptions.End,
                }; 
                // The button is shown only when Bemerkung passes the
                // StringNotNullOrEmptyBoolConverter resource.
                button.SetBinding(View.IsVisibleProperty, "Bemerkung", converter: (IValueConverter)Application.Current.Resources["StringNotNullOrEmptyBoolConverter"]);
                // The command is bound from the nearest AnsichtListe ancestor's BindingContext,
                // not from the row item, so that context must expose BemerkungCommand.
                button.SetBinding(CircleBarButton.CommandProperty, new Binding("BindingContext.BemerkungCommand", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(AnsichtListe))));
                // The path "." passes the row item itself, so the shared command knows which entry
                // was tapped.
                button.SetBinding(CircleBarButton.CommandParameterProperty, path: ".");                                
                spaltenStack.Children.Add(button);

                html.Children.Add(spaltenStack);


                var separator = new BoxView();
                separator.HeightRequest = 1;
                separator.Color = (Color)Application.Current.Resources["SeparatorLineColor"];
                separator.Margin = new Thickness(-2, 5, 0, 3);
                // The separator and the answer label use the same visibility binding, so both are
                // hidden together when Eingabetext is empty.
                separator.SetBinding(View.IsVisibleProperty, "Eingabetext", converter: (IValueConverter)Application.Current.Resources["StringNotNullOrEmptyBoolConverter"]);
                html.Children.Add(separator);



                var antwortLabel = new Label();
                antwortLabel.SetBinding(Label.TextProperty, path: @"Eingabetext");
                antwortLabel.FontSize = 16;
                antwortLabel.Margin = new Thickness(30, 0, 0, 0);
                antwortLabel.SetBinding(View.IsVisibleProperty, "Eingabetext", converter: (IValueConverter)Application.Current.Resources["StringNotNullOrEmptyBoolConverter"]);
                antwortLabel.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
                antwortLabel.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center;
                html.Children.Add(antwortLabel);


                wrapper.Content = html;


                cell.View = wrapper;



                return cell;
            });
        }
        #region -----------------------------------------------------------------------------------------
        /* Ende Data Template */
        #endregion -----------------------------------------------------------------------------------------


    }
}
