/*
 * Platform-neutral base class for connectivity checks that platform code implements, together with
 * an enum of connection kinds.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace PrisaRo.Data.RestClient {
  public abstract class ConnectionStatus {
    /// <summary>
    /// NoConnection is 0 and the rest count up to Wifi at 5. The aliases share those values, so Off
    /// equals NoConnection and Other equals Wifi.
    /// </summary>
    public enum Connection {
      NoConnection = 0,
      FirstGeneration,
      SecondGeneration,
      ThirdGeneration,
      FourthGeneration,
      Wifi,
      // the names the Android head (ConnectivityStatus) returns: Other = its Wi-Fi branch
      Off = NoConnection, Other = Wifi, Mobile2G = SecondGeneration, Mobile3G = ThirdGeneration, Mobile4G = FourthGeneration
    }

    public abstract Boolean IsConnected();

    public abstract Task<Boolean> IsConnectedAsync();

    public abstract ConnectionStatus.Connection GetConnection();
  }
}
