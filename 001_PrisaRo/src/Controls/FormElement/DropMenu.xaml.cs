/*
 * Fades a content view in and out as its bindable Show flag changes. Setting Show true makes the
 * view visible and tappable, then fades it to full opacity over 200 ms. Setting Show false blocks
 * input, fades it out, then hides it. CloseOverlay sets Show to false.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DropMenu : ContentView
    {
        public DropMenu()
        {
            InitializeComponent();
            // Starts hidden, matching the default Show of false.
            IsVisible = false;
            Show = false;
        }

        public static readonly BindableProperty ShowProperty = BindableProperty.Create(nameof(Show), typeof(bool), typeof(DropMenu), false, BindingMode.OneWay, null, HandleShowChanged);

        public bool Show
        {
            get { return (bool)GetValue(ShowProperty); }
            set { SetValue(ShowProperty, value); }
        }

        static async void HandleShowChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var dropMenu = (DropMenu)bindable;
            if (dropMenu.Show)
            {
                dropMenu.IsVisible = true;
                dropMenu.InputTransparent = false;
                await dropMenu.FadeTo(1, 200, null);
            }
            else
            {
                // Input is blocked before the fade so taps during fade-out pass through.
                dropMenu.InputTransparent = true;
                await dropMenu.FadeTo(0, 200, null);
                // Show may have been set true again while fading out, so the view is not hidden if
                // the menu was reopened.
                if (dropMenu.Show)
                    return;
                dropMenu.IsVisible = false;
            }
        }

        void CloseOverlay(object sender, EventArgs e)
        {
            Show = false;
        }
    }
}
