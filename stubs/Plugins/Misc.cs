// Stand-ins for Microsoft.AppCenter (nothing is sent: only the switches are kept), Xamarin.Forms.Skeleton (busy views are
// dimmed), and Plugin.Connectivity (a real TCP connect).
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static bool Configured { get; private set; }

        /// <summary>
        /// appSecret and services are ignored in this stub. App Center starts the named services
        /// with that secret.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            Configured = true;
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        /// <summary>
        /// Starts as false, so IsEnabledAsync reports false until SetEnabledAsync(true) is called
        /// after Start. App Center Analytics is enabled by default once it has been started.
        /// </summary>
        static bool enabled;
        public static Task<bool> IsEnabledAsync() => Task.FromResult(enabled && AppCenter.Configured);
        public static Task SetEnabledAsync(bool enabled) { Analytics.enabled = enabled; return Task.CompletedTask; }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes { }
}

namespace Xamarin.Forms.Skeleton
{
    public enum AnimationTypes { None, Fade }

    public class SkeletonAnimation
    {
        public AnimationTypes Type { get; set; }
        public double Parameter { get; set; } = 0.5;
    }

    public class DefaultAnimation : IMarkupExtension
    {
        public AnimationTypes Source { get; set; }
        public object ProvideValue(IServiceProvider serviceProvider) => new SkeletonAnimation { Type = Source };
    }

    // While IsBusy a view with a Fade animation stands at the animation's low opacity; afterwards its own opacity returns.
    public static class Skeleton
    {
        public static readonly BindableProperty IsBusyProperty = BindableProperty.CreateAttached("IsBusy", typeof(bool), typeof(Skeleton), false, propertyChanged: Update);
        public static readonly BindableProperty AnimationProperty = BindableProperty.CreateAttached("Animation", typeof(SkeletonAnimation), typeof(Skeleton), null, propertyChanged: Update);
        static readonly ConditionalWeakTable<VisualElement, StrongBox<double>> restOpacity = new ConditionalWeakTable<VisualElement, StrongBox<double>>();

        public static bool GetIsBusy(BindableObject b) => (bool)b.GetValue(IsBusyProperty);
        public static void SetIsBusy(BindableObject b, bool value) => b.SetValue(IsBusyProperty, value);
        public static SkeletonAnimation GetAnimation(BindableObject b) => (SkeletonAnimation)b.GetValue(AnimationProperty);
        public static void SetAnimation(BindableObject b, SkeletonAnimation value) => b.SetValue(AnimationProperty, value);

        static void Update(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is VisualElement view))
                return;
            var animation = GetAnimation(view);
            if (GetIsBusy(view) && animation?.Type == AnimationTypes.Fade)
            {
                if (!restOpacity.TryGetValue(view, out _))
                    restOpacity.Add(view, new StrongBox<double>(view.Opacity));
                view.Opacity = animation.Parameter;
            }
            else if (restOpacity.TryGetValue(view, out var rest))
            {
                view.Opacity = rest.Value;
                restOpacity.Remove(view);
            }
        }
    }
}

namespace Plugin.Connectivity
{
    public interface IConnectivity
    {
        Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000);
    }

    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; } = new TcpConnectivity();

        // host may be a URL: its host and (explicit) port are used.
        class TcpConnectivity : IConnectivity
        {
            public async Task<bool> IsRemoteReachable(string host, int port = 80, int msTimeout = 5000)
            {
                if (string.IsNullOrWhiteSpace(host))
                    throw new ArgumentNullException(nameof(host));
                if (host.Contains("://") && Uri.TryCreate(host, UriKind.Absolute, out var uri))
                {
                    host = uri.Host;
                    if (!uri.IsDefaultPort || port == 80)
                        port = uri.Port;
                }
                using var cts = new CancellationTokenSource(msTimeout);
                using var client = new TcpClient();
                try
                {
                    await client.ConnectAsync(host, port, cts.Token);
                    return client.Connected;
                }
                catch (Exception e) when (e is SocketException || e is OperationCanceledException)
                {
                    return false;
                }
            }
        }
    }
}
