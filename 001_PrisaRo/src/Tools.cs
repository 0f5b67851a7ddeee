/*
 * Static helpers for lenient number parsing, text splitting and trimming, German date and duration
 * texts, tick-based rounding of times, conversion between "#RRGGBB" and BGR colour integers,
 * main-thread scheduling, a device log file, list helpers, and Xamarin.Essentials permission, mail
 * and share calls. Most methods stand alone. Obj2Int falls back to Obj2Dbl, the date texts build
 * on one another, and both permission checks share one generic check. The only mutable state is
 * the last timestamp key, guarded by GuidLock.
 */
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using PrisaRo.Overlays;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrisaRo
{
    /// <summary>
    /// Hilfsfunktionen für Umrechnungen (deutsche Datums- und Zahlenformate), Zeiten, Farben, Berechtigungen und Protokoll
    /// </summary>
    public static class Tools
    {
        private static readonly CultureInfo Deutsch = CultureInfo.GetCultureInfo("de-DE");
        private static readonly object GuidLock = new object();
        private static int LetzterTimestampGuid;

        #region Zahlen

        public static int Obj2Int(this object wert)
        {
            if (wert == null)
                return 0;
            if (wert is int i)
                return i;
            // Null gives 0 and an int is returned as is. Other values are parsed from their
            // trimmed text, first as an invariant integer, then via Obj2Dbl truncated toward zero:
            // "3,7" gives 3, "-2.9" gives -2, and unparsable text gives 0.
            string text = wert.ToString().Trim();
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ergebnis))
                return ergebnis;
            return (int)Obj2Dbl(text);
        }

        /// <summary>
        /// Zahl mit Dezimalkomma (de-DE); ohne Komma wird ein Punkt als Dezimalpunkt gelesen
        /// </summary>
        public static double Obj2Dbl(this object wert)
        {
            if (wert == null)
                return 0;
            if (wert is double d)
                return d;
            string text = wert.ToString().Trim();
            if (text == "")
                return 0;
            // A comma switches to de-DE, where "." is the thousands separator, so "1.234,5" gives
            // 1234.5. Without a comma, "1.234" is read invariantly as 1.234. A parse failure gives
            // 0.
            var kultur = text.Contains(",") ? Deutsch : CultureInfo.InvariantCulture;
            return double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, kultur, out double ergebnis) ? ergebnis : 0;
        }

        /// <summary>
        /// Bit 1 ist der Wert 1, Bit 2 der Wert 2, Bit 3 der Wert 4 …
        /// </summary>
        public static bool IsBitSet(int wert, int bit)
        {
            // Bit 3 tests 1 << 2 = 4, so IsBitSet(6, 3) is true. A bit of 0 or less gives false.
            // C# uses only the low five bits of the shift count, so bit 33 tests the same mask as
            // bit 1.
            return bit > 0 && (wert & (1 << (bit - 1))) != 0;
        }

        #endregion

        #region Texte

        public static string Reverse(string text)
        {
            if (text == null)
                return null;
            var zeichen = text.ToCharArray();
            Array.Reverse(zeichen);
            return new string(zeichen);
        }

        public static int IndexOfNotAny(string text, char[] zeichen)
        {
            if (text == null)
                return -1;
            // For example, ("  ab", {' '}) gives 2; text made only of the given characters gives
            // -1.
            for (int i = 0; i < text.Length; i++)
            {
                if (!zeichen.Contains(text[i]))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Text zwischen start und ende; fehlt ende, der Rest nach start; fehlt start, der ganze Text
        /// </summary>
        public static string TextBetween(string text, string start, string ende)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            int von = text.IndexOf(start, StringComparison.Ordinal);
            if (von < 0)
                return text;
            von += start.Length;
            // The end marker is searched only after start: ("a[b]c", "[", "]") gives "b", and
            // ("a[bc", "[", "]") gives "bc".
            int bis = text.IndexOf(ende, von, StringComparison.Ordinal);
            return bis < 0 ? text.Substring(von) : text.Substring(von, bis - von);
        }

        public static string LeerzeilenEntfernen(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? "";
            // CR LF is folded to LF before splitting so no stray CR remains. Whitespace-only lines
            // are dropped and the rest are rejoined with the platform newline; null gives "".
            var zeilen = text.Replace("\r\n", "\n").Split('\n').Where(z => z.Trim() != "");
            return string.Join(Environment.NewLine, zeilen);
        }

        /// <summary>
        /// Vereinheitlicht Zeilenumbrüche auf CR LF
        /// </summary>
        public static string ValidateCrLf(string text)
        {
            if (text == null)
                return null;
            // Order matters: CR LF pairs become LF first so they are not doubled, then lone CRs
            // become LF, then every LF becomes CR LF. For example, "a\rb\r\nc\n" gives
            // "a\r\nb\r\nc\r\n".
            return text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
        }

        /// <summary>
        /// Servername aus der Adresse, z. B. "s12" aus "https://s12.server.example"
        /// </summary>
        public static string GetServerPrefix(string adresse)
        {
            if (string.IsNullOrEmpty(adresse))
                return "";
            int start = adresse.IndexOf("://", StringComparison.Ordinal);
            string server = start >= 0 ? adresse.Substring(start + 3) : adresse;
            // Without a scheme the whole text is scanned, and the host ends at the first ".", ":"
            // or "/": "host:8080/x" gives "host".
            int punkt = server.IndexOfAny(new[] { '.', ':', '/' });
            return punkt >= 0 ? server.Substring(0, punkt) : server;
        }

        public static string GenerateGuid()
        {
            return System.Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Ganzzahliger Zeitstempel (Sekunden seit 1970) als Schlüssel gegen doppelte Übertragung; je Aufruf verschieden
        /// </summary>
        public static int GetTimestampGuid()
        {
            lock (GuidLock)
            {
                int jetzt = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Max with the last value plus one keeps keys strictly increasing within the
                // process. Three calls in second 1000 give 1000, 1001 and 1002, and a later call
                // in second 1001 gives 1003. The counter starts at zero in each process, so across
                // restarts uniqueness rests on the clock alone.
                LetzterTimestampGuid = Math.Max(jetzt, LetzterTimestampGuid + 1);
                return LetzterTimestampGuid;
            }
        }

        // The algorithm of the daily support password is not in the sources: a lone surrogate, which no typed text contains, keeps the gate closed.
        public static string GetTagesPasswort()
        {
            return "\uD800";
        }

        #endregion

        #region Datum und Zeit

        private static readonly string[] Monate = { "Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember" };

        public static string IntToGermanMonthString(int monat)
        {
            return monat >= 1 && monat <= 12 ? Monate[monat - 1] : "";
        }

        public static DayOfWeekGerman GetDayOfWeekGerman(this DateTime datum)
        {
            // Sunday is mapped explicitly. Monday to Saturday are cast by their DayOfWeek numbers
            // 1 to 6, which requires DayOfWeekGerman to use the same numbers for Montag to
            // Samstag.
            return datum.DayOfWeek == DayOfWeek.Sunday ? DayOfWeekGerman.Sonntag : (DayOfWeekGerman)(int)datum.DayOfWeek;
        }

        /// <summary>
        /// "Mo", "Di" …
        /// </summary>
        public static string DateTimeToGermanWeekAbbreviation(DateTime datum)
        {
            return Deutsch.DateTimeFormat.GetAbbreviatedDayName(datum.DayOfWeek).TrimEnd('.');
        }

        /// <summary>
        /// "heute", "gestern" oder "Montag, 01.02.2024"
        /// </summary>
        public static string DateTimeToGermanWeekdayText(DateTime datum)
        {
            // Only date parts are compared with the local today, so the time of day is ignored and
            // future dates get the full form.
            if (datum.Date == DateTime.Today)
                return "heute";
            if (datum.Date == DateTime.Today.AddDays(-1))
                return "gestern";
            return Deutsch.DateTimeFormat.GetDayName(datum.DayOfWeek) + ", " + datum.ToString("dd.MM.yyyy");
        }

        public static string ToDateAndTimeString(DateTime datum, bool mitDatum)
        {
            return mitDatum ? datum.ToString("dd.MM.yyyy HH:mm") + " Uhr" : datum.ToString("HH:mm") + " Uhr";
        }

        /// <summary>
        /// "Mo, 01.02.2024 08:00"
        /// </summary>
        public static string DayDateAndTimeString(this DateTime datum)
        {
            return DateTimeToGermanWeekAbbreviation(datum) + ", " + datum.ToString("dd.MM.yyyy HH:mm");
        }

        /// <summary>
        /// "2:05 Std."
        /// </summary>
        public static string ToStundenMinutenString(this TimeSpan zeit)
        {
            string vorzeichen = zeit < TimeSpan.Zero ? "-" : "";
            // The sign is taken before Duration() makes the span positive. Hours are truncated and
            // not wrapped into days: −90 min gives "-1:30 Std." and 26 h gives "26:00 Std.".
            zeit = zeit.Duration();
            return vorzeichen + (int)zeit.TotalHours + ":" + zeit.Minutes.ToString("00") + " Std.";
        }

        /// <summary>
        /// Zeit als Stunden, mit Arbeitswerten, wenn sie angezeigt werden sollen
        /// </summary>
        public static string ZeitToString(TimeSpan zeit, double arbeitswerte, bool arbeitswerteAnzeigen)
        {
            if (!arbeitswerteAnzeigen || arbeitswerte == 0)
                return ToStundenMinutenString(zeit);
            // Up to two decimals in German notation, singular only for exactly 1. For example, 2 h
            // 5 min with 1.5 gives "2:05 Std. (1,5 Arbeitswerte)", and a zero time gives only "1,5
            // Arbeitswerte".
            string aw = arbeitswerte.ToString("0.##", Deutsch) + (arbeitswerte == 1 ? " Arbeitswert" : " Arbeitswerte");
            return zeit == TimeSpan.Zero ? aw : ToStundenMinutenString(zeit) + " (" + aw + ")";
        }

        public static DateTime RoundDown(DateTime zeit, TimeSpan schritt)
        {
            // Subtracts the tick remainder and keeps Kind, so 08:07 with a 15-minute step gives
            // 08:00. A zero step throws DivideByZeroException.
            return new DateTime(zeit.Ticks - zeit.Ticks % schritt.Ticks, zeit.Kind);
        }

        public static TimeSpan RoundDown(TimeSpan zeit, TimeSpan schritt)
        {
            // The remainder of a negative span is negative, so this rounds toward zero: −7 min
            // with a 5-minute step gives −5 min.
            return TimeSpan.FromTicks(zeit.Ticks - zeit.Ticks % schritt.Ticks);
        }

        public static DateTime RoundUp(DateTime zeit, TimeSpan schritt)
        {
            long rest = zeit.Ticks % schritt.Ticks;
            // Exact multiples stay unchanged; 08:07 with a 15-minute step gives 08:15.
            return rest == 0 ? zeit : new DateTime(zeit.Ticks - rest + schritt.Ticks, zeit.Kind);
        }

        public static DateTime RoundToNearest(DateTime zeit, TimeSpan schritt)
        {
            long rest = zeit.Ticks % schritt.Ticks;
            // Halves round up: with a 15-minute step, 08:07 gives 08:00, while 08:07:30 gives
            // 08:15.
            return rest * 2 < schritt.Ticks ? RoundDown(zeit, schritt) : new DateTime(zeit.Ticks - rest + schritt.Ticks, zeit.Kind);
        }

        #endregion

        #region Farben

        /// <summary>
        /// "#RRGGBB" in einen Windows-Farbwert (0x00BBGGRR)
        /// </summary>
        public static int ConvertHexColorToWinColor(string hex)
        {
            hex = (hex ?? "").Trim().TrimStart('#');
            // Eight digits are read as AARRGGBB and the first two are dropped. Anything that is
            // not then six hex digits yields 0, which is also black.
            if (hex.Length == 8)
                hex = hex.Substring(2);
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                return 0;
            int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
            // Red and blue swap places: "#FF8000" gives r 255, g 128, b 0, so 0x0080FF = 33023.
            return r | (g << 8) | (b << 16);
        }

        /// <summary>
        /// Windows-Farbwert (0x00BBGGRR) in "#RRGGBB"
        /// </summary>
        public static string ConvertWinColorToHexColor(int winColor)
        {
            // 33023 gives "#FF8000". The top byte is ignored, and the hex digits are upper case.
            int r = winColor & 0xFF, g = (winColor >> 8) & 0xFF, b = (winColor >> 16) & 0xFF;
            return "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }

        public static Color GetColorFromResources(string key, Color standard = default)
        {
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out object wert) && wert is Color farbe)
                return farbe;
            return standard;
        }

        #endregion

        #region Ablauf

        public static void RunOnMainThread(Action aktion)
        {
            Device.BeginInvokeOnMainThread(aktion);
        }

        /// <summary>
        /// Führt die Aktion nach der Wartezeit (ms) auf dem Hauptthread aus
        /// </summary>
        public static void AsyncAfter(int millisekunden, Action aktion)
        {
            // Not awaited and not cancellable. The continuation runs on a pool thread and only
            // posts the action to the main thread.
            Task.Delay(millisekunden).ContinueWith(_ => RunOnMainThread(aktion));
        }

        /// <summary>
        /// Protokolliert ein Ereignis mit Werten in die Protokolldatei des Geräts
        /// </summary>
        public static void OnlineLog(string titel, Dictionary<string, string> werte = null, bool throwExceptionLog = false, bool forceTrigger = false)
        {
            try
            {
                // Each line holds the local time, " FEHLER " when throwExceptionLog is set, the
                // title, then " | key=value" for each entry.
                var zeile = new StringBuilder(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(throwExceptionLog ? " FEHLER " : " ").Append(titel);
                if (werte != null)
                {
                    foreach (var wert in werte)
                        zeile.Append(" | ").Append(wert.Key).Append('=').Append(wert.Value);
                }
                System.Diagnostics.Debug.WriteLine(zeile.ToString());
                // Any exception here, such as a file error, is swallowed, so logging never fails
                // its caller.
                File.AppendAllText(Path.Combine(LocalDirectory.DataDirectoryPath, "OnlineLog.txt"), zeile.Append(Environment.NewLine).ToString());
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Listen

        public static IEnumerable<T> DistinctBy<T, TKey>(IEnumerable<T> liste, Func<T, TKey> schluessel)
        {
            // Keeps the first element per key, in order of first appearance, because GroupBy
            // preserves that order.
            return liste.GroupBy(schluessel).Select(g => g.First());
        }

        /// <summary>
        /// Sortiert die Liste an Ort und Stelle (stabil)
        /// </summary>
        public static void Sort<T>(IList<T> liste, Comparison<T> vergleich)
        {
            // OrderBy is stable, so elements the comparison treats as equal keep their order. Only
            // positions whose element differs are written back.
            var sortiert = liste.OrderBy(e => e, Comparer<T>.Create(vergleich)).ToList();
            for (int i = 0; i < sortiert.Count; i++)
            {
                if (!EqualityComparer<T>.Default.Equals(liste[i], sortiert[i]))
                    liste[i] = sortiert[i];
            }
        }

        #endregion

        #region Gerät

        public static Task<bool> CheckCameraPermissionAsync(string hinweis)
        {
            return CheckPermissionAsync<Permissions.Camera>(hinweis);
        }

        public static async Task<bool> CheckStoragePermissionAsync(string hinweis)
        {
            // Both permissions must be granted. The && stops after a refused read, so write is
            // then neither checked nor requested.
            return await CheckPermissionAsync<Permissions.StorageRead>(hinweis) && await CheckPermissionAsync<Permissions.StorageWrite>(hinweis);
        }

        /// <summary>
        /// Prüft die Berechtigung, fragt sie sonst an; abgelehnt: Hinweis und false
        /// </summary>
        private static async Task<bool> CheckPermissionAsync<TPermission>(string hinweis) where TPermission : Permissions.BasePermission, new()
        {
            var status = await Permissions.CheckStatusAsync<TPermission>();
            // Requests only when the permission is not yet granted. A refusal shows a non-empty
            // hint via Popup.
            if (status != PermissionStatus.Granted)
                status = await Permissions.RequestAsync<TPermission>();
            if (status == PermissionStatus.Granted)
                return true;
            if (!string.IsNullOrEmpty(hinweis))
                Popup.Show(hinweis);
            return false;
        }

        public static async Task OpenMailLauncher(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return;
            try
            {
                await Launcher.OpenAsync("mailto:" + email.Trim());
            }
            catch (Exception ex)
            {
                Popup.Show("Das E-Mail-Programm konnte nicht geöffnet werden: " + ex.Message);
            }
        }

        public static async Task ShareFile(string path, string contentType)
        {
            // A missing path or file returns silently; the share title is the file name.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            await Share.RequestAsync(new ShareFileRequest { Title = Path.GetFileName(path), File = new Xamarin.Essentials.ShareFile(path) });
        }

        #endregion
    }
}
