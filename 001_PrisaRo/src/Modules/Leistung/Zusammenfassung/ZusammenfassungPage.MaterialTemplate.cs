/*
 * Supplies the item templates for the summary page's list. Material rows are drawn as a one-row,
 * three-column grid showing quantity, unit and short text, each label bound to a property of the
 * row's MatArt item. The selector picks a team or a fitter template for each Leistung item.
 */
using PrisaRo.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Leistung.Zusammenfassung
{
    public partial class ZusammenfassungPage : ModuleTemplate.ModulePage
    {
        private DataTemplate CreateMaterialTemplate()
        {
            // DataTemplate runs this lambda for each cell it creates, so every row gets its own
            // grid and labels.
            return new DataTemplate(() =>
            {
                var grid = new Grid
                {
                    Padding = new Thickness(0, 5, 0, 5),
                    RowSpacing = 10
                };
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The two fixed columns (60 and 45 units) keep quantity and unit aligned across
                // rows, and the star column gives the short text the remaining width.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                // quantity
                var mengeLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    HorizontalTextAlignment = TextAlignment.End,
                    Margin = new Thickness(0, 0, 5, 0)
                };
                mengeLabel.SetBinding(Label.TextProperty, nameof(MatArt.MengeFormatiert));
                grid.Children.Add(mengeLabel, 0, 0);

                // unit
                var lmeLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };
                lmeLabel.SetBinding(Label.TextProperty, nameof(MatArt.Lme));
                grid.Children.Add(lmeLabel, 1, 0);

                // short text
                object converter;
                // The converter is looked up in the page's resources first, then in the
                // application's. If neither has it, converter stays null and the short text is
                // bound without conversion.
                if (!Resources.TryGetValue("StringWithoutNewLinerConverter", out converter))
                    Application.Current.Resources.TryGetValue("StringWithoutNewLinerConverter", out converter);

                var kurztextLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };
                kurztextLabel.SetBinding(Label.TextProperty, new Binding(nameof(MatArt.Kurztext), converter: converter as IValueConverter));
                grid.Children.Add(kurztextLabel, 2, 0);

                return grid;
            });
        }
    }

    public class ZusammenfassungItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate MonteurTemplate { get; set; }

        public DataTemplate TeamTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Items that are not a Leistung become null here and fall through to MonteurTemplate.
            var leistung = item as PrisaRo.Data.Leistung;           

            // team selector
            if (leistung != null && leistung.TeamListe.Count > 0)
                return TeamTemplate;

            // else monteur
            return MonteurTemplate;
        }
    }

}
