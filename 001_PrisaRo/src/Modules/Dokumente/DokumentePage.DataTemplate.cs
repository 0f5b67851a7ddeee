/*
 * Builds the row template for the document list on this page. Each row is an arrow tile holding
 * the item's type, date, remarks and an upload button. Item fields bind through the row's own
 * binding context. The two commands are taken from the page's view model, and each receives the
 * row's item as its parameter.
 */
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Dokumente
{
    public partial class DokumentePage : ModuleTemplate.ModulePage
    {
        private Xamarin.Forms.DataTemplate LoadDataTemplate()
        {
            // The factory runs once for each cell the list creates. The Resources lookups below
            // therefore happen at that point, not when LoadDataTemplate is called, so the
            // converter keys must already be in this page's Resources by then.
            return new Xamarin.Forms.DataTemplate(() =>
            {
                var dockTile = new Controls.ArrowTile();
                // A cell's binding context is its list item, so Source = this is needed to reach
                // the page's view model. Without it, the path would be resolved on the item
                // instead.
                dockTile.SetBinding(Controls.ImageTile.CommandProperty,
                    new Xamarin.Forms.Binding
                        {Source = this, Path = "BindingContext.ShowLokalesDokumentCommand"});
                // Path "." passes the whole list item, not one of its properties, to the command.
                dockTile.SetBinding(Controls.ImageTile.CommandParameterProperty, new Xamarin.Forms.Binding {Path = "."});
                var stack = new Xamarin.Forms.StackLayout();

                var artLabel = new Xamarin.Forms.Label
                {
                    FontAttributes = Xamarin.Forms.FontAttributes.Bold
                };
                artLabel.SetBinding(Xamarin.Forms.Label.TextProperty, new Xamarin.Forms.Binding {Path = "ArtText"});
                stack.Children.Add(artLabel);

                var datumLabel = new Xamarin.Forms.Label();
                // Datum is shown only through this converter, so its formatting depends on what
                // that resource returns.
                datumLabel.SetBinding(Xamarin.Forms.Label.TextProperty,
                    new Xamarin.Forms.Binding
                    {
                        Converter =
                            (Xamarin.Forms.IValueConverter)
                            Resources[
                                "DateTimeToDayDateAndTimeStringConverter"],
                        Path = "Datum"
                    });
                stack.Children.Add(datumLabel);

                var bemerkungLabel = new Xamarin.Forms.Label
                    {MaxLines = 1, LineBreakMode = Xamarin.Forms.LineBreakMode.TailTruncation};
                // The converter removes line breaks, so together with MaxLines = 1 and tail
                // truncation the remark stays on one shortened line.
                bemerkungLabel.SetBinding(Xamarin.Forms.Label.TextProperty,
                    new Xamarin.Forms.Binding
                    {
                        Converter =
                            (Xamarin.Forms.IValueConverter)
                            Resources["StringWithoutNewLiner"],
                        Path = "Bemerkung"
                    });
                // The label is hidden when Bemerkung is null or empty, so no blank line is left in
                // the tile.
                bemerkungLabel.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Xamarin.Forms.Binding
                {
                    Converter =
                        (Xamarin.Forms.IValueConverter)Resources[
                            "StringNotNullOrEmptyBoolConverter"],
                    Path = "Bemerkung"
                });
                stack.Children.Add(bemerkungLabel);

                var vorbemerkungLabel = new Xamarin.Forms.Label
                    {MaxLines = 1, LineBreakMode = Xamarin.Forms.LineBreakMode.TailTruncation};
                vorbemerkungLabel.SetBinding(Xamarin.Forms.Label.TextProperty,
                    new Xamarin.Forms.Binding
                    {
                        Converter =
                            (Xamarin.Forms.IValueConverter)
                            Resources["StringWithoutNewLiner"],
                        Path = "Vorbemerkung"
                    });
                // The remark label above and this one use the same pair of converters, each bound
                // to a different item property.
                vorbemerkungLabel.SetBinding(Xamarin.Forms.Label.IsVisibleProperty, new Xamarin.Forms.Binding
                {
                    Converter =
                        (Xamarin.Forms.IValueConverter)Resources[
                            "StringNotNullOrEmptyBoolConverter"],
                    Path = "Vorbemerkung"
                });
                stack.Children.Add(vorbemerkungLabel);

                var button = new Controls.BorderedImageButton
                {
                    Source = "cloud.png", WidthRequest = 36, HeightRequest = 36, MinimumWidthRequest = 36,
                    ImageHeightRequest = 30, HorizontalOptions = Xamarin.Forms.LayoutOptions.Start
                };
                // Like the tile, the button reaches the page's view model through Source = this.
                button.SetBinding(Controls.BorderedImageButton.CommandProperty, new Xamarin.Forms.Binding
                {
                    Source = this,
                    Path = "BindingContext.UploadDocumentCommand"
                });
                button.SetBinding(Controls.BorderedImageButton.CommandParameterProperty,
                    new Xamarin.Forms.Binding {Path = "."});
                // The item's IsUploadable flag decides whether the button appears at all.
                button.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, new Xamarin.Forms.Binding {Path = "IsUploadable"});
                stack.Children.Add(button);

                dockTile.Content = stack;

                // The tile becomes the cell's only view, with the stack as its content.
                return new Xamarin.Forms.ViewCell {View = dockTile};

            });
        }
    }
}
