/*
 * Turns bound values into bool results for XAML bindings such as IsVisible or IsEnabled. Every
 * ConvertBack throws NotSupportedException, so these converters work only in one-way bindings.
 * Null is mapped per type: the numeric converters read it as 0, the collection converters as
 * empty, and the type-tested ones (TimeSpan, DateTime, checklist kind) as a non-match.
 */
using System;
using System.Collections;
using System.Globalization;
using PrisaRo.Data;
using Xamarin.Forms;

namespace PrisaRo.Converters
{
  public class StringNotNullOrEmptyBoolConverter : IValueConverter
  {
    /// <summary>
    /// Any object is judged by its ToString text, so a bound number 0 gives "0" and therefore true;
    /// only null or a zero-length text gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !string.IsNullOrEmpty(value?.ToString());

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  /// <summary>
  /// Exact negation of StringNotNullOrEmptyBoolConverter; whitespace such as " " counts as not
  /// empty and gives false.
  /// </summary>
  public class StringIsEmptyBoolConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => string.IsNullOrEmpty(value?.ToString());

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class ObjectNotNullBoolConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value != null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class ObjectNullBoolConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value == null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class IntIsZeroConverter : IValueConverter
  {
    /// <summary>
    /// Convert.ToInt64 accepts any numeric type and bool (true is 1) but throws FormatException for
    /// non-numeric text; fractional values are rounded first, so 0.4 becomes 0 and gives true here.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => System.Convert.ToInt64(value ?? 0) == 0;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class IntNotZeroConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => System.Convert.ToInt64(value ?? 0) != 0;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class IntGreaterZeroBoolConverter : IValueConverter
  {
    /// <summary>
    /// With the same rounding, 0.6 becomes 1 and counts as greater than zero, while negative values
    /// give false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => System.Convert.ToInt64(value ?? 0) > 0;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class IntGreaterOneBoolConverter : IValueConverter
  {
    /// <summary>
    /// True from 2 upwards, e.g. a list count of 2; 1, 0 and null give false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => System.Convert.ToInt64(value ?? 0) > 1;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class IntEqualsOneBoolConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => System.Convert.ToInt64(value ?? 0) == 1;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class CollectionHasEntrysConverter : IValueConverter
  {
    /// <summary>
    /// Only the first element is requested, so a lazy sequence is not walked to its end; a string
    /// is IEnumerable too, so a non-empty string counts as having entries. Null and non-enumerable
    /// values give false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is IEnumerable liste && liste.GetEnumerator().MoveNext();

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class CollectionNullOrEmptyBoolConverter : IValueConverter
  {
    /// <summary>
    /// Exact negation of CollectionHasEntrysConverter: null, non-enumerable values and empty
    /// sequences all give true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is IEnumerable liste && liste.GetEnumerator().MoveNext());

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class TimeSpanGreaterZeroBoolConverter : IValueConverter
  {
    /// <summary>
    /// Negative durations and TimeSpan.Zero give false, as does any value that is not a TimeSpan.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is TimeSpan zeit && zeit > TimeSpan.Zero;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class DateTimeNotNullOrDefaultConverter : IValueConverter
  {
    /// <summary>
    /// default(DateTime) is 01.01.0001 00:00, the value an unset DateTime holds; only that exact
    /// value and non-DateTime values such as null give false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is DateTime datum && datum != default;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  /// <summary>
  /// true, wenn der Eintrag nicht zur KD-Abschlussliste gehört
  /// </summary>
  public class NotKdAbschlussConverter : IValueConverter
  {
    /// <summary>
    /// The match is negated, so null or a value of another type also gives true; only KDABSCHLUSS
    /// yields false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is KDCheck.ChecklisteArt art && art == KDCheck.ChecklisteArt.KDABSCHLUSS);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }
}
