/*
 * Builds the row template for the scan page's item list. Each row is a ViewCell holding a one-row
 * grid that shows the item's Artikel quantity, right-aligned, beside its short text in bold. A
 * left swipe or a tap on the row runs a command from the page view's binding context and passes
 * the row's own data item.
 */
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using Microsoft.EntityFrameworkCore;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace PrisaRo.Modules.Lager.Scan
{
    public partial class ScanPage : ModulePage
    {
        private DataTemplate LoadDataTemplate()
        {
            // The factory runs for each cell created, so every cell gets its own grid and gesture
            // recognizers.
            return new DataTemplate(() =>
            {
                var grid = new Grid();

                var swipe = new SwipeGestureRecognizer { Direction = SwipeDirection.Left };
                // The row's binding context is the list item, so the command path is resolved
                // against ScanPageView instead; the "." binding hands the item over as the command
                // parameter.
                swipe.SetBinding(SwipeGestureRecognizer.CommandProperty, new Binding("BindingContext.ShowPosLoeschenPopupCommand", source: ScanPageView));
                swipe.SetBinding(SwipeGestureRecognizer.CommandParameterProperty, new Binding("."));
                grid.GestureRecognizers.Add(swipe);

                var tap = new TapGestureRecognizer();
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.GewaehltesItemTappedCommand", source: ScanPageView));
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                grid.GestureRecognizers.Add(tap);

                // A fixed 45-unit row, with a 60-unit quantity column and the rest of the width
                // for the text.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var mengeLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    HorizontalTextAlignment = TextAlignment.End,
                    Margin = new Thickness(5, 0, 5, 0)
                };
                mengeLabel.SetBinding(Label.TextProperty, new Binding("Artikel.MengeFormatiert"));
                Grid.SetRow(mengeLabel, 0);
                Grid.SetColumn(mengeLabel, 0);
                grid.Children.Add(mengeLabel);

                var kurztextLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    FontAttributes = FontAttributes.Bold
                };
                kurztextLabel.SetBinding(Label.TextProperty, new Binding("Artikel.Kurztext"));
                Grid.SetRow(kurztextLabel, 0);
                Grid.SetColumn(kurztextLabel, 1);
                grid.Children.Add(kurztextLabel);

                // The template yields a cell rather than a bare view, so the grid is wrapped in a
                // ViewCell.
                return new ViewCell { View = grid };
            });
        }
    }
}
