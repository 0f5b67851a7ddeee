/*
 * Builds in code the list cell for one order on KDPage. The cell is an ArrowTile holding a
 * vertical stack with three parts: a header with the order number, priority text and a coloured
 * priority dot; a status row; and detail groups for appointment, site, remark, work text and
 * installation. Field bindings resolve against the cell's BindingContext, which is the list item.
 * Command bindings instead reach the enclosing KDPage's BindingContext, and each command gets the
 * item itself as its parameter. Visibility of most parts is bound to item fields through
 * converters, so sections can hide per item.
 */
using PrisaRo.Controls;
using PrisaRo.Converters;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;

namespace PrisaRo.Modules.KD
{
	public partial class KDPage : ModulePage
	{
		public class KdListItemViewCell : ViewCell
		{
			public KdListItemViewCell()
			{
				// The cell's own BindingContext is the row item, so commands cannot be found
				// there. This relative source walks up the visual tree to the KDPage, and the
				// paths "BindingContext.…" then read the page's view model. Outside a KDPage
				// ancestor, the command bindings have no source.
				RelativeBindingSource modulePage = new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(KDPage));

				ArrowTile tile = new ArrowTile();

				// Tapping the tile runs ShowKDDetailsCommand. The "." binding on the next line
				// passes the whole row item as the parameter, not one field.
				tile.SetBinding(ImageTile.CommandProperty, new Binding("BindingContext.ShowKDDetailsCommand", source: modulePage));
				tile.SetBinding(ImageTile.CommandParameterProperty, new Binding("."));

				StackLayout content = new StackLayout();
				// EndAndExpand places the stacked content at the bottom of the space the tile
				// gives it.
				content.SetValue(View.VerticalOptionsProperty, LayoutOptions.EndAndExpand);

				StackLayout header = new StackLayout();
				header.SetValue(StackLayout.OrientationProperty, StackOrientation.Horizontal);

				Label orderNumber = new Label { FontAttributes = (FontAttributes)new FontAttributesConverter().ConvertFromInvariantString("Bold"),
					HorizontalOptions = LayoutOptions.Start };
				orderNumber.SetBinding(Label.TextProperty, "Auftrnr");
				header.Children.Add(orderNumber);

				// EndAndExpand pushes the priority text, and the dot added after it, to the right
				// end of the header, with the order number on the left.
				Label priorityText = new Label { VerticalTextAlignment = (TextAlignment)new TextAlignmentConverter().ConvertFromInvariantString("Center"),
					HorizontalOptions = LayoutOptions.EndAndExpand };
				priorityText.SetBinding(Label.TextProperty, "Prioritaet.Text");
				// The priority label's visibility is bound to the same Prioritaet.Text through
				// StringNotNullOrEmptyBoolConverter.
				priorityText.SetBinding(Label.IsVisibleProperty, new Binding("Prioritaet.Text", converter: (IValueConverter)new StringNotNullOrEmptyBoolConverter()));
				header.Children.Add(priorityText);

				// Width and height of 14 with a corner radius of 7 (half of 14) make the frame a
				// circle. The minimum size requests keep it from being squeezed in a crowded
				// header.
				Frame priorityMarker = new Frame();
				priorityMarker.SetValue(Frame.HeightRequestProperty, 14d);
				priorityMarker.SetValue(Frame.MinimumHeightRequestProperty, 14d);
				priorityMarker.SetValue(Frame.WidthRequestProperty, 14d);
				priorityMarker.SetValue(Frame.MinimumWidthRequestProperty, 14d);
				priorityMarker.SetValue(Frame.CornerRadiusProperty, 7f);
				priorityMarker.SetBinding(Frame.BackgroundColorProperty, "Prioritaet.Color");
				// The dot's visibility is Prioritaet.IsDefaultColor inverted, so it is hidden when
				// that flag is true.
				priorityMarker.SetBinding(Frame.IsVisibleProperty, new Binding("Prioritaet.IsDefaultColor", converter: (IValueConverter)new InverseBoolConverter()));
				priorityMarker.SetValue(Frame.PaddingProperty, new Thickness(0));
				priorityMarker.SetValue(View.HorizontalOptionsProperty, LayoutOptions.End);
				priorityMarker.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
				priorityMarker.SetValue(Frame.BorderColorProperty, Color.Transparent);
				priorityMarker.SetValue(View.MarginProperty, new Thickness(10, 0, 0, 0));

				header.Children.Add(priorityMarker);
				content.Children.Add(header);

				StackLayout statusRow = new StackLayout();
				statusRow.SetValue(StackLayout.OrientationProperty, StackOrientation.Horizontal);
				statusRow.SetValue(StackLayout.SpacingProperty, 6d);

				Label statusLabel = new Label();
				statusLabel.SetBinding(Label.TextProperty, "Status.Statustext");
				statusLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.TailTruncation);
				statusLabel.SetValue(View.MarginProperty, new Thickness(0, 0, 0, 5));

