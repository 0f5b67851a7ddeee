using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Net;
using Android.Telephony;
using PrisaRo.Data.RestClient;
using Plugin.Connectivity;
using static PrisaRo.Data.RestClient.ConnectionStatus;
using Application = Android.App.Application;

[assembly: Xamarin.Forms.Dependency(typeof(PrisaRo.Droid.ConnectivityStatus))]
namespace PrisaRo.Droid
{
    /// <summary>
    /// Maps Android's active network onto the app's Connection categories.
    /// </summary>
    public class ConnectivityStatus : ConnectionStatus
    {
        private readonly Context Context = Application.Context;

        public override Connection GetConnection()
        {
            var networkInfo = GetConnectivityManager().ActiveNetworkInfo;

            if (networkInfo == null)
            {
                return Connection.Off;
            }

            // Wi-Fi always counts as Other, whatever its speed. Any other network type, not only
            // cellular, falls through to the telephony radio type below.
            if (networkInfo.Type == ConnectivityType.Wifi)
            {
                return Connection.Other;
            }

            var telephoneManager = TelephonyManager.FromContext(Context);
            switch (telephoneManager.NetworkType)
            {
                case NetworkType.Gprs:
                case NetworkType.Edge:
                case NetworkType.Gsm:
                     return Connection.Mobile2G;

                case NetworkType.Umts:
                case NetworkType.Cdma:
                case NetworkType.Hspa:
                case NetworkType.Hspap:
                     return Connection.Mobile3G;

                case NetworkType.Lte:
                    return Connection.Mobile4G;

                // Unknown or newer radio types (Unknown, 5G and others) are treated as 3G.
                default:
                    return Connection.Mobile3G;
            }
        }

        public override bool IsConnected()
        {
            //----- Connectivity.NetworkAccess allein reicht für die Prüfung nicht aus, denn wenn kein WLAN gefunden aber
            //      die gespeicherten WLAN-Netzwerke noch nicht alle einmal ausprobiert wurden, liefert Connectivity.NetworkAccess
            //      bereits den Wert ConnectivityAccess.ConstrainedInternet. Die gespeicherten WLAN-Netzwerke sind aber zu diesem
            //      Zeitpunkt noch gar nicht getestet worden. Mit ActiveNetworkInfo geht die Prüfung wesentlich schneller (das ActiveNetworkInfo-
            //      Objekt ist bereits beim Programmstart beim allerersten Zugriff gefüllt und reflektiert, ob gerade eine Netzwerkverbindung
            //      vorhanden ist oder nicht. Bei einem WLAN ist allerdings erst nach Zugriff auf die CrossConnectivity-Bibliothek ersichtlich,
            //      ob das WLAN-Netzwerk eine Verbindung zu einem Server für Internetzugriff hat.
            var networkInfo = GetConnectivityManager().ActiveNetworkInfo;
            // This only tells whether a network is up, not whether a server is reachable.
            // IsConnectedAsync adds that check.
            return networkInfo != null && networkInfo.IsConnected;
        }

        public async override Task<bool> IsConnectedAsync()
        {
            // Without a network, the pings would only wait out their timeouts.
            if (!IsConnected())
            {
                return false;
            }

            //----- diese PING-Abfrage muss öfter gemacht werden, da es sonst sich zufällig ergibt,
            //      dass die erste Anfrage abgelehnt wird, die zweite aber nicht, obwohl eine
            //      Verbindung besteht
            var isConnectionFound = await IsServerReachable(3000);
            if (!isConnectionFound)
            {
                // Worst case is about 6 s: two timeouts of 3000 ms each.
                isConnectionFound = await IsServerReachable(3000);
            }

            return isConnectionFound;
        }

        private async Task<bool> IsServerReachable(int timeoutMilliseconds)
        {
            // pointed at this machine (PRISARO_ADMIN_URL), the check reaches the backend instead of the internet
            return await CrossConnectivity.Current.IsRemoteReachable(System.Environment.GetEnvironmentVariable("PRISARO_ADMIN_URL") ?? "google.de",
                                                                     80,
                                                                     timeoutMilliseconds);
        }

        private ConnectivityManager GetConnectivityManager()
        {
            // "connectivity" is the value of Context.ConnectivityService.
            return (ConnectivityManager)Context.GetSystemService("connectivity"); 
        }
    }
}
