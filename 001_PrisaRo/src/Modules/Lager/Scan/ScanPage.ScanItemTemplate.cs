/*
 * Builds the list-cell template for scanned items. Each cell stacks labels for article number,
 * catalogue, EAN, search word, short text and unit. Below them come a quantity entry with an OK
 * button and the article formula with an entry and "=" and "X" buttons. Everything binds to the
 * row's ScanItem, partly through its Artikel property, and both entries write user input back. A
 * data trigger tints the cell light green while the item's ShouldAnimate flag is true.
 */
using PrisaRo.Modules.ModuleTemplate;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace PrisaRo.Modules.Lager.Scan {
    public partial class ScanPage : ModulePage {
        /// <summary>
        /// Static because it touches no page state. The lambda runs once per realised cell, so
        /// every row gets its own controls bound to its own ScanItem.
        /// </summary>
        private static DataTemplate CreateScanItemTemplate() {
            return new DataTemplate(() => {
                var artnrLabel = new Label();
                artnrLabel.SetBinding(Label.TextProperty, "Artikel.Artnr");

                var katalogLabel = new Label();
                katalogLabel.SetBinding(Label.TextProperty, nameof(ScanItem.Katalog));

                var eanLabel = new Label();
                eanLabel.SetBinding(Label.TextProperty, "Artikel.Ean");

                var suchwortLabel = new Label();
                suchwortLabel.SetBinding(Label.TextProperty, nameof(ScanItem.Suchwort));

                var kurztextLabel = new Label();
                kurztextLabel.SetBinding(Label.TextProperty, "Artikel.Kurztext");
                // The font attributes come from the ScanItem itself (FontAttr), not from the
                // article, so the item decides how its short text is emphasised.
                kurztextLabel.SetBinding(Label.FontAttributesProperty, nameof(ScanItem.FontAttr));

                var lmeLabel = new Label();
                lmeLabel.SetBinding(Label.TextProperty, "Artikel.Lme");

                // Numeric only chooses the on-screen keyboard and does not reject other text. The
                // two-way binding pushes whatever is typed into ScanItem.Menge.
                var mengeEntry = new Entry { Keyboard = Keyboard.Numeric };
                mengeEntry.SetBinding(Entry.TextProperty, nameof(ScanItem.Menge), BindingMode.TwoWay);

                var mengeButton = new Button { Text = "OK" };
                // "." makes the command parameter the row's ScanItem itself rather than one of its
                // properties; both formula buttons do the same.
                mengeButton.SetBinding(Button.CommandParameterProperty, ".");

                var formelLabel = new Label();
                formelLabel.SetBinding(Label.TextProperty, "Artikel.Formel");

                var formelEntry = new Entry();
                // Writes into Artikel.Formel, the same path that feeds formelLabel and the
                // visibility of the X button.
                formelEntry.SetBinding(Entry.TextProperty, "Artikel.Formel", BindingMode.TwoWay);

                var formelButton = new Button { Text = "=" };
                formelButton.SetBinding(Button.CommandParameterProperty, ".");

                var formelClearButton = new Button { Text = "X" };
                formelClearButton.SetBinding(Button.IsVisibleProperty, "Artikel.Formel", converter: new FormelVisibleConverter());
                formelClearButton.SetBinding(Button.CommandParameterProperty, ".");

                var layout = new StackLayout {
                    Padding = new Thickness(5),
                    Children = {
                        artnrLabel,
                        katalogLabel,
                        eanLabel,
                        suchwortLabel,
                        kurztextLabel,
                        lmeLabel,
                        new StackLayout {
                            Orientation = StackOrientation.Horizontal,
                            Children = { mengeEntry, mengeButton }
                        },
                        formelLabel,
                        new StackLayout {
                            Orientation = StackOrientation.Horizontal,
                            Children = { formelEntry, formelButton, formelClearButton }
                        }
                    }
                };

                // While ShouldAnimate is true, the setter colours the outer layout light green.
                // When it turns false, the trigger restores the previous background, so the item
                // only has to toggle the flag.
                var animateTrigger = new DataTrigger(typeof(StackLayout)) {
                    Binding = new Binding(nameof(ScanItem.ShouldAnimate)),
                    Value = true
                };
                animateTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.LightGreen });
                layout.Triggers.Add(animateTrigger);

                return new ViewCell { View = layout };
            });
        }

        private sealed class FormelVisibleConverter : IValueConverter {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
                // Non-string values count as empty because the "as" cast gives null. For example,
                // 5 gives false and "a+b" gives true.
                return !string.IsNullOrEmpty(value as string);
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
                // Only used for IsVisible, whose default binding mode is one-way, so no value is
                // converted back.
                return null;
            }
        }
    }
}