				// Visibility depends on two inputs that AllTrueMultiConverter combines. One is
				// Status.Statustext passed through StringNotNullOrEmptyBoolConverter. The other is
				// IsHochladbar passed through IntIsZeroConverter. The pending-upload label and
				// upload button below use IntNotZeroConverter on the same IsHochladbar.
				var statusVisible = new MultiBinding();
				statusVisible.Converter = (IMultiValueConverter)new AllTrueMultiConverter();

				Binding statusTextSet = new Binding("Status.Statustext");
				statusTextSet.Converter = (IValueConverter)new StringNotNullOrEmptyBoolConverter();

				// IsHochladbar is read as an integer here, not as a bool, hence the Int…Converter.
				Binding notUploadable = new Binding("IsHochladbar");
				notUploadable.Converter = (IValueConverter)new IntIsZeroConverter();
				statusVisible.Bindings.Add(statusTextSet);
				statusVisible.Bindings.Add(notUploadable);

				statusLabel.SetBinding(Label.IsVisibleProperty, statusVisible);

				statusRow.Children.Add(statusLabel);

				Label pendingUploadLabel = new Label();
				// This fixed text has no binding. Only its visibility follows the item.
				pendingUploadLabel.SetValue(Label.TextProperty, "fertig, noch nicht hochgeladen");
				pendingUploadLabel.SetValue(Label.TextColorProperty, Color.Orange);
				pendingUploadLabel.SetValue(View.VerticalOptionsProperty, LayoutOptions.CenterAndExpand);

				Binding pendingUploadVisible = new Binding("IsHochladbar");
				pendingUploadVisible.Converter = (IValueConverter)new IntNotZeroConverter();
				pendingUploadLabel.SetBinding(Label.IsVisibleProperty, pendingUploadVisible);

				statusRow.Children.Add(pendingUploadLabel);

				BorderedImageButton uploadButton = new BorderedImageButton();
				uploadButton.SetValue(BorderedImageButton.SourceProperty, "cloud.png");
				uploadButton.SetValue(BorderedImageButton.WidthRequestProperty, 36d);
				uploadButton.SetValue(BorderedImageButton.HeightRequestProperty, 36d);
				uploadButton.SetValue(BorderedImageButton.MinimumWidthRequestProperty, 36d);
				uploadButton.SetValue(BorderedImageButton.ImageHeightRequestProperty, 20d);
				uploadButton.SetValue(View.MarginProperty, new Thickness(0, 3, 0, 0));
				// UploadOrderCommand comes from the page's view model, like the tile command, and
				// receives the row item.
				uploadButton.SetBinding(BorderedImageButton.CommandProperty, new Binding("BindingContext.UploadOrderCommand", source: modulePage));
				uploadButton.SetBinding(BorderedImageButton.CommandParameterProperty, new Binding("."));

				Binding uploadButtonVisible = new Binding("IsHochladbar");
				uploadButtonVisible.Converter = (IValueConverter)new IntNotZeroConverter();
				uploadButton.SetBinding(VisualElement.IsVisibleProperty, uploadButtonVisible);
				statusRow.Children.Add(uploadButton);

				content.Children.Add(statusRow);

				StackLayout details = new StackLayout();
				details.SetValue(StackLayout.SpacingProperty, 5d);

				// --Termin
				StackLayout appointmentGroup = new StackLayout();
				// GroupLabel is the caption above each detail value. The Termin and Einsatzort
				// groups have no visibility binding and always take their space.
				appointmentGroup.Children.Add(new GroupLabel { Text = "Termin" });

				Label appointmentLabel = new Label();
				appointmentLabel.SetBinding(Label.TextProperty, "Terminanzeige");
				appointmentGroup.Children.Add(appointmentLabel);
				details.Children.Add(appointmentGroup);

				// --Einsatzort
				StackLayout siteGroup = new StackLayout();
				siteGroup.Children.Add(new GroupLabel { Text = "Einsatzort" });

				Label siteLabel = new Label();
				siteLabel.SetBinding(Label.TextProperty, "Einsatzort");
				siteGroup.Children.Add(siteLabel);

				details.Children.Add(siteGroup);

				// --Anmerkung
				StackLayout remarkGroup = new StackLayout();

				Binding remarkVisible = new Binding("Anmerkung");
				remarkVisible.Converter = (IValueConverter)new StringNotNullOrEmptyBoolConverter();
				// The remark group's visibility is bound to Anmerkung through
				// StringNotNullOrEmptyBoolConverter, so the caption and value show or hide
				// together.
				remarkGroup.SetBinding(VisualElement.IsVisibleProperty, remarkVisible);

				remarkGroup.Children.Add(new GroupLabel { Text = "Anmerkung" });

