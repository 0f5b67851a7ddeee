/*
 * Android side of the autofill effect, registered under AutofillEffect.EffectName by the assembly
 * attributes. On attach it marks the Entry's native EditText as important for autofill and sets a
 * username or password hint from the effect's Type. On detach it returns importance to Auto and
 * clears the hints. Both steps do nothing below API 26 (Android O) or when the native control is
 * not an EditText.
 */
using System;
using System.Linq;
using PrisaRo.Droid;
using PrisaRo.Modules.Login;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ResolutionGroupName(AutofillEffect.EffectName)]
[assembly: ExportEffect(typeof(AndroidAutofillEffect), AutofillEffect.EffectName)]
public class AndroidAutofillEffect : PlatformEffect
{
    protected override void OnAttached()
    {
        AutofillEffect effect = Element.Effects.FirstOrDefault(e => e is AutofillEffect) as AutofillEffect;

        if (effect == null || Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.O)
        {
            return;
        }

        if (!(Control is Android.Widget.EditText control))
        {
            return;
        }

        control.ImportantForAutofill = Android.Views.ImportantForAutofill.Yes;

        switch (effect.Type) 
        {
            // None clears the hints but still leaves the field marked important for autofill.
            case AutofillContentType.None:
                control.SetAutofillHints(null);
                break;
            case AutofillContentType.Username:
                control.SetAutofillHints(Android.Views.View.AutofillHintUsername);
                break;
            case AutofillContentType.Password:
                control.SetAutofillHints(Android.Views.View.AutofillHintPassword);
                break;
        }
    }

    protected override void OnDetached()
    {
        if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.O)
        {
            return;
        }

        if (!(Control is Android.Widget.EditText control))
        {
            return;
        }

        control.ImportantForAutofill = Android.Views.ImportantForAutofill.Auto;
        control.SetAutofillHints(null);
    }
}
