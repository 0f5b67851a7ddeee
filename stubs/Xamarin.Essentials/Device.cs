// Stand-in for Xamarin.Essentials: the phone itself: DeviceInfo, AppInfo, DeviceDisplay, Connectivity, Geolocation (no fix),
// Permissions (granted), Platform (Android head's calls) and the Essentials exceptions.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public readonly struct DevicePlatform
    {
        readonly string name;
        DevicePlatform(string name) { this.name = name; }
        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public override string ToString() => name ?? "";
    }

    public readonly struct DeviceIdiom
    {
        readonly string name;
        DeviceIdiom(string name) { this.name = name; }
        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");
        public override string ToString() => name ?? "";
    }

    public enum DeviceType { Unknown, Physical, Virtual }

    /// <summary>
    /// Every value is fixed, so callers always see an Android 13 physical phone, unlike the real
    /// class, which reports the device it runs on.
    /// </summary>
    public static class DeviceInfo
    {
        public static string Name => "PrisaRo-Device";
        public static string Model => "PrisaRo Device";
        public static string Manufacturer => "PrisaRo";
        public static string VersionString => "13";
        public static Version Version => new Version(13, 0);
        public static DevicePlatform Platform => DevicePlatform.Android;
        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
        public static DeviceType DeviceType => DeviceType.Physical;
    }

    public static class AppInfo
    {
        static Assembly App => Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly;
        public static string Name => "Label Mobile";
        /// <summary>
        /// The version comes from the entry assembly (else this one), not from an app package; a
        /// missing version gives 1.0.0 and build 0.
        /// </summary>
        public static string VersionString => App.GetName().Version?.ToString(3) ?? "1.0.0";
        public static string BuildString => App.GetName().Version?.Revision.ToString() ?? "0";
    }

    public enum AppTheme { Unspecified, Light, Dark }

    public static class DeviceDisplay
    {
        /// <summary>
        /// A plain flag with no effect on any screen.
        /// </summary>
        public static bool KeepScreenOn { get; set; }
    }

    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public enum ConnectionProfile { Unknown, Bluetooth, Cellular, Ethernet, WiFi }

    public static class Connectivity
    {
        /// <summary>
        /// Always reports internet over WiFi, whatever the actual network state.
        /// </summary>
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;
        public static IEnumerable<ConnectionProfile> ConnectionProfiles => new[] { ConnectionProfile.WiFi };
    }

    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public class GeolocationRequest
    {
        public GeolocationRequest() { }
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            DesiredAccuracy = accuracy;
            Timeout = timeout;
        }
        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Altitude { get; set; }
    }

    // The device has no position fix: every request ends without a location.
    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult<Location>(null);
        public static Task<Location> GetLocationAsync() => Task.FromResult<Location>(null);
        public static Task<Location> GetLocationAsync(GeolocationRequest request) => Task.FromResult<Location>(null);
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        public class BasePermission
        {
            /// <summary>
            /// Every permission reports Granted, and RequestAsync shows no prompt.
            /// </summary>
            public virtual Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(PermissionStatus.Granted);
            public virtual Task<PermissionStatus> RequestAsync() => Task.FromResult(PermissionStatus.Granted);
        }

        public class Camera : BasePermission { }
        public class StorageRead : BasePermission { }
        public class StorageWrite : BasePermission { }
        public class Photos : BasePermission { }
        public class LocationWhenInUse : BasePermission { }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().RequestAsync();
    }

    // The Android head's calls; Android types are taken as object so no Android stand-in is needed here.
    public static class Platform
    {
        public static void Init(object activity, object bundle) { }
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, object grantResults) { }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException() { }
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
        public FeatureNotEnabledException() { }
        public FeatureNotEnabledException(string message) : base(message) { }
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }
}
