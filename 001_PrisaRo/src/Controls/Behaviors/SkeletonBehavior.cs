/*
 * Dims an attached element to half opacity while two bindable flags are both true, and restores
 * full opacity otherwise. On attach it stores the element, copies its BindingContext and follows
 * later BindingContext changes, so bindings set on the behavior resolve against the same data as
 * the element. The attach itself and every change of either flag call Update, which is the only
 * place that writes Opacity.
 */
using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Blendet das Element halb aus, solange IsParentVisible (z. B. IsBusy) gilt; IsVisible schaltet den Effekt ein oder aus.
    /// Übernimmt den BindingContext des Elements, damit {Binding} am Behavior wirkt.
    /// </summary>
    public class SkeletonBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty IsVisibleProperty =
            BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(SkeletonBehavior), true, propertyChanged: (b, o, n) => ((SkeletonBehavior)b).Update());
        public static readonly BindableProperty IsParentVisibleProperty =
            BindableProperty.Create(nameof(IsParentVisible), typeof(bool), typeof(SkeletonBehavior), false, propertyChanged: (b, o, n) => ((SkeletonBehavior)b).Update());

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool IsParentVisible { get => (bool)GetValue(IsParentVisibleProperty); set => SetValue(IsParentVisibleProperty, value); }

        /// <summary>
        /// Null before attach and after detach, so Update then does nothing.
        /// </summary>
        VisualElement element;

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            element = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnBindingContextChanged;
            Update();
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            bindable.BindingContextChanged -= OnBindingContextChanged;
            element = null;
            base.OnDetachingFrom(bindable);
        }

        void OnBindingContextChanged(object sender, System.EventArgs e) => BindingContext = ((BindableObject)sender).BindingContext;

        void Update()
        {
            if (element != null)
                element.Opacity = IsVisible && IsParentVisible ? 0.5 : 1;
        }
    }
}
