/*
 * Builds a checklist row cell in code and handles events from this view's XAML controls: an
 * editor, a template picker and an image dropper. CreateCheckCell assembles a tile holding a text
 * header, a show button, a status dot, a remark button and three status buttons, and
 * CreateStatusButton supplies the settings those buttons share. Commands bind through this view's
 * own BindingContext, while text, fill and bold state bind to the row item, which is passed as the
 * command parameter. Converters are looked up first in this view's resources, then in the
 * application's.
 */
using System;
using FFImageLoading.Forms;
using LabelMobile.Business;
using LabelMobile.Business.Objects;
using PrisaRo.Controls;
using PrisaRo.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Button = PrisaRo.Controls.Button;
using Label = Xamarin.Forms.Label;
using Size = LabelMobile.Business.Dateien.Size;

namespace PrisaRo.Modules.Checkliste
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BearbeitungListe : ContentView
	{
		public BearbeitungListe()
		{
			// Creates the named XAML elements, such as ImgDropper and AuswahlMenus, that the
			// handlers below use.
			InitializeComponent();
		}

		private void EditEntry_OnTextChanged(object sender, TextChangedEventArgs e)
		{
			try
			{
				var ctrl = (Editor)sender;
				// Both height requests are based on this height, captured before either change:
				// first one unit above it, then the value IosEditorHeightSetting derives from it.
				var cHeight = ctrl.Height;
				ctrl.HeightRequest = cHeight + 1;
				ctrl.HeightRequest = IosEditorHeightSetting.getEditorHeight(cHeight);
			}
			catch (Exception exception)
			{
				Log.Error(exception);
			}
		}

		private void AuswahlMenus_OnSelectedIndexChanged(object sender, EventArgs e)
		{
			try
			{
				var ctrl = (Picker)sender;
				// No selection (index -1) and the first entry (index 0) both pass an empty string
				// to GetBaseText. Index 2, for example, passes Templates.Get(2).
				var baseText = Templates.GetBaseText(ctrl.SelectedIndex > 0 ? Templates.Get(ctrl.SelectedIndex) : "");
				Dateien.Save(baseText, BaseTextVorlage.PfadDateiname);
				// Reloads the picker's items from Templates.GetAll() after the base text has been
				// written to BaseTextVorlage.PfadDateiname.
				AuswahlMenus.ItemsSource = Templates.GetAll();
			}
			catch (Exception exception)
			{
				Log.Error(exception);
				Message.ShowError(exception.Message);
			}
		}

		private void ImgDropper_SwipedGesture(object sender, EventArgs e)
		{
			try
			{
				ImgDropper.Source = null;
				// If the parent is not a VisualElement, the cast throws and the catch shows the
				// message.
				var parent = (VisualElement)Parent;
				// The two Layout calls use opposite heights, and the second call sets the final
				// bounds. A parent wider than 150 ends at ImageDropperMaxHeight; any other parent
				// ends at 40.
				parent.Layout((parent.Width > 150 ? new Size(0, 40) : new Size(0, Dateien.ImageDropperMaxHeight)).ToRect());
				parent.Layout((parent.Width > 150 ? new Size(0, Dateien.ImageDropperMaxHeight) : new Size(0, 40)).ToRect());

			}
			catch (Exception exception)
			{
				Message.ShowError(exception.Message);
			}
		}

		private ViewCell CreateCheckCell()
		{
			var leistungstextLabel = new Label
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				FontSize = 16
			};
			leistungstextLabel.SetBinding(Label.TextProperty,
				new Binding("Leistungstext", converter: FindConverter("StringTrimWithoutNewLinerConverter")));

			var anzeigenButton = new ImageButton
			{
				Source = "anzeigen.png",
				BackgroundColor = Color.Transparent,
				HeightRequest = 25,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.End,
				Margin = new Thickness(0, 0, 5, 0),
				Padding = new Thickness(0)
			};
			// source: this resolves the command on the list view's BindingContext rather than on
			// the row item. The "." binding hands the row item itself to the command.
			anzeigenButton.SetBinding(ImageButton.CommandProperty, new Binding("BindingContext.ToggleAktivCommand", source: this));
			anzeigenButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("."));

			var kopfzeile = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Spacing = 10
			};
			kopfzeile.Children.Add(leistungstextLabel);
			kopfzeile.Children.Add(anzeigenButton);

			var statusPunkt = new Xamarin.Forms.Shapes.Ellipse
			{
				HeightRequest = 24,
				WidthRequest = 24,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.Center
			};
			statusPunkt.SetBinding(Xamarin.Forms.Shapes.Shape.FillProperty, new Binding("StatusColor"));
			statusPunkt.SetDynamicResource(Xamarin.Forms.Shapes.Shape.StrokeProperty, "BorderColorDisplayFrame");

			var bemerkungButton = new CommentButton
			{
				Margin = new Thickness(0, 0, 0, 3),
				HorizontalOptions = LayoutOptions.End
			};
			// The "!" marker is hidden according to StringIsEmptyBoolConverter applied to the
			// row's Bemerkung.
			bemerkungButton.SetValue(CircleBarButton.CircleTextProperty, "!");
			bemerkungButton.SetBinding(CircleBarButton.IsCircleHiddenProperty,
				new Binding("Bemerkung", converter: FindConverter("StringIsEmptyBoolConverter")));
			bemerkungButton.SetBinding(CircleBarButton.CommandProperty, new Binding("BindingContext.BemerkungCommand", source: this));
			bemerkungButton.SetBinding(CircleBarButton.CommandParameterProperty, new Binding("."));

			// Widths of 88, 94 and 48 size the three buttons for their labels. Only the OK button
			// also gets a right margin of 5.
			var nichtOkButton = CreateStatusButton(88, new Thickness(0, 0, 0, 5), "BindingContext.NichtOkCommand", "NichtOK");
			nichtOkButton.SetValue(Button.TextProperty, "Nicht OK");

			var korrigiertButton = CreateStatusButton(94, new Thickness(0, 0, 0, 5), "BindingContext.KorrigiertCommand", "Korrigiert");
			// Unlike the fixed "Nicht OK" and "OK" labels, this text is bound to CheckKorrText on
			// the view's BindingContext.
			korrigiertButton.SetBinding(Button.TextProperty, new Binding("BindingContext.CheckKorrText", source: this));

			var okButton = CreateStatusButton(48, new Thickness(0, 0, 5, 5), "BindingContext.OkCommand", "OK");
			okButton.SetValue(Button.TextProperty, "OK");

			var statuszeile = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Spacing = 10
			};
			statuszeile.Children.Add(statusPunkt);
			statuszeile.Children.Add(bemerkungButton);
			statuszeile.Children.Add(nichtOkButton);
			statuszeile.Children.Add(korrigiertButton);
			statuszeile.Children.Add(okButton);

			var inhalt = new StackLayout();
			inhalt.Children.Add(kopfzeile);
			inhalt.Children.Add(statuszeile);

			var tile = new Tile
			{
				Margin = new Thickness(0, 0, 0, 5),
				Content = inhalt
			};

			return new ViewCell { View = tile };
		}

		/// <summary>
		/// commandPath is resolved against this view. boldPath names a row-item property, which
		/// BoolToBoldConverter turns into the font attributes.
		/// </summary>
		private Button CreateStatusButton(double width, Thickness margin, string commandPath, string boldPath)
		{
			var button = new Button
			{
				HeightRequest = 34,
				WidthRequest = width,
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.End,
				Margin = margin
			};
			button.SetBinding(Button.CommandProperty, new Binding(commandPath, source: this));
			button.SetBinding(Button.CommandParameterProperty, new Binding("."));
			button.SetBinding(Button.FontAttributesProperty,
				new Binding(boldPath, BindingMode.OneWay, FindConverter("BoolToBoldConverter")));
			button.SetDynamicResource(Button.TextColorProperty, "TextColorClickable");
			button.SetValue(Button.FontSizeProperty, 13.5);
			return button;
		}

		private IValueConverter FindConverter(string key)
		{
			// A key missing from local resources falls back to the application dictionary, whose
			// indexer throws if the key is absent there too.
			if (Resources != null && Resources.TryGetValue(key, out var value))
				return (IValueConverter)value;
			return (IValueConverter)Application.Current.Resources[key];
		}
	}
}
