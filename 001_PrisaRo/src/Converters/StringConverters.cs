/*
 * String-producing converters for display: they flatten line breaks, trim, join sequences, write
 * numbers with a decimal comma and turn a maintenance interval kind into a unit text. Null input
 * yields an empty string throughout, so labels never receive null. Only StringTrimConverter and
 * DoubleToStringConverter support ConvertBack; the rest throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace PrisaRo.Converters
{
  /// <summary>
  /// Zeilenumbrüche werden zu Leerzeichen (einzeilige Anzeige)
  /// </summary>
  public class StringWithoutNewLiner : IValueConverter
  {
    /// <summary>
    /// "\r\n" is replaced first so a Windows line break becomes one space, not two: "a\r\nb" gives
    /// "a b".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      => value?.ToString().Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ') ?? "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class StringTrimConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value?.ToString().Trim() ?? "";

    /// <summary>
    /// Passes the edited text back unchanged, so trimming applies only to what is shown.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value;
  }

  public class ObjectToStringConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value?.ToString() ?? "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  /// <summary>
  /// Zahl mit Dezimalkomma, höchstens zwei Nachkommastellen
  /// </summary>
  public class DoubleToStringConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      => value == null ? "" : System.Convert.ToDouble(value).ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');

    /// <summary>
    /// Accepts comma or point as separator: "2,5" becomes "2.5" and parses as 2.5; empty or
    /// unparsable text gives 0 instead of failing the binding.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      => double.TryParse(value?.ToString().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double zahl) ? zahl : 0d;
  }

  public class IEnumerableToNewlineSeparatedStringConverter : IValueConverter
  {
    /// <summary>
    /// Elements are printed with ToString; a string is itself IEnumerable, so "ab" would appear as
    /// its characters on separate lines.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      => value is IEnumerable liste ? string.Join(Environment.NewLine, liste.Cast<object>()) : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class IEnumerableToCommaSeparatedStringConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      => value is IEnumerable liste ? string.Join(", ", liste.Cast<object>()) : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  /// <summary>
  /// Terminart eines Wartungstermins als Einheit hinter der Periode ("alle 3 Monate"), sonst in Klammern
  /// </summary>
  public class TerminartToPeriodetextConverter : IValueConverter
  {
    /// <summary>
    /// The first matching entry wins, so the multi-letter prefixes precede the single letters. Each
    /// text begins with a space because it is appended after the period number.
    /// </summary>
    static readonly (string Anfang, string Text)[] Einheiten =
    {
      ("min", " Minuten"), ("std", " Stunden"), ("stu", " Stunden"), ("tag", " Tage"), ("t", " Tage"),
      ("woch", " Wochen"), ("w", " Wochen"), ("mon", " Monate"), ("m", " Monate"), ("jahr", " Jahre"), ("j", " Jahre")
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      string terminart = value?.ToString().Trim() ?? "";
      if (terminart == "")
        return "";
      string klein = terminart.ToLowerInvariant();
      foreach (var einheit in Einheiten)
        if (einheit.Anfang.Length == 1 ? klein == einheit.Anfang : klein.StartsWith(einheit.Anfang))
          return einheit.Text;
      return " (" + terminart + ")";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }
}
