/*
 * Exposes Android's AutofillManager.Commit to shared code through the Forms DependencyService; on
 * API 26 and higher it ends the current autofill context, and on older versions it does nothing.
 */
using Android.App;
using Android.Views.Autofill;
using Java.Lang;
using Xamarin.Forms;
using Application = Android.App.Application;


[assembly: Xamarin.Forms.Dependency(typeof(LoginAutofill.Droid.AndroidAutofillManager))]
namespace LoginAutofill.Droid
{
    public class AndroidAutofillManager : ICrossAutofillManager
    {
        public void Commit()
        {
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
            {
                var autofillManager = (AutofillManager)Application.Context.GetSystemService(Class.FromType(typeof(AutofillManager)));
                autofillManager.Commit();
            }
        }
    }
}
