// Stand-in for the phone: starts the Android head's MainActivity as Android does, drives the app's one main loop,
// answers what the app asks of the phone (camera, pickers, scanner, signature) and records what it opens elsewhere.
// The console program and the tests both use it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace DeviceStandIn
{
    public class Phone
    {
        readonly Queue<string> answers = new Queue<string>();
        TaskCompletionSource<string> waiting;

        public PrisaRo.Droid.MainActivity Activity { get; private set; }
        public Screen Screen { get; } = new Screen();
        /// <summary>What the app opened on the phone ("kind: detail"), e.g. a document in a viewer, a phone number, a map.</summary>
        public List<string> Reports { get; } = new List<string>();
        /// <summary>The request the app is waiting for an answer to ("kind: prompt"), or null.</summary>
        public string Asking { get; private set; }
        public event Action<string> Said;

        /// <summary>An answer for the app's next request of the phone (a file path, a scanned text, strokes); "" = cancel.</summary>
        public void WillAnswer(string answer) { lock (answers) answers.Enqueue(answer); }

        /// <summary>Answers the request the app waits for (console: the next line typed while it asks).</summary>
        public void Answer(string answer) { Asking = null; waiting?.TrySetResult(answer); }

        public void Start()
        {
            // Android's files folder of the app (SpecialFolder.Personal / MyDocuments) is PRISARO_DATA here
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", FileSystem.AppDataDirectory);
            MainLoop.AttachToCurrentThread();
            MainThread.Post = MainLoop.Post;
            MainThread.IsOnLoop = () => MainLoop.IsMainThread;
            DeviceHost.Report = (kind, detail) => { Reports.Add(kind + ": " + detail); Said?.Invoke("opened " + kind + ": " + detail); };
            DeviceHost.Ask = (kind, prompt) =>
            {
                lock (answers)
                    if (answers.Count > 0)
                        return Task.FromResult(answers.Dequeue());
                Asking = kind + (string.IsNullOrEmpty(prompt) ? "" : ": " + prompt);
                Said?.Invoke("the app asks for " + Asking);
                waiting = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                return waiting.Task;
            };
            Activity = new PrisaRo.Droid.MainActivity { Intent = new Android.Content.Intent("android.intent.action.MAIN") };
            Activity.PerformCreate(null);
            Activity.PerformStart();
            Activity.PerformResume();
            Settle();
        }

        /// <summary>Runs the app's main loop until it has been quiet for a moment (network answers included).</summary>
        public void Settle(double maxSeconds = 60) => MainLoop.RunUntilIdle(TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(maxSeconds));

        public void Home() { Activity.PerformPause(); Settle(); }
        /// <summary>
        /// Android restarts and starts a stopped activity before resuming it; here only the resume
        /// step runs.
        /// </summary>
        public void Resume() { Activity.PerformResume(); Settle(); }

        public string Show() => Screen.Render();

        /// <summary>Carries out one typed command; returns an error text or null.</summary>
        public string Do(string line)
        {
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            string error;
            switch (parts[0])
            {
                case "tap": error = Screen.Act(Number(parts), "tap", null); break;
                case "type": error = Screen.Act(Number(parts), "type", parts.Length > 2 ? parts[2] : ""); break;
                case "enter": error = Screen.Act(Number(parts), "enter", null); break;
                case "pick": error = Screen.Act(Number(parts), "pick", parts.Length > 2 ? parts[2] : ""); break;
                case "toggle": error = Screen.Act(Number(parts), "toggle", null); break;
                case "swipe": error = Screen.Act(Number(parts), "swipe", parts.Length > 2 ? parts[2] : "left"); break;
                case "share": return Share(parts.Length > 2 ? parts[2] : "", parts.Length > 1 ? parts[1] : "") == null ? "the app does not take " + parts.ElementAtOrDefault(1) : null;
                case "back": Back(); error = null; break;
                case "home": Home(); return null;
                case "resume": Resume(); return null;
                case "screen": return null;
                default: return "commands: tap N, type N text, enter N, pick N item, toggle N, swipe N left|right, share TYPE PATH, back, home, resume, screen, quit";
            }
            Settle();
            return error;
        }

        /// <summary>Another app shares a file (its path and type): Android starts the app's ShareActivity with the intent,
        /// if its intent filter names the type (else null).</summary>
        public PrisaRo.Droid.ShareActivity Share(string path, string type)
        {
            var filter = (Android.App.IntentFilterAttribute)Attribute.GetCustomAttribute(typeof(PrisaRo.Droid.ShareActivity), typeof(Android.App.IntentFilterAttribute));
            if (!filter.Actions.Contains(Android.Content.Intent.ActionSend) || !filter.DataMimeTypes.Contains(type))
                return null;
            var intent = new Android.Content.Intent(Android.Content.Intent.ActionSend) { Type = type };
            intent.PutExtra(Android.Content.Intent.ExtraStream, Android.Net.Uri.ForFile("device", System.IO.Path.GetFullPath(path)));
            var share = new PrisaRo.Droid.ShareActivity { Intent = intent };
            share.PerformCreate(null);
            share.PerformStart();
            share.PerformResume();
            Settle();
            return share;
        }

        static int Number(string[] parts) => parts.Length > 1 && int.TryParse(parts[1], out var n) ? n : -1;

        // the phone's back key: an open question is dismissed, else the top page may handle it, else the stack pops
        public void Back()
        {
            var alert = AlertHub.Pending.LastOrDefault();
            if (alert != null) { alert.Answer(null); return; }
            var app = Application.Current;
            var root = app?.MainPage;
            if (root == null) return;
            var modal = root.Navigation.ModalStack.LastOrDefault();
            if ((modal ?? root).SendBackButtonPressed()) return;
            if (modal != null) { root.Navigation.PopModalAsync(); return; }
            Home();
        }
    }
}
