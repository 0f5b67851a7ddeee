// Stand-in for Xamarin.Essentials: MainThread runs work on the app's main loop, which the host names through Post/IsOnLoop.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        // Set by the host (device/tests) to the Xamarin.Forms main loop: Post queues an action on it, IsOnLoop tells whether
        // the calling thread is that loop. Unset: the current SynchronizationContext, else the thread pool.
        public static Action<Action> Post;
        public static Func<bool> IsOnLoop;

        public static bool IsMainThread => IsOnLoop != null && IsOnLoop();

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
                action();
            else if (Post != null)
                Post(action);
            else if (SynchronizationContext.Current != null)
                SynchronizationContext.Current.Post(_ => action(), null);
            else
                ThreadPool.QueueUserWorkItem(_ => action());
        }

        public static Task InvokeOnMainThreadAsync(Action action) =>
            InvokeOnMainThreadAsync(() => { action(); return true; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvokeOnMainThread(() =>
            {
                try { tcs.TrySetResult(func()); }
                catch (Exception e) { tcs.TrySetException(e); }
            });
            return tcs.Task;
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) =>
            InvokeOnMainThreadAsync(async () => { await funcTask(); return true; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) =>
            InvokeOnMainThreadAsync<Task<T>>(funcTask).Unwrap();
    }
}
