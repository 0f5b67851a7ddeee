// Stand-in for Xamarin.Essentials: Launcher, Share and Clipboard; what the app opens is reported to the device (DeviceHost.Report).
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class OpenFileRequest
    {
        public string Title { get; set; }
        public ReadOnlyFile File { get; set; }
    }

    public static class Launcher
    {
        /// <summary>
        /// Any well-formed absolute URI counts as openable; no check is made that an app can handle
        /// it.
        /// </summary>
        public static Task<bool> CanOpenAsync(string uri) => Task.FromResult(Uri.TryCreate(uri, UriKind.Absolute, out _));

        public static async Task OpenAsync(string uri)
        {
            if (!await CanOpenAsync(uri))
                throw new ArgumentException("Keine gültige Adresse: " + uri, nameof(uri));
            DeviceHost.Tell("launcher", uri);
        }

        public static Task OpenAsync(OpenFileRequest request)
        {
            DeviceHost.Tell("openfile", request.File.FullPath);
            return Task.CompletedTask;
        }

        public static async Task<bool> TryOpenAsync(string uri)
        {
            if (!await CanOpenAsync(uri))
                return false;
            DeviceHost.Tell("launcher", uri);
            return true;
        }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
        public System.Drawing.Rectangle PresentationSourceBounds { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareFileRequest request)
        {
            DeviceHost.Tell("share", request.File.FullPath);
            return Task.CompletedTask;
        }
    }

    public static class Clipboard
    {
        static string text;

        public static bool HasText => !string.IsNullOrEmpty(text);

        public static Task<string> GetTextAsync() => Task.FromResult(text);

        public static Task SetTextAsync(string value)
        {
            text = value;
            DeviceHost.Tell("clipboard", value);
            return Task.CompletedTask;
        }
    }
}
