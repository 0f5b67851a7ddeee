/*
 * Wraps the XAML-defined picker in a bordered view and exposes bindable properties, so callers can
 * bind items, display text and selection on the outer view. Property-changed callbacks copy
 * changes to ItemsSource and ItemDisplayBinding onto the inner picker. The border colour follows
 * IsEnabled: orange when enabled, grey when disabled.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BorderedPicker : ContentView
    {
        /// <summary>
        /// The registered default is the default Color, but the constructor replaces it with orange
        /// on each new instance.
        /// </summary>
        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create("BorderColor", typeof(Color), typeof(BorderedPicker), new Color());

        public static readonly BindableProperty ItemsSourceProperty =
                    BindableProperty.Create("ItemsSource", typeof(IList), typeof(BorderedPicker), default(IList), propertyChanged: HandleItemsSourceChanged);

        public static readonly BindableProperty ItemDisplayBindingProperty =
                   BindableProperty.Create("ItemDisplayBinding", typeof(BindingBase), typeof(BorderedPicker), default(BindingBase), propertyChanged: HandleItemDisplayBindingChanged);

        /// <summary>
        /// Registered as TwoWay, so a binding to SelectedItem also receives values set on this
        /// view, without the binding declaring a mode.
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty =
                   BindableProperty.Create("SelectedItem", typeof(object), typeof(BorderedPicker), default(object), BindingMode.TwoWay, propertyChanged: HandleSelectedItemChanged);

        public BorderedPicker()
        {
            InitializeComponent();
            // This runs after InitializeComponent, so the XAML-built children already exist. It
            // uses the same orange that OnPropertyChanged applies when the view is enabled.
            BorderColor = Color.FromHex("#ffa500");
        }

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }

        public IList ItemsSource
        {
            get { return (IList)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public BindingBase ItemDisplayBinding
        {
            get { return (BindingBase)GetValue(ItemDisplayBindingProperty); }
            set { SetValue(ItemDisplayBindingProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Setting BorderColor below calls this method again with "BorderColor". That name
            // fails this check, so the colour update does not recurse.
            if (propertyName == nameof(IsEnabled))
            {
                if (IsEnabled)
                {
                    BorderColor = Color.FromHex("#ffa500");
                }
                else
                {
                    BorderColor = Color.FromHex("#cccccc");
                }
            }
        }

        /// <summary>
        /// Because of the `as` cast, a value that is not an IList reaches the inner picker as null
        /// instead of throwing.
        /// </summary>
        private static void HandleItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as BorderedPicker).picker.ItemsSource = (newValue as IList);
        }

        private static void HandleItemDisplayBindingChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as BorderedPicker).picker.ItemDisplayBinding = (newValue as BindingBase);
        }

        private static void HandleSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
        {
        }
    }
}
