/*
 * Builds the list cell for one "Sonstiges Dokument" item: a tappable arrow tile that holds a
 * header, a date, two optional text lines, a file name and an upload button, all bound to the
 * item. The tile's command and the upload command are read from the BindingContext of the element
 * named "DokumenteModulePage", found through FindReference, and the item itself is passed as the
 * parameter. Converters are looked up by key through FindResource. Both lookups search
 * parentValues in order, and FindResource then falls back to application resources. Each returns
 * null when nothing matches.
 */
using PrisaRo.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PrisaRo.Modules.Dokumente
{
    public partial class DokumentePage
    {
        private sealed partial class aew
        {
            internal object LoadDataTemplate()
            {
                var viewCell = new ViewCell();

                var arrowTile = new ArrowTile();
                // The path starts at the named page's BindingContext, so the command comes from
                // the page's view model and not from the list item.
                arrowTile.SetBinding(ImageTile.CommandProperty,
                    new Binding("BindingContext.ShowLokalesDokumentCommand", source: FindReference("DokumenteModulePage")));
                // The "." path makes the whole item the parameter, so the command receives the
                // tapped document.
                arrowTile.SetBinding(ImageTile.CommandParameterProperty, new Binding("."));

                var content = new StackLayout();

                var header = new StackLayout { Orientation = StackOrientation.Horizontal };
                header.Children.Add(new Label
                {
                    Text = "Sonstiges Dokument",
                    FontAttributes = FontAttributes.Bold
                });
                // EndAndExpand pushes the type text to the far end of the horizontal header,
                // opposite the bold title.
                var artLabel = new Label { HorizontalOptions = LayoutOptions.EndAndExpand };
                artLabel.SetBinding(Label.TextProperty, new Binding("ArtText"));
                header.Children.Add(artLabel);
                content.Children.Add(header);

                var datumLabel = new Label();
                datumLabel.SetBinding(Label.TextProperty,
                    new Binding("Datum", converter: (IValueConverter)FindResource("DateTimeToDayDateAndTimeStringConverter")));
                content.Children.Add(datumLabel);

                // Each text line hides itself when its property is null or empty, so absent
                // remarks take no space.
                content.Children.Add(CreateTextLine("Bemerkung"));
                content.Children.Add(CreateTextLine("Vorbemerkung"));

                var fileLabel = new Label
                {
                    MaxLines = 1,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                fileLabel.SetBinding(Label.TextProperty,
                    new Binding("DocumentFile.OriginalName", converter: (IValueConverter)FindResource("StringWithoutNewLiner")));
                // Two bool checks feed this multi-binding. One tests that DocumentFile is not null
                // and the other that its OriginalName is not empty. The AllTrueMultiConverter
                // resource combines the two results into the label's visibility.
                var fileVisible = new MultiBinding
                {
                    Converter = (IMultiValueConverter)FindResource("AllTrueMultiConverter")
                };
                fileVisible.Bindings.Add(new Binding("DocumentFile",
                    converter: (IValueConverter)FindResource("ObjectNotNullBoolConverter")));
                fileVisible.Bindings.Add(new Binding("DocumentFile.OriginalName",
                    converter: (IValueConverter)FindResource("StringNotNullOrEmptyBoolConverter")));
                fileLabel.SetBinding(VisualElement.IsVisibleProperty, fileVisible);
                content.Children.Add(fileLabel);

                var uploadButton = new BorderedImageButton();
                uploadButton.SetValue(BorderedImageButton.SourceProperty, "cloud.png");
                // With the minimum width also set to 36, the button keeps a 36 by 36 size in
                // layout around a 30-high image.
                uploadButton.SetValue(VisualElement.WidthRequestProperty, 36.0);
                uploadButton.SetValue(VisualElement.HeightRequestProperty, 36.0);
                uploadButton.SetValue(VisualElement.MinimumWidthRequestProperty, 36.0);
                uploadButton.SetValue(BorderedImageButton.ImageHeightRequestProperty, 30.0);
                uploadButton.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Start);
                uploadButton.SetBinding(BorderedImageButton.CommandProperty,
                    new Binding("BindingContext.UploadDocumentCommand", source: FindReference("DokumenteModulePage")));
                uploadButton.SetBinding(BorderedImageButton.CommandParameterProperty, new Binding("."));
                // The button appears only while the item's IsUploadable is true.
                uploadButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsUploadable"));
                content.Children.Add(uploadButton);

                // The content is attached only after all its children are added, and the tile then
                // becomes the cell's view.
                arrowTile.SetValue(ContentView.ContentProperty, content);
                viewCell.View = arrowTile;
                return viewCell;
            }

            /// <summary>
            /// Binds the same path twice: the text goes through StringWithoutNewLiner to keep one
            /// line, and visibility depends on the string being non-empty.
            /// </summary>
            private Label CreateTextLine(string path)
            {
                var label = new Label
                {
                    MaxLines = 1,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                label.SetBinding(Label.TextProperty,
                    new Binding(path, converter: (IValueConverter)FindResource("StringWithoutNewLiner")));
                label.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding(path, converter: (IValueConverter)FindResource("StringNotNullOrEmptyBoolConverter")));
                return label;
            }

            private object FindReference(string name)
            {
                // The first name scope that resolves the name wins, and values that are not
                // bindable objects are skipped.
                foreach (var value in parentValues)
                {
                    if (value is BindableObject bindable)
                    {
                        var found = NameScope.GetNameScope(bindable)?.FindByName(name);
                        if (found != null)
                            return found;
                    }
                }
                return null;
            }

            private object FindResource(string key)
            {
                foreach (var value in parentValues)
                {
                    // Element resources are checked in parentValues order before application
                    // resources, so a nearer key shadows an application key. If no key matches,
                    // the caller's cast yields a null converter.
                    if (value is VisualElement element && element.Resources != null
                        && element.Resources.TryGetValue(key, out var resource))
                        return resource;
                }
                if (Application.Current?.Resources != null
                    && Application.Current.Resources.TryGetValue(key, out var appResource))
                    return appResource;
                return null;
            }
        }
    }
}