				Label remarkLabel = new Label();
				remarkLabel.SetBinding(Label.TextProperty, "Anmerkung");
				remarkLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.TailTruncation);
				// TailTruncation with MaxLines 8 caps a long remark at eight lines, with the end
				// cut off.
				remarkLabel.SetValue(Label.MaxLinesProperty, 8);

				remarkGroup.Children.Add(remarkLabel);

				details.Children.Add(remarkGroup);

				// -- Arbeit aus "Auftragtext"
				StackLayout workGroup = new StackLayout();

				Binding workVisible = new Binding("Auftragtext");
				workVisible.Converter = (IValueConverter)new StringNotNullOrEmptyBoolConverter();
				// The Arbeit group's visibility is bound to Auftragtext through the same converter
				// as the remark group.
				workGroup.SetBinding(VisualElement.IsVisibleProperty, workVisible);
				workGroup.Children.Add(new GroupLabel { Text = "Arbeit" });

				Label workLabel = new Label();
				workLabel.SetBinding(Label.TextProperty, "Auftragtext");
				workLabel.SetValue(Label.VerticalTextAlignmentProperty, (TextAlignment)new TextAlignmentConverter().ConvertFromInvariantString("Start"));
				workLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.TailTruncation);
				workLabel.SetValue(Label.MaxLinesProperty, 8);

				workGroup.Children.Add(workLabel);
				details.Children.Add(workGroup);

				// -- Anlage und Schlüssel
				StackLayout installationRow = new StackLayout();
				installationRow.SetValue(StackLayout.OrientationProperty, StackOrientation.Horizontal);
				installationRow.SetValue(StackLayout.SpacingProperty, 5d);

				StackLayout installationGroup = new StackLayout();
				// No converter is set, so ShowAnlageInKdListe is bound straight to IsVisible and
				// must supply a bool.
				Binding installationVisible = new Binding("ShowAnlageInKdListe");
				installationGroup.SetBinding(VisualElement.IsVisibleProperty, installationVisible);

				installationGroup.Children.Add(new GroupLabel { Text = "Anlage" });

				Label installationLabel = new Label();
				Binding installationName = new Binding("Anlage.Anzeigename");
				installationLabel.SetBinding(Label.TextProperty, installationName);
				installationLabel.SetValue(Label.VerticalTextAlignmentProperty, (TextAlignment)new TextAlignmentConverter().ConvertFromInvariantString("Start"));
				installationLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.TailTruncation);
				// MaxLines 1 keeps the installation name on one truncated line so it shares the
				// row with the key button.
				installationLabel.SetValue(Label.MaxLinesProperty, 1);

				installationGroup.Children.Add(installationLabel);
				installationRow.Children.Add(installationGroup);

				// The key button has two visibility conditions. The host's visibility is bound to
				// Anlage through ObjectNotNullBoolConverter. The button's own visibility is bound
				// to Anlage.SchluesselNr through StringNotNullOrEmptyBoolConverter.
				ContentView keyButtonHost = new ContentView();

				Binding installationSet = new Binding("Anlage");
				installationSet.Converter = (IValueConverter)new ObjectNotNullBoolConverter();
				keyButtonHost.SetBinding(VisualElement.IsVisibleProperty, installationSet);

				BorderedImageButton keyButton = new BorderedImageButton();
				keyButton.SetValue(BorderedImageButton.SourceProperty, "schluessel.png");
				// ShowSchluesselQrCommand is resolved on the page's view model and receives the
				// row item, not the installation.
				keyButton.SetBinding(BorderedImageButton.CommandProperty, new Binding("BindingContext.ShowSchluesselQrCommand", source: modulePage));
				keyButton.SetBinding(BorderedImageButton.CommandParameterProperty, new Binding("."));
				keyButton.SetValue(BorderedImageButton.WidthRequestProperty, 36d);
				keyButton.SetValue(BorderedImageButton.MinimumWidthRequestProperty, 36d);
				keyButton.SetValue(BorderedImageButton.ImageHeightRequestProperty, 20d);
				// FillAndExpand stretches the button to the row height.
				keyButton.SetValue(View.VerticalOptionsProperty, LayoutOptions.FillAndExpand);
				keyButton.SetValue(View.MarginProperty, new Thickness(0, 3, 0, 0));
				Binding keyNumberSet = new Binding("Anlage.SchluesselNr");
				keyNumberSet.Converter = (IValueConverter)new StringNotNullOrEmptyBoolConverter();
				keyButton.SetBinding(VisualElement.IsVisibleProperty, keyNumberSet);

				keyButtonHost.SetValue(ContentView.ContentProperty, keyButton);
				installationRow.Children.Add(keyButtonHost);

				details.Children.Add(installationRow);
				content.Children.Add(details);

				// The assembled stack becomes the tile's content only after every child is added.
				tile.SetValue(ContentView.ContentProperty, content);

				// Assigning View makes the tile the root shown for each list row.
				View = tile;
			}
		}
	}
}
