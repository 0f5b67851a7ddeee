/*
 * Relocates every child added to this toolbar, except TopLine and Container, into
 * HorizontalStackLayout, so callers can add items directly to the toolbar.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ToolBar : StackLayout
	{
		public ToolBar()
		{
			InitializeComponent();
		}

		protected override void OnChildAdded(Element child)
		{
			base.OnChildAdded(child);
			if (child == TopLine || child == Container) return;

			// Queued on the main thread, so the move runs after this add notification returns
			// rather than inside it.
			Device.BeginInvokeOnMainThread(() =>
			{
				var childView = (View)child;
				Children.Remove(childView);
				HorizontalStackLayout.Children.Add(childView);
			});
		}
	}
}
