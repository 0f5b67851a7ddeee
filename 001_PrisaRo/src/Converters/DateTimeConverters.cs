/*
 * Formats dates, times and durations into display strings with fixed German patterns, independent
 * of the culture passed in by the binding. Every converter returns an empty string when the value
 * has the wrong type, including null, so a missing value shows as a blank field. Some patterns are
 * built here, others come from Tools or extension methods; ConvertBack always throws, so the
 * bindings must be one-way.
 */
using System;
using System.Globalization;
using PrisaRo.Data;
using Xamarin.Forms;

namespace PrisaRo.Converters
{
  /// <summary>
  /// "01.02.2024"
  /// </summary>
  public class DateTimeToDateStringConverter : IValueConverter
  {
    /// <summary>
    /// The dots in the pattern are literal, so 5 March 2024 always gives 05.03.2024.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is DateTime datum ? datum.ToString("dd.MM.yyyy") : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  /// <summary>
  /// "08:00"
  /// </summary>
  public class DateTimeToTimeStringConverter : IValueConverter
  {
    /// <summary>
    /// In a DateTime custom format ":" stands for the current culture's time separator, and HH is
    /// the 24-hour clock, e.g. 14:05.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is DateTime datum ? datum.ToString("HH:mm") : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  /// <summary>
  /// "01.02.2024 08:00 Uhr"
  /// </summary>
  public class DateTimeToDateAndTimeStringConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is DateTime datum ? Tools.ToDateAndTimeString(datum, true) : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  /// <summary>
  /// "Mo, 01.02.2024 08:00"
  /// </summary>
  public class DateTimeToDayDateAndTimeStringConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is DateTime datum ? datum.DayDateAndTimeString() : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  /// <summary>
  /// "heute", "gestern" oder "Montag, 01.02.2024"
  /// </summary>
  public class DateTimeToDayString : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is DateTime datum ? Tools.DateTimeToGermanWeekdayText(datum) : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  /// <summary>
  /// Dauer: "2:05 Std."
  /// </summary>
  public class TimeSpanToStringConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is TimeSpan zeit ? zeit.ToStundenMinutenString() : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  /// <summary>
  /// Uhrzeit: "08:00 Uhr"
  /// </summary>
  public class TimeSpanToUhrzeitStringConverter : IValueConverter
  {
    /// <summary>
    /// TimeSpan custom formats need the colon escaped as \:; hh is the hours part, so 8 hours 5
    /// minutes gives 08:05 Uhr.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is TimeSpan zeit ? zeit.ToString(@"hh\:mm") + " Uhr" : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  /// <summary>
  /// Stunden mit Dezimalkomma: "2,5"
  /// </summary>
  public class TimeSpanToHoursStringConverter : IValueConverter
  {
    /// <summary>
    /// TotalHours is rounded to two places, printed with the invariant point, and the point then
    /// becomes a comma: 2:30 gives 2.5 and then 2,5, 1:20 gives 1.333 rounded to 1.33 and then
    /// 1,33, and a whole 3:00 gives 3 with no decimal part.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      => value is TimeSpan zeit ? Math.Round(zeit.TotalHours, 2).ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',') : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }
}
