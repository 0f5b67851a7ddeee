/*
 * Attached bool property that briefly emphasizes the label of a TextImageButton when set to true.
 * The label turns bold, stretches vertically to 1.25 over 500 ms and back over 500 ms, then gets
 * its previous font attributes again.
 */
using PrisaRo.Controls;
using System;
using Xamarin.Forms;

namespace PrisaRo.Modules.Lager.Scan
{
	public class AnimateMengeBehavior : Behavior<VisualElement>
	{
		public static readonly BindableProperty ShouldAnimateProperty = BindableProperty.CreateAttached(
            "ShouldAnimate", typeof(bool), typeof(AnimateMengeBehavior), false,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnShouldAnimateChanged);

        public static void SetShouldAnimate(BindableObject view, VisualElement value)
        {
            view.SetValue(ShouldAnimateProperty, value);
        }

        private static void OnShouldAnimateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if ((bool)newValue == true)
            {
                // The element must be a TextImageButton, or the cast throws.
                var textImageButton = (TextImageButton)bindable;
                AnimateMengeLabel(textImageButton.GetLabel());
                // Resetting to false lets the next true trigger the animation again. The two-way
                // mode pushes that false back to the bound source.
                bindable.SetValue(ShouldAnimateProperty, false);
            }
        }

        private async static void AnimateMengeLabel(Label label)
        {
            var fontAttributesBefore = label.FontAttributes;
            label.FontAttributes = FontAttributes.Bold;
            await label.ScaleYTo(1.25, 500, Easing.CubicIn);
            await label.ScaleYTo(1, 500, Easing.CubicOut);
            label.FontAttributes = fontAttributesBefore;
        }
	}
}
