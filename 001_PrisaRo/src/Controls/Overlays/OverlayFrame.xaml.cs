/*
 * Frame with a white background and a bindable float Elevation that defaults to 4.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OverlayFrame : Frame
	{
		public static BindableProperty ElevationProperty = BindableProperty.Create(nameof(Elevation), typeof(float), typeof(OverlayFrame), 4f);

		public float Elevation
		{
			get => (float)GetValue(ElevationProperty);
			set => SetValue(ElevationProperty, value);
		}
        public OverlayFrame()
		{
			InitializeComponent();

            // Runs after InitializeComponent, so it overrides any background color set in the
            // XAML.
            BackgroundColor = Color.White;
		}
	}
}
