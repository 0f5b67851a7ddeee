/*
 * Builds in code the list cell that shows one checklist item and its status controls.
 * CreateCheckCell stacks a header row, a status row, a separator line and a card-entry row inside
 * a Tile. Item data binds against the cell's own BindingContext. Every command binds with source
 * set to this view, so the view's BindingContext must expose the commands. Most buttons pass the
 * item itself as their parameter; the QR code button passes only the entry's LabelId. Converters
 * and colours come from FindStaticResource, which reads them once when the cell is built.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;
using LabelButton = PrisaRo.Controls.Button;
using ImageButton = PrisaRo.Controls.ImageButton;

namespace PrisaRo.Modules.Checkliste
{
    public partial class BearbeitungListe : ContentView
    {
        /// <summary>
        /// The view's own Resources take precedence, and Application.Current.Resources is the
        /// fallback. Every caller casts the result, so a key that resolves to a value of another
        /// type throws at cell creation.
        /// </summary>
        private object FindStaticResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }

        /// <summary>
        /// Builds one of the three status buttons. The commandPath resolves against this view, so
        /// the command lives on the view's BindingContext, while the "." parameter hands over the
        /// row's item. boldPath names a bool on the item, passed through the BoolToBoldConverter
        /// resource to set FontAttributes. For example, the "Nicht OK" button binds to NichtOK.
        /// </summary>
        private LabelButton CreateStatusButton(string text, string commandPath, string boldPath, double width, Thickness margin)
        {
            var button = new LabelButton();
            button.SetValue(LabelButton.TextProperty, text);
            button.SetBinding(LabelButton.CommandProperty, new Binding(commandPath, source: this));
            button.SetBinding(LabelButton.CommandParameterProperty, new Binding("."));
            button.SetBinding(LabelButton.FontAttributesProperty, new Binding(boldPath, BindingMode.OneWay, (IValueConverter)FindStaticResource("BoolToBoldConverter")));
            // Unlike the converter lookup, a dynamic resource keeps following the
            // TextColorClickable entry if it changes after the cell is built.
            button.SetDynamicResource(LabelButton.TextColorProperty, "TextColorClickable");
            button.SetValue(LabelButton.FontSizeProperty, 13.5);
            button.HeightRequest = 34d;
            button.WidthRequest = width;
            button.HorizontalOptions = LayoutOptions.End;
            button.VerticalOptions = LayoutOptions.End;
            button.Margin = margin;
            return button;
        }

        private ViewCell CreateCheckCell()
        {
            var headerLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10d
            };

            var serviceLabel = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = 16d
            };
            // The service text goes through a converter rather than binding raw, so the label is
            // not bound directly to the stored text.
            serviceLabel.SetBinding(Label.TextProperty, new Binding("Leistungstext", converter: (IValueConverter)FindStaticResource("StringTrimWithoutNewLinerConverter")));
            headerLayout.Children.Add(serviceLabel);

            var toggleButton = new ImageButton
            {
                Source = ImageSource.FromFile("anzeigen.png"),
                BackgroundColor = Color.Transparent,
                HeightRequest = 25d,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0d, 0d, 5d, 0d),
                Padding = new Thickness(0d)
            };
            // A plain path here would resolve against the row item. Setting source to this routes
            // the binding through the hosting view's BindingContext instead.
            toggleButton.SetBinding(ImageButton.CommandProperty, new Binding("BindingContext.ToggleAktivCommand", source: this));
            toggleButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("."));
            headerLayout.Children.Add(toggleButton);

            var statusLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 10d
            };

            var statusEllipse = new Ellipse
            {
                HeightRequest = 24d,
                WidthRequest = 24d,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(0d),
                VerticalOptions = LayoutOptions.Center
            };
            statusEllipse.SetBinding(Shape.FillProperty, new Binding("StatusColor"));
            statusEllipse.SetDynamicResource(Shape.StrokeProperty, "BorderColorDisplayFrame");
            statusLayout.Children.Add(statusEllipse);

            var commentButton = new CommentButton();
            commentButton.SetValue(CircleBarButton.CircleTextProperty, "!");
            // The "!" circle's hidden state comes from whether Bemerkung is empty, as judged by
            // StringIsEmptyBoolConverter.
            commentButton.SetBinding(CircleBarButton.IsCircleHiddenProperty, new Binding("Bemerkung", converter: (IValueConverter)FindStaticResource("StringIsEmptyBoolConverter")));
            commentButton.SetBinding(CircleBarButton.CommandProperty, new Binding("BindingContext.BemerkungCommand", source: this));
            commentButton.SetBinding(CircleBarButton.CommandParameterProperty, new Binding("."));
            commentButton.Margin = new Thickness(0d, 0d, 0d, 3d);
            commentButton.HorizontalOptions = LayoutOptions.End;
            statusLayout.Children.Add(commentButton);

            // Widths of 88, 94 and 48 are fixed per label. Only the last button gets a right
            // margin of 5, which matches the toggle button's right margin in the header.
            statusLayout.Children.Add(CreateStatusButton("Nicht OK", "BindingContext.NichtOkCommand", "NichtOK", 88d, new Thickness(0d, 0d, 0d, 5d)));
            statusLayout.Children.Add(CreateStatusButton("Korrigiert", "BindingContext.KorrigiertCommand", "Korrigiert", 94d, new Thickness(0d, 0d, 0d, 5d)));
            statusLayout.Children.Add(CreateStatusButton("OK", "BindingContext.OkCommand", "OK", 48d, new Thickness(0d, 0d, 5d, 5d)));

            var separator = new BoxView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 1d,
                Margin = new Thickness(-2d, 5d, 0d, 4d),
                Color = (Color)FindStaticResource("SeparatorLineColor")
            };

            var entryLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0d, 3d, 5d, 5d),
                Padding = new Thickness(0d),
                Spacing = 10d
            };
            // Visibility follows ObjectNotNullBoolConverter on Karteieintrag, so the whole row can
            // be hidden when the item has no entry, including the bindings to
            // Karteieintrag.Eintrag and Karteieintrag.Wert.
            entryLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("Karteieintrag", converter: (IValueConverter)FindStaticResource("ObjectNotNullBoolConverter")));

            var entryLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0d, 9d, 0d, 0d)
            };
            entryLabel.SetBinding(Label.TextProperty, new Binding("Karteieintrag.Eintrag"));
            entryLayout.Children.Add(entryLabel);

            var valueButton = new TextImageButton
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0d)
            };
            valueButton.SetBinding(TextImageButton.TextProperty, new Binding("Karteieintrag.Wert"));
            valueButton.SetBinding(TextImageButton.CommandProperty, new Binding("BindingContext.OpenKarteieintragEditorCommand", source: this));
            valueButton.SetBinding(TextImageButton.CommandParameterProperty, new Binding("."));
            // Sets a fixed value rather than a binding, so every row shows the same edit icon.
            valueButton.SetValue(TextImageButton.ImageSourceProperty, "bearbeiten.png");
            entryLayout.Children.Add(valueButton);

            var qrCodeButton = new BorderedImageButton
            {
                Margin = new Thickness(0d)
            };
            qrCodeButton.SetValue(BorderedImageButton.SourceProperty, "qrcode.png");
            qrCodeButton.SetValue(BorderedImageButton.ImageWidthRequestProperty, 35d);
            qrCodeButton.SetValue(BorderedImageButton.ImageHeightRequestProperty, 35d);
            qrCodeButton.SetBinding(BorderedImageButton.CommandProperty, new Binding("BindingContext.KarteikarteQrCodeZuweisenCommand", source: this));
            // Unlike the other buttons, this one receives Karteieintrag.LabelId instead of the
            // item. The command therefore cannot tell which row was tapped beyond that id.
            qrCodeButton.SetBinding(BorderedImageButton.CommandParameterProperty, new Binding("Karteieintrag.LabelId"));
            entryLayout.Children.Add(qrCodeButton);

            var contentLayout = new StackLayout();
            contentLayout.Children.Add(headerLayout);
            contentLayout.Children.Add(statusLayout);
            contentLayout.Children.Add(separator);
            // The order in which children are added here is the top-to-bottom order of the tile.
            contentLayout.Children.Add(entryLayout);

            var tile = new Tile
            {
                Margin = new Thickness(0d, 0d, 0d, 5d),
                Content = contentLayout
            };

            // Each call returns a fresh control tree. All the relative bindings above get their
            // values from the item that becomes this cell's BindingContext.
            return new ViewCell { View = tile };
        }
    }
}
