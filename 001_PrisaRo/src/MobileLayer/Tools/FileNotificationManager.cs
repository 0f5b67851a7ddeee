/*
 * Tracks when a log file was last sent automatically and tells callers whether another automatic
 * send should wait until the next calendar day, keeping the timestamp as a string in
 * Xamarin.Essentials Preferences.
 */
using MobileLayer.Tools.GlobalProperty;
using System;
using Xamarin.Essentials;

namespace MobileLayer.Tools
{
    public class FileNotificationManager
    {
        // Wenn heute bereits eine Log-File gesendet wurde, dann blockieren wir jeden weiteren Versand bis zum nächsten Tag.
        public static bool IsBlockAutoResendLoggingUntilNextDay()
        {
            if (Preferences.ContainsKey(GlobalPropertyKeys.LASTSEND_NOTIFICATION_FILE_KEY))
            {
                var string_date = Preferences.Get(GlobalPropertyKeys.LASTSEND_NOTIFICATION_FILE_KEY, string.Empty);
                // A stored value that cannot be parsed counts as not sent today, so sending is
                // allowed again.
                if (!DateTime.TryParse(string_date, out DateTime lastNotificationDate))
                    return false;
                // Only the date parts are compared, so a send at 23:59 yesterday no longer blocks
                // at 00:01 today.
                return lastNotificationDate.Date == DateTime.Now.Date;
            }

            return false;
        }

        public static void SetLastSentLoggingAutoSendDateTime()
        {
            Preferences.Set(GlobalPropertyKeys.LASTSEND_NOTIFICATION_FILE_KEY, DateTime.Now.ToString());
        }
    }
}
