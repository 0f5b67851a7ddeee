/*
 * Combines converters: a chain that feeds each result into the next, and two multi-value
 * converters that reduce several bound bools to one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace PrisaRo.Converters
{
  /// <summary>
  /// Kette von Convertern: das Ergebnis des einen ist der Wert des nächsten (in XAML als Kind-Elemente)
  /// </summary>
  public class ValueConverterGroup : List<IValueConverter>, IValueConverter
  {
    /// <summary>
    /// Aggregate starts from the bound value and passes each output on in list order; every
    /// converter gets the same targetType and parameter, and an empty group returns the value
    /// unchanged.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      => this.Aggregate(value, (wert, converter) => converter.Convert(wert, targetType, parameter, culture));

    /// <summary>
    /// Runs in the opposite order so that the last converter reverses its step first.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      => Enumerable.Reverse(this).Aggregate(value, (wert, converter) => converter.ConvertBack(wert, targetType, parameter, culture));
  }

  public class AllTrueMultiConverter : IMultiValueConverter
  {
    /// <summary>
    /// Entries that are not true bools, such as null from an unresolved binding, count as false; an
    /// empty array gives true because All holds when there are no elements.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => values != null && values.All(v => v is bool b && b);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class OrTrueMultiConverter : IMultiValueConverter
  {
    /// <summary>
    /// Null or empty input gives false.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => values != null && values.Any(v => v is bool b && b);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }
}
