/*
 * Builds the row template for the page's document list: each row is a tile holding a five-row,
 * three-column grid whose labels bind to the row's item, while its commands and some visibility
 * flags bind to the page's own BindingContext. CreateDokumentCell lays out the grid and calls
 * AddSwitchableLabel for the row-3 labels. It calls FindConverter to look up value converters by
 * resource key. The returned ViewCell is meant to be used as a list template, so each row gets its
 * own tree of controls.
 */
using PrisaRo.Converters;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrisaRo.Modules.Dokumente
{
    public partial class DokumentePage : ModulePage
    {
        private ViewCell CreateDokumentCell()
        {
            var grid = new Grid();
            // Every row is Auto height, so a row whose labels are all hidden or empty collapses to
            // its content size.
            for (int row = 0; row < 5; row++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            // With star sizing, the fixed 85 units are taken first and the rest is split 1.5 to 1;
            // for example, a 350-wide cell leaves 265, giving columns of 159 and 106.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });

            var artLabel = new Label { FontAttributes = FontAttributes.Bold, MaxLines = 1 };
            artLabel.SetBinding(Label.TextProperty, new Binding("ArtText"));
            Grid.SetRow(artLabel, 0);
            Grid.SetColumn(artLabel, 0);
            grid.Children.Add(artLabel);

            var statusLabel = new Label { MaxLines = 1 };
            statusLabel.SetBinding(Label.TextProperty, new Binding("Status"));
            Grid.SetRow(statusLabel, 0);
            Grid.SetColumn(statusLabel, 1);
            // The status spans the two right columns, so it can use the fixed 85-unit column as
            // well.
            Grid.SetColumnSpan(statusLabel, 2);
            grid.Children.Add(statusLabel);

            var datumLabel = new Label { MaxLines = 1 };
            // If the converter key is not found, the converter is null and the binding shows the
            // raw date value instead.
            datumLabel.SetBinding(Label.TextProperty, new Binding("Anlagedatum", converter: FindConverter("DateTimeToDayDateAndTimeStringConverter")));
            Grid.SetRow(datumLabel, 1);
            Grid.SetColumn(datumLabel, 0);
            Grid.SetColumnSpan(datumLabel, 3);
            grid.Children.Add(datumLabel);

            var bemerkungLabel = new Label { MaxLines = 1 };
            bemerkungLabel.SetBinding(Label.TextProperty, new Binding("Bemerkung"));
            Grid.SetRow(bemerkungLabel, 2);
            Grid.SetColumn(bemerkungLabel, 0);
            Grid.SetColumnSpan(bemerkungLabel, 3);
            grid.Children.Add(bemerkungLabel);

            // These eight labels stack in row 3, four per column, and which of them shows is
            // decided only by the page model flags. If more than one flag is true, the labels in
            // that column overlap.
            AddSwitchableLabel(grid, "Rechnungsadresse.Suchwort", "IsObjektAdresseLabelId", 0);
            AddSwitchableLabel(grid, "ObjektAdresse.Suchwort", "IsAnschreibeAdresseLabelId", 0);
            AddSwitchableLabel(grid, "Rechnungsadresse.Suchwort", "IsAufgabeLabelId", 0);
            AddSwitchableLabel(grid, "Rechnungsadresse.Suchwort", "IsProjektLabelId", 0);
            AddSwitchableLabel(grid, "ProjektNr", "IsAnschreibeAdresseLabelId", 1);
            AddSwitchableLabel(grid, "ProjektNr", "IsObjektAdresseLabelId", 1);
            AddSwitchableLabel(grid, "ObjektAdresse.Suchwort", "IsProjektLabelId", 1);
            AddSwitchableLabel(grid, "ObjektAdresse.Suchwort", "IsAufgabeLabelId", 1);

            var nettoLabel = new Label { MaxLines = 1 };
            nettoLabel.SetBinding(Label.TextProperty, new Binding("GesamtNetto"));
            Grid.SetRow(nettoLabel, 3);
            // Net amount sits in the fixed right column of row 3, beside the switchable labels in
            // columns 0 and 1.
            Grid.SetColumn(nettoLabel, 2);
            grid.Children.Add(nettoLabel);

            var downloadButton = new PrisaRo.Controls.ImageButton { HorizontalOptions = LayoutOptions.Start };
            downloadButton.SetValue(PrisaRo.Controls.ImageButton.SourceProperty, "anzeigen.png");
            Grid.SetRow(downloadButton, 4);
            Grid.SetColumn(downloadButton, 0);
            // Setting source to the page makes the path resolve against the page's BindingContext
            // rather than the row item, because the command lives on the page's view model.
            downloadButton.SetBinding(PrisaRo.Controls.ImageButton.CommandProperty, new Binding("BindingContext.DownloadDocumentCommand", source: this));
            // Visibility follows Dateityp through whatever converter is registered under this key.
            downloadButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("Dateityp", converter: FindConverter("StringNotNullOrEmptyBoolConverter")));
            // The "." path passes the whole row item as the command parameter.
            downloadButton.SetBinding(PrisaRo.Controls.ImageButton.CommandParameterProperty, new Binding("."));
            grid.Children.Add(downloadButton);

            var tile = new PrisaRo.Controls.ArrowTile();
            tile.SetBinding(PrisaRo.Controls.ImageTile.CommandProperty, new Binding("BindingContext.ShowDetailsCommand", source: this));
            tile.SetBinding(PrisaRo.Controls.ImageTile.CommandParameterProperty, new Binding("."));
            // The tile wraps the grid, so tapping anywhere in the row sends the item to
            // ShowDetailsCommand, while the download button keeps its own command.
            tile.Content = grid;

            return new ViewCell { View = tile };
        }

        private void AddSwitchableLabel(Grid grid, string textPath, string visibilityFlag, int column)
        {
            var label = new Label { MaxLines = 1 };
            label.SetBinding(Label.TextProperty, new Binding(textPath));
            // Visibility is bound to a page-level model flag, not to the item, so the same label
            // choice applies to every row in the list.
            label.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.DokumenteModel." + visibilityFlag, source: this));
            Grid.SetRow(label, 3);
            Grid.SetColumn(label, column);
            grid.Children.Add(label);
        }

        /// <summary>
        /// Page resources are searched before application resources, so a page entry overrides an
        /// app-wide one with the same key. The method returns null when no entry exists or the
        /// entry is not an IValueConverter.
        /// </summary>
        private IValueConverter FindConverter(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value as IValueConverter;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as IValueConverter;
            return null;
        }
    }
}
