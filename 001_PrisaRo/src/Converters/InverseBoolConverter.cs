/*
 * Negates a bound boolean in both directions; a null or non-bool value throws at the cast.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrisaRo.Converters
{
  public class InverseBoolConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(bool)value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(bool)value;
  }
}
