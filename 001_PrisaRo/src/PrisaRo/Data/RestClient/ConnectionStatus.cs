using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace PrisaRo.Data.RestClient {
  public abstract class ConnectionStatus {
    public enum Connection {
      NoConnection = 0,
      FirstGeneration,
      SecondGeneration,
      ThirdGeneration,
      FourthGeneration,
      Wifi
    }

    public abstract Boolean IsConnected();

    public abstract Task<Boolean> IsConnectedAsync();

    public abstract ConnectionStatus.Connection GetConnection();
  }
}
