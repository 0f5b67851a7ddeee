/*
 * Builds, in code, the list cell for one scanned entry: a ViewCell holding a four-row grid of
 * article info, short text and a quantity row. Text and visibility bindings resolve against the
 * row's own binding context, such as Artikel, Menge and Katalog. Commands instead bind to the
 * BindingContext of the element named "ScanPageView", which FindByName looks up through the name
 * scopes of parentValues. FindResource searches the resource dictionaries of parentValues and then
 * the application's resources. Both lookups throw KeyNotFoundException when nothing matches, so
 * LoadDataTemplate fails if the page name or a converter key cannot be found.
 */
using System.Collections.Generic;
using PrisaRo.Controls;
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ImageButton = PrisaRo.Controls.ImageButton;

namespace PrisaRo.Modules.Lager.Scan
{
	public partial class ScanPage : ModulePage
	{
		private sealed partial class ScanItemTemplate
		{
			/// <summary>
			/// Returns the finished ViewCell typed as object, so a fresh control tree is built on
			/// each call.
			/// </summary>
			internal object LoadDataTemplate()
			{
				Grid grid = new Grid
				{
					VerticalOptions = LayoutOptions.Start
				};
				// Rows 0 and 1 are fixed at 18 units for the two info lines, row 2 at 45 for the
				// short text, and row 3 sizes itself to the quantity row.
				grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
				grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
				grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45) });
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				// Star widths split the space 43:57; for example, 300 units of width gives columns
				// of 129 and 171.
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(43, GridUnitType.Star) });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(57, GridUnitType.Star) });

				// Arguments are row first, then column, so Art.Nr and Katalog share row 0, and EAN
				// and Suchwort share row 1.
				grid.Children.Add(CreateInfoStack(0, 0, "Art.Nr:", "Artikel.Artnr"));
				grid.Children.Add(CreateInfoStack(0, 1, "Katalog:", "Katalog"));
				grid.Children.Add(CreateInfoStack(1, 0, "EAN:", "Artikel.Ean"));
				grid.Children.Add(CreateInfoStack(1, 1, "Suchwort:", "Suchwort"));

				Label shortTextLabel = new Label
				{
					Margin = new Thickness(0.0, 2.0, 0.0, 0.0),
					MaxLines = 2,
					HorizontalOptions = LayoutOptions.StartAndExpand
				};
				shortTextLabel.SetBinding(Label.TextProperty, "Artikel.Kurztext");
				Grid.SetRow(shortTextLabel, 2);
				Grid.SetColumn(shortTextLabel, 0);
				Grid.SetColumnSpan(shortTextLabel, 2);
				// The row item's FontAttr value sets the weight of the short text, separately from
				// the fixed bold captions.
				shortTextLabel.SetBinding(Label.FontAttributesProperty, "FontAttr");
				grid.Children.Add(shortTextLabel);

				Grid quantityGrid = new Grid();
				Grid.SetRow(quantityGrid, 3);
				Grid.SetColumn(quantityGrid, 0);
				Grid.SetColumnSpan(quantityGrid, 2);
				quantityGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				// The star column holds the label and picker, and the two 60-unit columns hold the
				// plus and minus buttons.
				quantityGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
				quantityGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });

				StackLayout quantityStack = new StackLayout
				{
					VerticalOptions = LayoutOptions.Center,
					Orientation = StackOrientation.Horizontal,
					HeightRequest = 45.0
				};
				Grid.SetColumn(quantityStack, 0);

				FormattedString quantityText = new FormattedString();
				quantityText.Spans.Add(new Span
				{
					Text = "Menge:",
					FontAttributes = FontAttributes.Bold
				});
				quantityText.Spans.Add(new Span
				{
					Text = "\n"
				});
				Span unitSpan = new Span();
				unitSpan.SetBinding(Span.TextProperty, "Artikel.Lme");
				quantityText.Spans.Add(unitSpan);
				Label quantityLabel = new Label
				{
					VerticalOptions = LayoutOptions.Center,
					FormattedText = quantityText
				};
				quantityStack.Children.Add(quantityLabel);

				PickerButton quantityButton = new PickerButton
				{
					Margin = new Thickness(10.0, 0.0, 0.0, 0.0),
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.FillAndExpand
				};
				quantityButton.SetBinding(TextImageButton.TextProperty, "Menge");
				// The source is the page element rather than the row, so the path goes through its
				// BindingContext to reach ShowFormelPopupCommand. The "." parameter passes the row
				// item itself to the command.
				quantityButton.SetBinding(TextImageButton.CommandProperty, new Binding("BindingContext.ShowFormelPopupCommand", source: FindByName("ScanPageView")));
				quantityButton.SetBinding(TextImageButton.CommandParameterProperty, ".");
				quantityButton.SetBinding(AnimateMengeBehavior.ShouldAnimateProperty, "ShouldAnimate");
				quantityStack.Children.Add(quantityButton);
				quantityGrid.Children.Add(quantityStack);

				Label formulaLabel = new Label
				{
					VerticalOptions = LayoutOptions.Center,
					Margin = new Thickness(5.0, 0.0, 0.0, 0.0),
					Text = "Formel vorhanden",
					TextColor = Color.Red
				};
				// The label covers the same two columns as the plus and minus buttons. It binds
				// visibility to the same Artikel.Formel path through a different converter, and
				// the two converters decide which of these controls shows.
				Grid.SetColumn(formulaLabel, 1);
				Grid.SetColumnSpan(formulaLabel, 2);
				formulaLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Artikel.Formel", converter: (IValueConverter)FindResource("StringNotNullOrEmptyBoolConverter")));
				quantityGrid.Children.Add(formulaLabel);

				// Column indexes 1 and 2 match the two 60-unit columns defined above.
				quantityGrid.Children.Add(CreateQuantityButton(1, "plus.png", "BindingContext.MengePlusCommand"));
				quantityGrid.Children.Add(CreateQuantityButton(2, "minus.png", "BindingContext.MengeMinusCommand"));

				grid.Children.Add(quantityGrid);

				return new ViewCell
				{
					View = grid
				};
			}

			/// <summary>
			/// Static because it needs no lookup through parentValues; every binding here is
			/// relative to the row item.
			/// </summary>
			private static StackLayout CreateInfoStack(int row, int column, string caption, string valuePath)
			{
				StackLayout stack = new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					HorizontalOptions = LayoutOptions.StartAndExpand,
					Spacing = 4.0,
					Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
				};
				Grid.SetRow(stack, row);
				Grid.SetColumn(stack, column);

				stack.Children.Add(new Label
				{
					Text = caption,
					FontAttributes = FontAttributes.Bold,
					FontSize = 11.0
				});

				Label valueLabel = new Label
				{
					LineBreakMode = LineBreakMode.TailTruncation,
					FontSize = 11.0
				};
				valueLabel.SetBinding(Label.TextProperty, valuePath);
				stack.Children.Add(valueLabel);
				return stack;
			}

			/// <summary>
			/// Instance method because the visibility converter and the command source both come
			/// from FindResource and FindByName. Like the picker, the button receives the row item
			/// as its command parameter.
			/// </summary>
			private ImageButton CreateQuantityButton(int column, string image, string commandPath)
			{
				ImageButton button = new ImageButton
				{
					Margin = new Thickness(5.0, 0.0, 0.0, 0.0),
					BackgroundColor = Color.White,
					WidthRequest = 50.0,
					HeightRequest = 32.0,
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.Center
				};
				button.SetBinding(VisualElement.IsVisibleProperty, new Binding("Artikel.Formel", converter: (IValueConverter)FindResource("StringIsEmptyBoolConverter")));
				Grid.SetColumn(button, column);
				button.SetValue(ImageButton.SourceProperty, image);
				button.SetBinding(ImageButton.CommandProperty, new Binding(commandPath, source: FindByName("ScanPageView")));
				button.SetBinding(ImageButton.CommandParameterProperty, ".");
				return button;
			}

			/// <summary>
			/// Checks parentValues in order and returns the first non-null match. Entries that are
			/// not BindableObjects, or that have no name scope, are skipped.
			/// </summary>
			private object FindByName(string name)
			{
				foreach (object value in parentValues)
				{
					if (value is BindableObject bindable)
					{
						object found = NameScope.GetNameScope(bindable)?.FindByName(name);
						if (found != null)
						{
							return found;
						}
					}
				}
				throw new KeyNotFoundException($"Can not find the object referenced by `{name}`");
			}

			private object FindResource(string key)
			{
				foreach (object value in parentValues)
				{
					// The first element in parentValues whose dictionary holds the key wins, so
					// the order of parentValues decides which resource is used when the key
					// appears more than once.
					if (value is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out object resource))
					{
						return resource;
					}
				}
				// Application resources are checked only after every element in parentValues has
				// missed.
				if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out object applicationResource))
				{
					return applicationResource;
				}
				throw new KeyNotFoundException($"StaticResource not found for key {key}");
			}
		}
	}
}
