// Stand-in for Xamarin.Essentials: the plumbing through which the device (stubs/Device) or a test answers
// what the app asks of the phone (camera, pickers, scanner, signature) and sees what the app opened.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class DeviceHost
    {
        // (kind, prompt) -> answer; null or "" means the user cancelled. Kinds: "photo" (camera: path of an image file),
        // "pickfile" (path of any file), "scan" (the code's text, or "image:/path.png" to decode), "signature" (strokes "x,y x,y;x,y ...").
        public static Func<string, string, Task<string>> Ask;

        // (kind, detail): "launcher" (uri, e.g. tel:, https:), "openfile" (path), "share" (path), "clipboard" (text).
        public static Action<string, string> Report;

        public static async Task<string> AskAsync(string kind, string prompt)
        {
            var ask = Ask;
            if (ask == null)
                return null;
            var answer = await ask(kind, prompt ?? "");
            return string.IsNullOrWhiteSpace(answer) ? null : answer.Trim();
        }

        public static void Tell(string kind, string detail) => Report?.Invoke(kind, detail ?? "");
    }
}
