/*
 * Opens a maps app at a free-text location by starting a view intent for a geo URI from
 * MainActivity. It returns an empty string on success. Otherwise it returns a German message for
 * an empty location, an unparsable URI, a missing main activity, or no app that handles the
 * intent.
 */
using Android.Content;
using Android.Net;
using System;
using PrisaRo.Dependencies;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(PrisaRo.Droid.MapsLauncher))]
namespace PrisaRo.Droid
{
    public class MapsLauncher : IMapsLauncher
    {
        public string LaunchMaps(string location)
        {
            if (string.IsNullOrEmpty(location))
            {
                return "Der Standort darf nicht leer sein.";
            }

            Android.Net.Uri geoLocation;
            Intent mapIntent;
            MainActivity mainActivity;

            try
            {
                // The location becomes the search query with placeholder coordinates, so "Berlin"
                // gives geo:0,0?q=Berlin.
                geoLocation = Android.Net.Uri.Parse(string.Format($"geo:0,0?q=" + location));
            }
            catch (Exception exc)
            {
                return $"Fehler beim Start der Kartenansicht: {exc.Message}";
            }

            mapIntent = new Intent(Intent.ActionView, geoLocation);
            mainActivity = MainActivity.GetInstance();
            if (mainActivity == null)
            {
                return "Die Hauptanwendung konnte nicht gefunden werden.";
            }
            try
            {
                mainActivity.StartActivity(mapIntent);
            }
            catch (ActivityNotFoundException exc)
            {
                return $"Fehler beim Start der Kartenansicht: {exc.Message}";
            }
            return "";
        }
    }
}
