/*
 * Animates a press effect on click: the button and its shadow move apart briefly, then both return
 * to their rest positions.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FancyEffectButton : ContentView
    {
        public FancyEffectButton()
        {
            InitializeComponent();
        }

        void ButtonClicked(object sender, EventArgs e)
        {
            StartAnimation();
        }

        async void StartAnimation()
        {
            // The shadow moves up-left and the button down-right over 200 ms, which makes them
            // look pressed.
            Parallel.Invoke(
                async () => await shadow.TranslateTo(-3, -4, 200),
                async () => await button.TranslateTo(1, 2, 200)
            );
            // This 210 ms wait is slightly longer than the 200 ms move, so the return starts after
            // the first move ends.
            await Task.Delay(210);
            Parallel.Invoke(
                async () => await shadow.TranslateTo(0, 0, 200),
                async () => await button.TranslateTo(0, 0, 200)
            );
        }
    }
}
