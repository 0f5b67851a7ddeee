// Stand-in for Xamarin.Forms: Device, the app main loop (MainLoop), DependencyService, MessagingCenter, Command, animations (end at once) and Easing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Internals
{
    /// <summary>
    /// The app's one main loop. The thread that calls Run / RunPending / RunUntilIdle / AttachToCurrentThread is the main thread
    /// (Device.IsInvokeRequired compares with it). Work run by the loop sees the loop's SynchronizationContext, so its awaits come back
    /// to the loop; RunPending restores the caller's context when it returns, AttachToCurrentThread and Run install it for good.
    /// Work posted while nobody drives the loop (plain unit tests) waits in the queue until RunPending is called.
    /// </summary>
    public static class MainLoop
    {
        sealed class TimerEntry { public DateTime Due; public TimeSpan Interval; public Func<bool> Callback; public long Seq; }
        sealed class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    Exception error = null;
                    MainLoop.Post(() => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } });
                    done.Wait();
                    if (error != null) throw new TargetInvocationException(error);
                }
            }
            public override SynchronizationContext CreateCopy() => this;
        }
        sealed class LoopDispatcher : IDispatcher
        {
            public bool IsInvokeRequired => Device.IsInvokeRequired;
            public void BeginInvokeOnMainThread(Action action) => Post(action);
        }

        static readonly object s_lock = new object();
        static readonly Queue<Action> s_queue = new Queue<Action>();
        static readonly List<TimerEntry> s_timers = new List<TimerEntry>();
        static readonly AutoResetEvent s_signal = new AutoResetEvent(false);
        static long s_seq;
        static int s_mainThread;

        public static SynchronizationContext Context { get; } = new LoopContext();
        public static IDispatcher Dispatcher { get; } = new LoopDispatcher();
        /// <summary>Raised (on the loop) for an exception thrown by posted work; without a handler the exception propagates out of RunPending/Run.</summary>
        public static event EventHandler<UnhandledExceptionEventArgs> UnhandledException;

        public static bool HasMainThread => s_mainThread != 0;
        public static bool IsMainThread => s_mainThread == Environment.CurrentManagedThreadId;
        public static void AttachToCurrentThread()
        {
            s_mainThread = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(Context);
        }

        public static void Post(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            lock (s_lock) s_queue.Enqueue(action);
            s_signal.Set();
        }
        public static void Post(Action action, TimeSpan delay) => AddTimer(delay, () => { action(); return false; });
        public static void StartTimer(TimeSpan interval, Func<bool> callback) => AddTimer(interval, callback);
        static void AddTimer(TimeSpan interval, Func<bool> callback)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            lock (s_lock) s_timers.Add(new TimerEntry { Due = DateTime.UtcNow + interval, Interval = interval, Callback = callback, Seq = s_seq++ });
            s_signal.Set();
        }

        public static int PendingCount { get { lock (s_lock) return s_queue.Count; } }
        public static int TimerCount { get { lock (s_lock) return s_timers.Count; } }
        /// <summary>Time until the next timer is due (null: no timer).</summary>
        public static TimeSpan? NextTimerDue
        {
            get
            {
                lock (s_lock)
                {
                    if (s_timers.Count == 0) return null;
                    var d = s_timers.Min(t => t.Due) - DateTime.UtcNow;
                    return d < TimeSpan.Zero ? TimeSpan.Zero : d;
                }
            }
        }

        /// <summary>Runs everything queued and every timer due now (and what that work queues at once). True if anything ran.</summary>
        public static bool RunPending()
        {
            s_mainThread = Environment.CurrentManagedThreadId;
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Context);
            try { return RunPendingCore(); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }
        static bool RunPendingCore()
        {
            bool any = false;
            for (int guard = 0; guard < 100000; guard++)
            {
                Action next = null;
                TimerEntry timer = null;
                lock (s_lock)
                {
                    if (s_queue.Count > 0) next = s_queue.Dequeue();
                    else
                    {
                        var now = DateTime.UtcNow;
                        timer = s_timers.Where(t => t.Due <= now).OrderBy(t => t.Due).ThenBy(t => t.Seq).FirstOrDefault();
                        if (timer != null) s_timers.Remove(timer);
                    }
                }
                if (next == null && timer == null) break;
                any = true;
                if (next != null) Invoke(next);
                else
                {
                    bool again = false;
                    Invoke(() => again = timer.Callback());
                    if (again) lock (s_lock) { timer.Due = DateTime.UtcNow + timer.Interval; timer.Seq = s_seq++; s_timers.Add(timer); }
                }
            }
            return any;
        }

        static void Invoke(Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                var h = UnhandledException;
                if (h == null) throw;
                h(null, new UnhandledExceptionEventArgs(e, false));
            }
        }

        /// <summary>Keeps running until nothing ran for <paramref name="quiet"/> and no timer is due within it, or <paramref name="max"/> passed. True when idle was reached.</summary>
        public static bool RunUntilIdle(TimeSpan quiet, TimeSpan max)
        {
            var sw = Stopwatch.StartNew();
            var last = sw.Elapsed;
            while (true)
            {
                bool pool = false;
                if (RunPending()) last = sw.Elapsed;
                else if (sw.Elapsed < PoolWatch && (pool = PoolBusy())) last = sw.Elapsed;
                var idleFor = sw.Elapsed - last;
                if (idleFor >= quiet) return true;
                if (sw.Elapsed >= max) return false;
                var wait = pool ? TimeSpan.FromMilliseconds(20) : quiet - idleFor;
                var due = NextTimerDue;
                if (due.HasValue && due.Value < wait) wait = due.Value;
                var left = max - sw.Elapsed;
                if (left < wait) wait = left;
                if (wait > TimeSpan.Zero) s_signal.WaitOne(wait);
            }
        }
        // Work the app runs on the thread pool (a request, and what it does with the answer before it posts back) keeps
        // the loop from being idle, for a few seconds at most: a pool thread the app keeps for itself must not hold it.
        static readonly TimeSpan PoolWatch = TimeSpan.FromSeconds(5);
        static int s_poolIdleBusy = int.MaxValue;
        static bool PoolBusy()
        {
            ThreadPool.GetAvailableThreads(out var available, out _);
            ThreadPool.GetMaxThreads(out var most, out _);
            int busy = most - available;
            if (busy < s_poolIdleBusy) s_poolIdleBusy = busy;
            return ThreadPool.PendingWorkItemCount > 0 || busy > s_poolIdleBusy;
        }
        public static bool RunUntilIdle() => RunUntilIdle(TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(30));

        /// <summary>Runs until <paramref name="condition"/> holds (checked after each round) or <paramref name="max"/> passed.</summary>
        public static bool RunUntil(Func<bool> condition, TimeSpan max)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                RunPending();
                if (condition()) return true;
                if (sw.Elapsed >= max) return false;
                var due = NextTimerDue ?? TimeSpan.FromMilliseconds(50);
                s_signal.WaitOne(due < TimeSpan.FromMilliseconds(50) ? due : TimeSpan.FromMilliseconds(50));
            }
        }

        /// <summary>The device's loop: runs posted work and timers until cancelled.</summary>
        public static void Run(CancellationToken cancellationToken)
        {
            AttachToCurrentThread();
            var handles = new[] { s_signal, cancellationToken.WaitHandle };
            while (!cancellationToken.IsCancellationRequested)
            {
                RunPending();
                var due = NextTimerDue;
                if (PendingCount > 0) continue;
                WaitHandle.WaitAny(handles, due.HasValue ? (int)Math.Min(int.MaxValue, Math.Ceiling(due.Value.TotalMilliseconds)) : Timeout.Infinite);
            }
        }

        /// <summary>Drops queued work and timers and forgets the main thread (for tests).</summary>
        public static void Reset()
        {
            lock (s_lock) { s_queue.Clear(); s_timers.Clear(); }
            s_mainThread = 0;
        }
    }

    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> enumeration, Action<T> action) { foreach (var item in enumeration) action(item); }
        public static int IndexOf<T>(this IEnumerable<T> enumerable, T item)
        {
            if (enumerable == null) throw new ArgumentNullException(nameof(enumerable));
            int i = 0;
            foreach (var e in enumerable) { if (Equals(e, item)) return i; i++; }
            return -1;
        }
        public static int IndexOf<T>(this IEnumerable<T> enumerable, Func<T, bool> predicate)
        {
            int i = 0;
            foreach (var e in enumerable) { if (predicate(e)) return i; i++; }
            return -1;
        }
        public static bool HasChildGesturesFor<T>(this IEnumerable<GestureElement> elements, Func<T, bool> predicate = null) where T : GestureRecognizer
            => elements != null && elements.SelectMany(e => e.GestureRecognizers.OfType<T>()).Any(g => predicate == null || predicate(g));
        public static IEnumerable<T> GetChildGesturesFor<T>(this IEnumerable<GestureElement> elements, Func<T, bool> predicate = null) where T : GestureRecognizer
            => elements == null ? Enumerable.Empty<T>() : elements.SelectMany(e => e.GestureRecognizers.OfType<T>()).Where(g => predicate == null || predicate(g));
    }

    public sealed class DeviceInfo
    {
        public Size ScaledScreenSize { get; set; } = new Size(400, 800);
        public Size PixelScreenSize => new Size(ScaledScreenSize.Width * ScalingFactor, ScaledScreenSize.Height * ScalingFactor);
        /// <summary>
        /// This is a fixed number that can be set by hand. Xamarin.Forms fills it from the device's
        /// display; here PixelScreenSize is derived from it, so 400x800 gives 1050x2100.
        /// </summary>
        public double ScalingFactor { get; set; } = 2.625;
        /// <summary>
        /// Here this is worked out from the fixed screen size, so only Portrait or Landscape can
        /// come out; 400x800 gives Portrait. In Xamarin.Forms the platform sets this property and
        /// may report the finer values too.
        /// </summary>
        public DeviceOrientation CurrentOrientation => ScaledScreenSize.Width > ScaledScreenSize.Height ? DeviceOrientation.Landscape : DeviceOrientation.Portrait;
    }
    public enum DeviceOrientation { Portrait, Landscape, PortraitUp, PortraitDown, LandscapeLeft, LandscapeRight, Other }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;
        public PreserveAttribute(bool allMembers, bool conditional) { AllMembers = allMembers; Conditional = conditional; }
        public PreserveAttribute() { }
    }
}

