/*
 * Builds a list row for the checklist view. The row holds two frames with the same colors, and
 * both bind their visibility to the item's Leistungstext through different converters. The first
 * frame shows the trimmed text as a bold, centered headline. The second frame has no content, so
 * it appears as a blank padded bar. Converters come from application resources, so they must be
 * registered before a row is created.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Models;
using LabelMobile.Pages;

namespace PrisaRo.Modules.Checkliste
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnsichtListe : ContentView
    {
        private sealed partial class HeadlineTemplate
        {
            /// <summary>
            /// Builds a new view tree on each call, so every row gets its own controls and
            /// bindings.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var textFrame = new Frame
                {
                    CornerRadius = 5f,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 3, 0, 5)
                };
                // Dynamic resources let the colors change when the app's resource dictionary swaps
                // these keys at runtime, with no need to rebuild rows.
                textFrame.SetDynamicResource(VisualElement.BackgroundColorProperty, "ChkLstHeadlineBackgroundColor");
                textFrame.SetDynamicResource(Frame.BorderColorProperty, "BorderColorDisplayFrame");
                // Which frame is visible depends only on these converters, since the two frames
                // use the same binding path.
                textFrame.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("Leistungstext", converter: (IValueConverter)GetResource("TrimmedTextNotEmptyBoolConverter")));

                var headlineLabel = new Label
                {
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Margin = new Thickness(8, 5, 5, 5)
                };
                headlineLabel.SetBinding(Label.TextProperty,
                    new Binding("Leistungstext", converter: (IValueConverter)GetResource("StringTrimWithoutNewLinerConverter")));
                textFrame.Content = headlineLabel;

                // Padding of 8 with no content gives this frame its height.
                var emptyFrame = new Frame
                {
                    CornerRadius = 5f,
                    Padding = new Thickness(8),
                    Margin = new Thickness(0, 3, 0, 5)
                };
                emptyFrame.SetDynamicResource(VisualElement.BackgroundColorProperty, "ChkLstHeadlineBackgroundColor");
                emptyFrame.SetDynamicResource(Frame.BorderColorProperty, "BorderColorDisplayFrame");
                emptyFrame.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("Leistungstext", converter: (IValueConverter)GetResource("TrimmedTextEmptyBoolConverter")));

                var layout = new StackLayout();
                layout.Children.Add(textFrame);
                layout.Children.Add(emptyFrame);

                // The StackLayout holds both frames, and the converters hide whichever does not
                // apply.
                return new ViewCell { View = layout };
            }

            /// <summary>
            /// The ResourceDictionary indexer throws if the key is missing, and the cast throws if
            /// the resource is not an IValueConverter.
            /// </summary>
            private static object GetResource(string key)
            {
                return Application.Current.Resources[key];
            }
        }
    }
}
