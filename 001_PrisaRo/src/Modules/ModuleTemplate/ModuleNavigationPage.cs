/*
 * Wraps a ModulePage as the root of a Xamarin.Forms navigation stack and runs its push and
 * appearing hooks.
 */
using Xamarin.Forms;

namespace PrisaRo.Modules.ModuleTemplate
{
    internal class ModuleNavigationPage : NavigationPage
    {
        public ModuleNavigationPage(ModulePage page) : base(page)
        {
            // Queued rather than run inline, so the hooks fire after this constructor returns.
            Device.BeginInvokeOnMainThread(() =>
            {
                page.OnPush();
                page.OnAppearingAfterPushOrPop();
            });
        }
    }
}