namespace Xamarin.Forms
{
    public interface IDispatcher
    {
        void BeginInvokeOnMainThread(Action action);
        bool IsInvokeRequired { get; }
    }

    public static class Device
    {
        public const string iOS = "iOS", Android = "Android", UWP = "UWP", macOS = "macOS", GTK = "GTK", Tizen = "Tizen", WPF = "WPF";
        /// <summary>
        /// Here this starts as Android and only changes if something sets it; Idiom starts as Phone
        /// and FlowDirection as LeftToRight the same way. In Xamarin.Forms these come from the
        /// platform the app is running on.
        /// </summary>
        public static string RuntimePlatform { get; internal set; } = Android;
        public static TargetIdiom Idiom { get; internal set; } = TargetIdiom.Phone;
        public static FlowDirection FlowDirection { get; internal set; } = FlowDirection.LeftToRight;
        /// <summary>Screen facts; the page size given to pages when they first appear is Info.ScaledScreenSize (400x800).</summary>
        public static DeviceInfo Info { get; } = new DeviceInfo();
        public static IReadOnlyList<string> Flags { get; private set; } = new string[0];
        public static void SetFlags(IReadOnlyList<string> flags) => Flags = flags ?? new string[0];
        public static void SetIdiom(TargetIdiom value) => Idiom = value;
        public static void SetFlowDirection(FlowDirection value) => FlowDirection = value;

