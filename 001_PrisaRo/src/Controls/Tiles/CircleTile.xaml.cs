/*
 * Reusable view exposing a bindable circle color and circle visibility for data binding; its XAML
 * is compiled at build time and loaded by the constructor.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CircleTile : ContentView
    {
        public CircleTile()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to default(Color) and binds TwoWay unless a binding overrides it, so values set
        /// on the view flow back to the bound source.
        /// </summary>
        public static readonly BindableProperty CircleBackgroundColorProperty =
        BindableProperty.Create(nameof(CircleBackgroundColor), typeof(Color), typeof(CircleTile), default(Color), BindingMode.TwoWay);

        public Color CircleBackgroundColor
        {
            get => (Color)GetValue(CircleBackgroundColorProperty);
            set => SetValue(CircleBackgroundColorProperty, value);
        }

        /// <summary>
        /// Starts as false and also binds TwoWay by default.
        /// </summary>
        public static readonly BindableProperty IsCircleVisibleProperty =
        BindableProperty.Create(nameof(IsCircleVisible), typeof(bool), typeof(CircleTile), default(bool), BindingMode.TwoWay);
        public bool IsCircleVisible
        {
            get => (bool)GetValue(IsCircleVisibleProperty);
            set => SetValue(IsCircleVisibleProperty, value);
        }

   
    }
}
