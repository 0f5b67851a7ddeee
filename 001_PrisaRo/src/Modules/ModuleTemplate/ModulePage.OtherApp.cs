/*
 * Base page for modules: on construction it may request landscape orientation, and it keeps a
 * shared flag showing whether a module page is on screen.
 */
using PrisaRo.Controls;
using MobileLayer.Tools.GlobalProperty;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrisaRo.Modules.ModuleTemplate
{
    public class ModulePage : ContentPage
    {
        public ModulePage()
        {
            if (GlobalPropertyHelper.IsSARotationEnabled)
            {
                // A rotation failure is logged and not rethrown, so the page is still created.
                try
                {
                    PCLRotation.RotationService rotationService = new PCLRotation.RotationService();
                    rotationService.AppPrefersLandscapeOrientation(true);
                }
                catch (Exception ex)
                {
                    DependencyService.Get<ILogService>().LogMessage(ex.Message);
                }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // A single shared flag, so it reflects the most recent appear or disappear call, not a
            // count of visible modules.
            GlobalPropertyHelper.IsAnyModuleVisible = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            GlobalPropertyHelper.IsAnyModuleVisible = false;
        }
    }
}
