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

        if (effect == null || (int)Android.OS.Build.VERSION.SdkInt < 26)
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
        if ((int)Android.OS.Build.VERSION.SdkInt < 26)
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
