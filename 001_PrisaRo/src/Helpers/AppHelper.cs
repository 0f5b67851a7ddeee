/*
 * Runs startup callbacks on every platform except UWP, and captures a camera photo that it
 * compresses through a service on the configured server before wrapping it as an image source.
 */
namespace PrisaRo.Helpers
{
  using Plugin.Media;
  using Plugin.Media.Abstractions;
  using System;
  using System.Threading.Tasks;
  using Xamarin.Forms;

  public static class AppHelper
  {
    internal static void WaitUntilPlatformDidLoad(Action continuation)
    {
      // On UWP the continuation is not invoked here.
      if (Device.RuntimePlatform != Device.UWP)
      {
        continuation();
      }
    }

    public static async Task<ImageSource> GetCameraPicture()
    {
      MediaFile file;
      ImageSource im = null;
      var camHelp = new CameraWindowHelper();
      if (await camHelp.OpenSnapWindow())
      {
        if (camHelp.TakePhotoTaken)
        {
          if (camHelp.MediaFile != null)
          {
            // The service address is the configured server address with port 80 appended.
            var compressConverter = new ImageResizerAPI.CompressConverter(Kernel.SelectedAppSettings.Serveradresse + ":80");
            file = await compressConverter.CompressPicture(camHelp.MediaFile);
            // The factory reopens the compressed file's stream each time the source requests it.
            im = ImageSource.FromStream(() =>
            {
              var s = file.GetStream();
              return s;

            });
          }
        }
      }

      // Stays null unless the window opened, a photo was taken and a media file exists.
      return im;
    }
  }
}
