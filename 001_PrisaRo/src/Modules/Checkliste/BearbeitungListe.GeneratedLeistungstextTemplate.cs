/*
 * Builds a list cell in code for a service text. The cell holds a rounded header frame that shows
 * the trimmed text, and an empty frame with the same colours below it. Two converters on the same
 * "Leistungstext" binding decide which of the two frames is visible. FindResource looks up those
 * converters, first in the parents in parentValues and then in the application resources.
 */
namespace PrisaRo.Modules.Checkliste {
    using System.Collections.Generic;
    using Xamarin.Forms;
    
    
    public partial class BearbeitungListe : Xamarin.Forms.ContentView {
        
        private sealed partial class LeistungstextTemplate {
            
            /// <summary>
            /// Colours are set with SetDynamicResource, so a theme change updates them later. The
            /// converters are fetched once, while the cell is built, so a missing converter key
            /// throws right here.
            /// </summary>
            internal object LoadDataTemplate() {
                Xamarin.Forms.Frame headerFrame = new Xamarin.Forms.Frame();
                headerFrame.SetDynamicResource(Xamarin.Forms.VisualElement.BackgroundColorProperty, "ChkLstHeadlineBackgroundColor");
                headerFrame.SetDynamicResource(Xamarin.Forms.Frame.BorderColorProperty, "BorderColorDisplayFrame");
                // The header frame is shown only when TrimmedTextNotEmptyBoolConverter yields true
                // for the text.
                headerFrame.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, new Xamarin.Forms.Binding("Leistungstext", converter: (Xamarin.Forms.IValueConverter)FindResource("TrimmedTextNotEmptyBoolConverter")));
                headerFrame.CornerRadius = 5f;
                headerFrame.HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand;
                // The padding is zero, so the label's margin of 8, 5, 5, 5 gives the only space
                // between text and border.
                headerFrame.Padding = new Xamarin.Forms.Thickness(0.0);
                headerFrame.Margin = new Xamarin.Forms.Thickness(0.0, 3.0, 0.0, 5.0);

                Xamarin.Forms.Label headerLabel = new Xamarin.Forms.Label();
                headerLabel.SetBinding(Xamarin.Forms.Label.TextProperty, new Xamarin.Forms.Binding("Leistungstext", converter: (Xamarin.Forms.IValueConverter)FindResource("StringTrimWithoutNewLinerConverter")));
                headerLabel.FontSize = 16.0;
                headerLabel.FontAttributes = Xamarin.Forms.FontAttributes.Bold;
                headerLabel.HorizontalOptions = Xamarin.Forms.LayoutOptions.Center;
                headerLabel.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center;
                headerLabel.Margin = new Xamarin.Forms.Thickness(8.0, 5.0, 5.0, 5.0);
                headerFrame.Content = headerLabel;

                Xamarin.Forms.Frame emptyFrame = new Xamarin.Forms.Frame();
                emptyFrame.SetDynamicResource(Xamarin.Forms.VisualElement.BackgroundColorProperty, "ChkLstHeadlineBackgroundColor");
                emptyFrame.SetDynamicResource(Xamarin.Forms.Frame.BorderColorProperty, "BorderColorDisplayFrame");
                // This frame uses TrimmedTextEmptyBoolConverter instead and has no content, so its
                // padding of 8 alone gives it height.
                emptyFrame.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, new Xamarin.Forms.Binding("Leistungstext", converter: (Xamarin.Forms.IValueConverter)FindResource("TrimmedTextEmptyBoolConverter")));
                emptyFrame.CornerRadius = 5f;
                emptyFrame.Padding = new Xamarin.Forms.Thickness(8.0);
                emptyFrame.Margin = new Xamarin.Forms.Thickness(0.0, 3.0, 0.0, 5.0);

                // The header frame is added first, so it sits above the empty frame.
                Xamarin.Forms.StackLayout stackLayout = new Xamarin.Forms.StackLayout();
                stackLayout.Children.Add(headerFrame);
                stackLayout.Children.Add(emptyFrame);

                Xamarin.Forms.ViewCell viewCell = new Xamarin.Forms.ViewCell();
                viewCell.View = stackLayout;
                return viewCell;
            }

            /// <summary>
            /// Each parent is checked in order, and the first VisualElement whose Resources hold
            /// the key wins. Other parents are skipped. After the parents come the application
            /// resources, and if neither has the key, it throws KeyNotFoundException naming the
            /// key.
            /// </summary>
            private object FindResource(string key) {
                if (parentValues != null) {
                    foreach (object parent in parentValues) {
                        if (parent is Xamarin.Forms.VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out object value)) {
                            return value;
                        }
                    }
                }
                if (Xamarin.Forms.Application.Current != null && Xamarin.Forms.Application.Current.Resources != null && Xamarin.Forms.Application.Current.Resources.TryGetValue(key, out object appValue)) {
                    return appValue;
                }
                throw new KeyNotFoundException("StaticResource not found for key " + key);
            }
        }
    }
}
