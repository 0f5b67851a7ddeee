/*
 * Builds the two list-cell templates of the Vorlage page in code, plus helpers for the action
 * buttons and for looking up converters. A hit-list row is a five-column grid with a header line,
 * a short-text line and a detail row that shows only while the item's Aufgeklappt is true. The
 * quantity, plus, minus and accept commands come from lvTreffer's binding context, the tap command
 * from the page's, and each passes the row item as parameter. A selection-list row shows quantity
 * and short text with a "Löschen" context action. Converters are taken by key from page or
 * application resources through FindConverter.
 */
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace PrisaRo.Modules.Material.Vorlage {
	public partial class VorlagePage : ModulePage {

		// Zeile der Trefferliste: Kopfzeilen mit Artikeldaten, aufgeklappt mit Menge, Formelhinweis und Buttons
		private DataTemplate CreateTrefferTemplate() {
			return new DataTemplate( () => {
				// Rows are 20 high for the header, 40 for the short text, and the rest for
				// details. The star widths 2:1.5:1.5:3:1 share what remains after 4 × 15 spacing:
				// at 360 wide, 300 remains and the columns get about 67, 50, 50, 100 and 33.
				var grid = new Grid {
					ColumnSpacing = 15,
					RowSpacing = 3,
					RowDefinitions = {
						new RowDefinition { Height = new GridLength( 20 ) },
						new RowDefinition { Height = new GridLength( 40 ) },
						new RowDefinition { Height = GridLength.Star }
					},
					ColumnDefinitions = {
						new ColumnDefinition { Width = new GridLength( 2, GridUnitType.Star ) },
						new ColumnDefinition { Width = new GridLength( 1.5, GridUnitType.Star ) },
						new ColumnDefinition { Width = new GridLength( 1.5, GridUnitType.Star ) },
						new ColumnDefinition { Width = new GridLength( 3, GridUnitType.Star ) },
						new ColumnDefinition { Width = new GridLength( 1, GridUnitType.Star ) }
					}
				};
				grid.SetBinding( VisualElement.BackgroundColorProperty, "Background" );
				// Background and height come from the row item. If the converter key is not found,
				// FindConverter returns null and the height binding runs without a converter.
				grid.SetBinding( VisualElement.HeightRequestProperty, new Binding( "Sichtbar", converter: FindConverter( "BoolHeightAutoOr0Converter" ) ) );

				var tap = new TapGestureRecognizer();
				// source: this makes the path start at the page, so the command comes from the
				// page's view model while "." hands it the tapped row item.
				tap.SetBinding( TapGestureRecognizer.CommandProperty, new Binding( "BindingContext.LvItemSelectedCommand", source: this ) );
				tap.SetBinding( TapGestureRecognizer.CommandParameterProperty, "." );
				grid.GestureRecognizers.Add( tap );

				var posnrLabel = new Label { MaxLines = 1, HorizontalOptions = LayoutOptions.Start, Margin = new Thickness( 2, 0, 0, 0 ) };
				posnrLabel.SetBinding( Label.TextProperty, "Artikel.Posnr" );
				grid.Children.Add( posnrLabel, 0, 0 );

				var mengeLabel = new Label { MaxLines = 1, HorizontalOptions = LayoutOptions.End };
				mengeLabel.SetBinding( Label.TextProperty, "Artikel.MengeFormatiert" );
				grid.Children.Add( mengeLabel, 1, 0 );

				var lmeLabel = new Label { MaxLines = 1, HorizontalOptions = LayoutOptions.Start };
				lmeLabel.SetBinding( Label.TextProperty, "Artikel.Lme" );
				grid.Children.Add( lmeLabel, 2, 0 );

				var artnrLabel = new Label { MaxLines = 1, HorizontalOptions = LayoutOptions.Start };
				artnrLabel.SetBinding( Label.TextProperty, "Artikel.Artnr" );
				grid.Children.Add( artnrLabel, 3, 0 );

				// Unlike the other header labels, the catalogue number has no MaxLines limit and
				// may wrap.
				var katnrLabel = new Label { HorizontalOptions = LayoutOptions.Start, Margin = new Thickness( 0, 0, 2, 0 ) };
				katnrLabel.SetBinding( Label.TextProperty, "Artikel.Katnr" );
				grid.Children.Add( katnrLabel, 4, 0 );

				var kurztextLabel = new Label { MaxLines = 2, HorizontalOptions = LayoutOptions.Start, Margin = new Thickness( 2, 0, 0, 0 ) };
				kurztextLabel.SetBinding( Label.TextProperty, "Artikel.Kurztext" );
				kurztextLabel.SetBinding( Label.FontAttributesProperty, "FontAttr" );
				// Add(view, left, right, top, bottom) places the text in columns 0 to 4 of row 1,
				// so it spans the full width under the header; the detail grid uses row 2 the same
				// way.
				grid.Children.Add( kurztextLabel, 0, 5, 1, 2 );

				var detailGrid = new Grid {
					Margin = new Thickness( 5, 0, 10, 0 ),
					ColumnDefinitions = {
						new ColumnDefinition { Width = GridLength.Star },
						new ColumnDefinition { Width = new GridLength( 40 ) },
						new ColumnDefinition { Width = new GridLength( 40 ) },
						new ColumnDefinition { Width = new GridLength( 40 ) }
					}
				};
				// The detail grid is built for every row but shows only while the item's
				// Aufgeklappt is true.
				detailGrid.SetBinding( VisualElement.IsVisibleProperty, "Aufgeklappt" );

				var mengeStack = new StackLayout {
					VerticalOptions = LayoutOptions.Center,
					Orientation = StackOrientation.Horizontal,
					HeightRequest = 45
				};
				mengeStack.Children.Add( new Label { Text = "Menge: ", FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center } );

				var mengeButton = new PrisaRo.Controls.PickerButton {
					Margin = new Thickness( 10, 0, 0, 0 ),
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				mengeButton.SetBinding( PrisaRo.Controls.TextImageButton.TextProperty, "Menge" );
				// The command is looked up on lvTreffer's binding context, not on the row item.
				// One view-model command therefore serves all rows and receives the row item as
				// parameter.
				mengeButton.SetBinding( PrisaRo.Controls.TextImageButton.CommandProperty, new Binding( "BindingContext.FormelOverlayCommand", source: lvTreffer ) );
				mengeButton.SetBinding( PrisaRo.Controls.TextImageButton.CommandParameterProperty, "." );
				mengeStack.Children.Add( mengeButton );
				detailGrid.Children.Add( mengeStack, 0, 0 );

				var formelLabel = new Label {
					VerticalOptions = LayoutOptions.Center,
					Margin = new Thickness( 5, 0, 0, 0 ),
					Text = "Formel vorhanden",
					TextColor = Color.Red
				};
				formelLabel.SetBinding( VisualElement.IsVisibleProperty, new Binding( "Formel", converter: FindConverter( "StringNotNullOrEmptyBoolConverter" ) ) );
				// Spans detail columns 1 and 2, the same cells as the plus and minus buttons.
				// Which of them shows is decided by the converters applied to Formel on both
				// sides.
				detailGrid.Children.Add( formelLabel, 1, 3, 0, 1 );

				detailGrid.Children.Add( CreateAktionButton( "plus.png", "BindingContext.MengePlusCommand", true ), 1, 0 );
				detailGrid.Children.Add( CreateAktionButton( "minus.png", "BindingContext.MengeMinusCommand", true ), 2, 0 );
				// The last argument false leaves the accept button without the Formel visibility
				// binding, so it shows whenever the detail row does.
				detailGrid.Children.Add( CreateAktionButton( "check.png", "BindingContext.InAuswahlUebernehmenCommand", false ), 3, 0 );

				grid.Children.Add( detailGrid, 0, 5, 2, 3 );

				return new ViewCell { View = grid };
			} );
		}

		// Zeile der Auswahlliste: Menge und Kurztext, Kontextmenü "Löschen" (MenuItem_Clicked)
		private DataTemplate CreateAuswahlTemplate() {
			return new DataTemplate( () => {
				var mengeLabel = new Label { WidthRequest = 60, HorizontalTextAlignment = TextAlignment.End };
				mengeLabel.SetBinding( Label.TextProperty, "MengeFormatiert" );
				var kurztextLabel = new Label { FontAttributes = FontAttributes.Bold };
				kurztextLabel.SetBinding( Label.TextProperty, "Artikel.Kurztext" );
				var loeschenItem = new MenuItem { Text = "Löschen", IsDestructive = true };
				loeschenItem.SetBinding( MenuItem.CommandParameterProperty, "." );
				// The handler is attached in each created cell. The MenuItem's CommandParameter
				// carries the row item, so the handler can tell which row the menu belongs to.
				loeschenItem.Clicked += MenuItem_Clicked;
				var cell = new ViewCell { View = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { mengeLabel, kurztextLabel } } };
				cell.ContextActions.Add( loeschenItem );
				return cell;
			} );
		}

		/// <summary>
		/// Shared by the three detail buttons. It sets size, icon and theme background, and binds
		/// the command by path against lvTreffer's binding context with the row item as parameter.
		/// </summary>
		private PrisaRo.Controls.ImageButton CreateAktionButton( string source, string commandPath, bool nurOhneFormel ) {
			var button = new PrisaRo.Controls.ImageButton {
				Margin = new Thickness( 5, 0, 0, 0 ),
				WidthRequest = 50,
				HeightRequest = 32,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center
			};
			// With nurOhneFormel false, no visibility binding is set and the button follows only
			// its parent's visibility.
			if( nurOhneFormel ) {
				button.SetBinding( VisualElement.IsVisibleProperty, new Binding( "Formel", converter: FindConverter( "StringIsEmptyBoolConverter" ) ) );
			}
			// A dynamic resource, so the background follows later changes of
			// "BackgroundColorFrame" instead of copying its value once.
			button.SetDynamicResource( VisualElement.BackgroundColorProperty, "BackgroundColorFrame" );
			button.SetValue( PrisaRo.Controls.ImageButton.SourceProperty, source );
			button.SetBinding( PrisaRo.Controls.ImageButton.CommandProperty, new Binding( commandPath, source: lvTreffer ) );
			button.SetBinding( PrisaRo.Controls.ImageButton.CommandParameterProperty, "." );
			return button;
		}

		private IValueConverter FindConverter( string key ) {
			// Page resources are checked before application resources, so a page entry with the
			// same key wins. An entry that exists but is not an IValueConverter yields null
			// without falling back to the application.
			if( Resources != null && Resources.TryGetValue( key, out object value ) ) {
				return value as IValueConverter;
			}
			if( Application.Current?.Resources != null && Application.Current.Resources.TryGetValue( key, out object appValue ) ) {
				return appValue as IValueConverter;
			}
			return null;
		}
	}
}