        public static bool IsInvokeRequired => MainLoop.HasMainThread && !MainLoop.IsMainThread;
        /// <summary>Always queued on the main loop (runs when the loop is driven: Run / RunPending).</summary>
        public static void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);
        public static Task InvokeOnMainThreadAsync(Action action) => InvokeOnMainThreadAsync(() => { action(); return true; });
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            if (!IsInvokeRequired)
            {
                try { return Task.FromResult(func()); }
                catch (Exception e) { return Task.FromException<T>(e); }
            }
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            MainLoop.Post(() => { try { tcs.SetResult(func()); } catch (Exception e) { tcs.SetException(e); } });
            return tcs.Task;
        }
        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => InvokeOnMainThreadAsync(async () => { await funcTask(); return true; });
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            if (!IsInvokeRequired)
            {
                try { return funcTask(); }
                catch (Exception e) { return Task.FromException<T>(e); }
            }
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            MainLoop.Post(async () =>
            {
                try { tcs.SetResult(await funcTask()); }
                catch (Exception e) { tcs.SetException(e); }
            });
            return tcs.Task;
        }
        /// <summary>
        /// Here this hands back the loop's own context at once, without going to the main thread.
        /// Xamarin.Forms reads SynchronizationContext.Current on the main thread through
        /// InvokeOnMainThreadAsync.
        /// </summary>
        public static Task<SynchronizationContext> GetMainThreadSynchronizationContextAsync() => Task.FromResult(MainLoop.Context);
        /// <summary>Calls <paramref name="callback"/> on the main loop every <paramref name="interval"/> while it returns true.</summary>
        public static void StartTimer(TimeSpan interval, Func<bool> callback) => MainLoop.StartTimer(interval, callback);

        public static event EventHandler<Uri> UriOpened;
        /// <summary>
        /// Here this only raises UriOpened, an event Xamarin.Forms does not have, and nothing is
        /// opened. In Xamarin.Forms the address is handed to the platform to open.
        /// </summary>
        [Obsolete] public static void OpenUri(Uri uri) => UriOpened?.Invoke(null, uri);

        public static double GetNamedSize(NamedSize size, Element targetElement) => GetNamedSize(size, targetElement?.GetType(), false);
        public static double GetNamedSize(NamedSize size, Type targetElementType) => GetNamedSize(size, targetElementType, false);
        /// <summary>
        /// Here every size is a fixed number and the target type and useOldSizes are ignored;
        /// NamedSize.Default gives 14 for every type. In Xamarin.Forms the platform services pick
        /// the size, so it varies by platform and element.
        /// </summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return targetElementType == typeof(Button) ? 14 : 14;
            }
        }
        public static double GetNamedSize<T>(NamedSize size, bool useOldSizes) where T : Element => GetNamedSize(size, typeof(T), useOldSizes);
        public static T OnPlatform<T>(T iOS, T Android, T WinPhone) => RuntimePlatform == Device.iOS ? iOS : RuntimePlatform == Device.Android ? Android : WinPhone;
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType) { Implementor = implementorType; }
        internal Type Implementor { get; }
    }

    public static class DependencyService
    {
        static readonly object s_lock = new object();
        static readonly List<Type> s_types = new List<Type>();
        static readonly Dictionary<Type, Type> s_map = new Dictionary<Type, Type>();
        static readonly Dictionary<Type, object> s_singletons = new Dictionary<Type, object>();
        static readonly Dictionary<Type, object> s_globals = new Dictionary<Type, object>();
        static readonly HashSet<Assembly> s_scanned = new HashSet<Assembly>();

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            lock (s_lock)
            {
                if (s_singletons.TryGetValue(typeof(T), out object single)) return (T)single;
                var impl = Find(typeof(T));
                if (impl == null) { Scan(); impl = Find(typeof(T)); }
                if (impl == null) return null;
                if (s_singletons.TryGetValue(impl, out single)) return (T)single;
                if (fetchTarget == DependencyFetchTarget.NewInstance) return (T)Activator.CreateInstance(impl, true);
                if (!s_globals.TryGetValue(impl, out object g)) s_globals[impl] = g = Activator.CreateInstance(impl, true);
                return (T)g;
            }
        }
        public static T Resolve<T>(DependencyFetchTarget fallbackFetchTarget = DependencyFetchTarget.GlobalInstance) where T : class => Get<T>(fallbackFetchTarget);
        static Type Find(Type t)
        {
            if (s_map.TryGetValue(t, out Type mapped)) return mapped;
            return s_types.FirstOrDefault(x => t.IsAssignableFrom(x));
        }
        static void Scan()
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!s_scanned.Add(a) || a.IsDynamic) continue;
                IEnumerable<DependencyAttribute> attrs;
                try { attrs = a.GetCustomAttributes<DependencyAttribute>().ToList(); } catch (Exception) { continue; }
                foreach (var d in attrs) if (d.Implementor != null && !s_types.Contains(d.Implementor)) s_types.Add(d.Implementor);
            }
        }
        public static void Register<T>() where T : class { lock (s_lock) if (!s_types.Contains(typeof(T))) s_types.Add(typeof(T)); }
        public static void Register<T, TImpl>() where T : class where TImpl : class, T { lock (s_lock) { s_map[typeof(T)] = typeof(TImpl); if (!s_types.Contains(typeof(TImpl))) s_types.Add(typeof(TImpl)); } }
        public static void RegisterSingleton<T>(T instance) where T : class { lock (s_lock) s_singletons[typeof(T)] = instance; }
        /// <summary>Forgets registrations and shared instances (for tests).</summary>
        public static void Reset() { lock (s_lock) { s_types.Clear(); s_map.Clear(); s_singletons.Clear(); s_globals.Clear(); s_scanned.Clear(); } }
    }

    public interface IMessagingCenter
    {
        void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class;
        void Send<TSender>(TSender sender, string message) where TSender : class;
        void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class;
        void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class;
        void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class;
        void Unsubscribe<TSender>(object subscriber, string message) where TSender : class;
    }

    public class MessagingCenter : IMessagingCenter
    {
        sealed class Sub
        {
            public WeakReference Subscriber;
            public Func<object, object, bool> Filter;
            public Delegate Strong;
            public MethodInfo Method;
            public bool Weak;
            public bool Alive => Subscriber.IsAlive;
        }
        public static IMessagingCenter Instance { get; } = new MessagingCenter();
        readonly Dictionary<Tuple<string, Type, Type>, List<Sub>> _subs = new Dictionary<Tuple<string, Type, Type>, List<Sub>>();

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class => Instance.Send(sender, message, args);
        public static void Send<TSender>(TSender sender, string message) where TSender : class => Instance.Send(sender, message);
        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class => Instance.Subscribe(subscriber, message, callback, source);
        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class => Instance.Subscribe(subscriber, message, callback, source);
        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class => Instance.Unsubscribe<TSender, TArgs>(subscriber, message);
        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class => Instance.Unsubscribe<TSender>(subscriber, message);

        void IMessagingCenter.Send<TSender, TArgs>(TSender sender, string message, TArgs args) => Deliver(message, typeof(TSender), typeof(TArgs), sender, args, true);
        void IMessagingCenter.Send<TSender>(TSender sender, string message) => Deliver(message, typeof(TSender), null, sender, null, false);
        void IMessagingCenter.Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source)
            => Add(subscriber, message, typeof(TSender), typeof(TArgs), callback, (s, a) => source == null || s == source);
        void IMessagingCenter.Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source)
            => Add(subscriber, message, typeof(TSender), null, callback, (s, a) => source == null || s == source);
        void IMessagingCenter.Unsubscribe<TSender, TArgs>(object subscriber, string message) => Remove(subscriber, message, typeof(TSender), typeof(TArgs));
        void IMessagingCenter.Unsubscribe<TSender>(object subscriber, string message) => Remove(subscriber, message, typeof(TSender), null);

        void Add(object subscriber, string message, Type sender, Type args, Delegate callback, Func<object, object, bool> filter)
        {
            if (subscriber == null) throw new ArgumentNullException(nameof(subscriber));
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            var sub = new Sub { Subscriber = new WeakReference(subscriber), Filter = filter };
            if (callback.Target == subscriber) { sub.Weak = true; sub.Method = callback.GetMethodInfo(); } else sub.Strong = callback;
            var key = Tuple.Create(message, sender, args);
            lock (_subs)
            {
                if (!_subs.TryGetValue(key, out var list)) _subs[key] = list = new List<Sub>();
                list.Add(sub);
            }
        }
        void Remove(object subscriber, string message, Type sender, Type args)
        {
            lock (_subs)
                if (_subs.TryGetValue(Tuple.Create(message, sender, args), out var list))
                    list.RemoveAll(s => !s.Alive || s.Subscriber.Target == subscriber);
        }
        void Deliver(string message, Type sender, Type args, object senderObj, object argsObj, bool withArgs)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            List<Sub> copy;
            lock (_subs)
            {
                if (!_subs.TryGetValue(Tuple.Create(message, sender, args), out var list)) return;
                list.RemoveAll(s => !s.Alive);
                copy = list.ToList();
            }
            foreach (var s in copy)
            {
                var target = s.Subscriber.Target;
                if (target == null || !s.Filter(senderObj, argsObj)) continue;
                lock (_subs) if (!_subs.TryGetValue(Tuple.Create(message, sender, args), out var now) || !now.Contains(s)) continue;
                var p = withArgs ? new[] { senderObj, argsObj } : new[] { senderObj };
                if (s.Weak) s.Method.Invoke(s.Method.IsStatic ? null : target, p);
                else s.Strong.DynamicInvoke(p);
            }
        }
        internal static void ClearSubscribers() { lock (((MessagingCenter)Instance)._subs) ((MessagingCenter)Instance)._subs.Clear(); }
    }

    public class Command : ICommand
    {
        readonly Action<object> _execute;
        readonly Func<object, bool> _canExecute;
        public Command(Action<object> execute) { _execute = execute ?? throw new ArgumentNullException(nameof(execute)); }
        public Command(Action execute) : this(o => execute()) { if (execute == null) throw new ArgumentNullException(nameof(execute)); }
        public Command(Action<object> execute, Func<object, bool> canExecute) : this(execute) { _canExecute = canExecute ?? throw new ArgumentNullException(nameof(canExecute)); }
        public Command(Action execute, Func<bool> canExecute) : this(o => execute(), o => canExecute())
        {
            if (execute == null) throw new ArgumentNullException(nameof(execute));
            if (canExecute == null) throw new ArgumentNullException(nameof(canExecute));
        }
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);
        public void Execute(object parameter) => _execute(parameter);
        public event EventHandler CanExecuteChanged;
        public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
    public sealed class Command<T> : Command
    {
        public Command(Action<T> execute) : base(o => { if (Valid(o, out T t)) execute(t); }) { if (execute == null) throw new ArgumentNullException(nameof(execute)); }
        public Command(Action<T> execute, Func<T, bool> canExecute) : base(o => { if (Valid(o, out T t)) execute(t); }, o => Valid(o, out T t) && canExecute(t))
        {
            if (execute == null) throw new ArgumentNullException(nameof(execute));
            if (canExecute == null) throw new ArgumentNullException(nameof(canExecute));
        }
        static bool Valid(object o, out T value)
        {
            value = default(T);
            if (o is T t) { value = t; return true; }
            if (o == null) return !typeof(T).IsValueType || Nullable.GetUnderlyingType(typeof(T)) != null;
            if (Conv.TryConvert(o, typeof(T), out object c) && c is T ct) { value = ct; return true; }
            return false;
        }
    }

    public interface IAnimatable { void BatchBegin(); void BatchCommit(); }

    [TypeConverter(typeof(EasingTypeConverter))]
    public class Easing
    {
        readonly Func<double, double> _f;
        public Easing(Func<double, double> easingFunc) { _f = easingFunc ?? throw new ArgumentNullException(nameof(easingFunc)); }
        public double Ease(double v) => _f(v);
        public static implicit operator Easing(Func<double, double> func) => new Easing(func);
        public static readonly Easing Linear = new Easing(x => x);
        public static readonly Easing SinOut = new Easing(x => Math.Sin(x * Math.PI * 0.5));
        public static readonly Easing SinIn = new Easing(x => 1.0 - Math.Cos(x * Math.PI * 0.5));
        public static readonly Easing SinInOut = new Easing(x => -Math.Cos(Math.PI * x) / 2.0 + 0.5);
        public static readonly Easing CubicIn = new Easing(x => x * x * x);
        public static readonly Easing CubicOut = new Easing(x => Math.Pow(x - 1.0, 3.0) + 1.0);
        public static readonly Easing CubicInOut = new Easing(x => x < 0.5f ? Math.Pow(x * 2.0, 3.0) / 2.0 : (Math.Pow((x - 1) * 2.0, 3.0) + 2.0) / 2.0);
        public static readonly Easing BounceOut = new Easing(x => x < 1 / 2.75 ? 7.5625 * x * x : x < 2 / 2.75 ? 7.5625 * (x -= 1.5 / 2.75) * x + .75 : x < 2.5 / 2.75 ? 7.5625 * (x -= 2.25 / 2.75) * x + .9375 : 7.5625 * (x -= 2.625 / 2.75) * x + .984375);
        public static readonly Easing BounceIn = new Easing(x => 1.0 - BounceOut.Ease(1 - x));
        public static readonly Easing SpringIn = new Easing(x => x * x * ((1.70158 + 1) * x - 1.70158));
        public static readonly Easing SpringOut = new Easing(x => (x - 1) * (x - 1) * ((1.70158 + 1) * (x - 1) + 1.70158) + 1);
    }

    // Animations end at once: callbacks get their final value, finished callbacks run, tasks complete (not cancelled).
    public class Animation : IEnumerable
    {
        readonly Action<double> _callback;
        readonly Action _finished;
        readonly double _start, _end;
        readonly List<Animation> _children = new List<Animation>();
        public Animation() { }
        /// <summary>
        /// The easing argument is dropped here. Only the end value is ever sent to the callback, so
        /// easing cannot change anything, unlike Xamarin.Forms, where the callback gets eased
        /// values between start and end over time.
        /// </summary>
        public Animation(Action<double> callback, double start = 0.0f, double end = 1.0f, Easing easing = null, Action finished = null)
        {
            _callback = callback; _start = start; _end = end; _finished = finished;
        }
        /// <summary>
        /// Here beginAt and finishAt are ignored by Add and by both Insert overloads, and by
        /// WithConcurrent too. Child animations simply run, in the order they were added, right
        /// after the parent's own callback.
        /// </summary>
        public void Add(double beginAt, double finishAt, Animation animation) => _children.Add(animation);
        public void Insert(double beginAt, double finishAt, Animation animation) => _children.Add(animation);
        public Animation Insert(double beginAt, double finishAt, Animation animation, bool _) { _children.Add(animation); return this; }
        public Animation WithConcurrent(Animation animation, double beginAt = 0.0f, double finishAt = 1.0f) { _children.Add(animation); return this; }
        public Animation WithConcurrent(Action<double> callback, double start = 0.0f, double end = 1.0f, Easing easing = null, double beginAt = 0.0f, double finishAt = 1.0f)
        { _children.Add(new Animation(callback, start, end, easing)); return this; }
        /// <summary>
        /// Here every call of the returned function runs the whole animation to its end again, with
        /// all callbacks and finished actions, and returns 1.0 whatever time it is given. In
        /// Xamarin.Forms the callback moves the animation to the given point.
        /// </summary>
        public Func<double, double> GetCallback() => t => { RunToEnd(); return 1.0; };
        internal void RunToEnd()
        {
            _callback?.Invoke(_end);
            foreach (var c in _children) c.RunToEnd();
            _finished?.Invoke();
        }
        /// <summary>Runs at once to the end; a repeat function is not looped (asked once).</summary>
        public void Commit(IAnimatable owner, string name, uint rate = 16, uint length = 250, Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null)
        {
            // Here the animation's own callbacks reach their end values before the finished
            // delegate runs. That delegate gets 1.0 and false (not cancelled), and rate, length,
            // easing and owner are ignored; in Xamarin.Forms this only starts a timed animation on
            // the owner.
            RunToEnd();
            finished?.Invoke(1.0, false);
        }
        public IEnumerator GetEnumerator() => _children.GetEnumerator();
    }

    public static class AnimationExtensions
    {
        public static void Animate(this IAnimatable self, string name, Animation animation, uint rate = 16, uint length = 250, Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null)
            => animation.Commit(self, name, rate, length, easing, finished, repeat);
        public static void Animate(this IAnimatable self, string name, Action<double> callback, double start, double end, uint rate = 16, uint length = 250, Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null)
            => new Animation(callback, start, end, easing).Commit(self, name, rate, length, easing, finished, repeat);
        public static void Animate(this IAnimatable self, string name, Action<double> callback, uint rate = 16, uint length = 250, Easing easing = null, Action<double, bool> finished = null, Func<bool> repeat = null)
            => self.Animate(name, callback, 0, 1, rate, length, easing, finished, repeat);
        public static void Animate<T>(this IAnimatable self, string name, Func<double, T> transform, Action<T> callback, uint rate = 16, uint length = 250, Easing easing = null, Action<T, bool> finished = null, Func<bool> repeat = null)
        {
            // Here transform is asked only once, with 1.0, and that value goes to callback and
            // then to finished with false. In Xamarin.Forms transform is called on each frame with
            // the eased progress.
            var v = transform(1.0);
            callback(v);
            finished?.Invoke(v, false);
        }
        /// <summary>
        /// Here both of these always give false, since no animation is ever left running. In
        /// Xamarin.Forms AbortAnimation gives true when it stops an animation with that handle, and
        /// AnimationIsRunning reports whether one is running.
        /// </summary>
        public static bool AbortAnimation(this IAnimatable self, string handle) => false;
        public static bool AnimationIsRunning(this IAnimatable self, string handle) => false;
        public static Func<double, double> Interpolate(double start, double end = 1.0f, double reverseVal = 0.0f, bool reverse = false)
        { double target = reverse ? reverseVal : end; return x => start + (target - start) * x; }
    }

    public static class ViewExtensions
    {
        /// <summary>
        /// Every method below sets its target value at once and returns this finished task holding
        /// false, the result Xamarin.Forms gives for an animation that was not cancelled. Length
        /// and easing are ignored, so there are no in-between values.
        /// </summary>
        static readonly Task<bool> s_done = Task.FromResult(false);
        public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing easing = null) { view.Opacity = opacity; return s_done; }
        public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing easing = null) { view.TranslationX = x; view.TranslationY = y; return s_done; }
        public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) { view.Scale = scale; return s_done; }
        public static Task<bool> ScaleXTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) { view.ScaleX = scale; return s_done; }
        public static Task<bool> ScaleYTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) { view.ScaleY = scale; return s_done; }
        /// <summary>
        /// Here the relative forms add to the current value at once, so a second call adds again.
        /// For example, Scale 1 with dscale 0.5 becomes 1.5.
        /// </summary>
        public static Task<bool> RelScaleTo(this VisualElement view, double dscale, uint length = 250, Easing easing = null) { view.Scale += dscale; return s_done; }
        public static Task<bool> RotateTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null) { view.Rotation = rotation; return s_done; }
        public static Task<bool> RelRotateTo(this VisualElement view, double drotation, uint length = 250, Easing easing = null) { view.Rotation += drotation; return s_done; }
        public static Task<bool> RotateXTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null) { view.RotationX = rotation; return s_done; }
        public static Task<bool> RotateYTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null) { view.RotationY = rotation; return s_done; }
        /// <summary>
        /// Here Layout is called with the final bounds straight away, with no in-between rectangles
        /// as Xamarin.Forms would give.
        /// </summary>
        public static Task<bool> LayoutTo(this VisualElement view, Rectangle bounds, uint length = 250, Easing easing = null) { view.Layout(bounds); return s_done; }
        /// <summary>
        /// Here this does nothing, since every animation in this stub has already ended by the time
        /// this could be called.
        /// </summary>
        public static void CancelAnimations(this VisualElement view) { }
    }
}
