/*
 * Shows an indeterminate loading bar in which a brick slides back and forth while IsLoading is
 * true. Setting IsLoading to true resets the brick, shows the view, fades the brick in and starts
 * the sliding loop on a background task. Setting it to false fades the brick out and then hides
 * the view. Both paths check IsLoading again after each await, so flipping it during an animation
 * still ends in the right state.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    public partial class LoadingBar : ContentView
    {
        public static readonly BindableProperty IsLoadingProperty = BindableProperty.Create(nameof(IsLoading), typeof(bool), typeof(LoadingBar), defaultValue: false, defaultBindingMode: BindingMode.OneWay);

        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        public LoadingBar()
        {
            InitializeComponent();
            // Stays hidden until IsLoading first becomes true.
            IsVisible = false;
        }

        protected async override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == IsLoadingProperty.PropertyName)
                if (IsLoading)
                {
                    loadingBrick.Opacity = 0;
                    loadingBrick.TranslationX = -10;
                    IsVisible = true;
                    loadingBrick.FadeTo(1, 200);
                    Task.Run(AnimateBrick);
                }
                else
                {
                    await loadingBrick.FadeTo(0, 200);
                    // IsLoading may turn true again during the 200 ms fade; the view then stays
                    // visible.
                    if (IsLoading)
                        return;
                    IsVisible = false;
                }
        }

        private async void AnimateBrick()
        {
            while (true)
            {
                // Width is -1 until the first layout pass, so poll every 50 ms until it is
                // measured.
                if (Width == -1)
                {
                    await Task.Delay(50);
                    continue;
                }

                if (!IsLoading)
                    return;
                // The brick travels from 10 units past the left edge to 10 past the right; for a
                // view 300 wide and a brick 60 wide, the target x is 300 - 60 + 10 = 250.
                await loadingBrick.TranslateTo(Width - loadingBrick.Width + 10, 0, 800, Easing.CubicInOut);
                if (!IsLoading)
                    return;
                await loadingBrick.TranslateTo(-10, 0, 800, Easing.CubicInOut);
            }
        }
    }
}
