/*
 * Gives shared code, through the Forms DependencyService, the app's version name and its build
 * number as text. Both come from package info that is read once in the constructor and kept in
 * _appInfo.
 */
using Android.Content.PM;
using PrisaRo.Dependencies;
using Xamarin.Forms;
using Application = Android.App.Application;
using Context = Android.Content.Context;

[assembly: Xamarin.Forms.Dependency(typeof(PrisaRo.Droid.AndroidAppVersion))]
namespace PrisaRo.Droid
{
    public class AndroidAppVersion : IAppVersion
    {
        private readonly PackageInfo _appInfo;

        public AndroidAppVersion()
        {
            var context = Application.Context;
            _appInfo = context.PackageManager.GetPackageInfo(context.PackageName, 0);
        }

        public string GetAppBuild()
        {
            return _appInfo.VersionCode.ToString();
        }

        public string GetAppVersion()
        {
            return _appInfo.VersionName;
        }
    }
}
