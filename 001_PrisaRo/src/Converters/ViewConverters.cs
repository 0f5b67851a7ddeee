/*
 * Maps bound values to view properties: an image source for favourites, font attributes, and
 * HeightRequest values that collapse a view or let it size itself, plus a trigger action that
 * switches visual states.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace PrisaRo.Converters
{
  /// <summary>
  /// Favorit (1 bzw. true) zeigt den Favoriten-Stern, sonst kein Bild
  /// </summary>
  public class FavoritToImageSourceConverter : IValueConverter
  {
    /// <summary>
    /// Bools are used directly; any other value is read as a number, so 1 or 2 shows the star while
    /// null, 0 or negatives show nothing. Non-numeric text makes Convert.ToInt64 throw.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      => (value is bool favorit ? favorit : System.Convert.ToInt64(value ?? 0) > 0) ? ImageSource.FromFile("favoriten_selected.png") : null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  public class BoolToBoldConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool fett && fett ? FontAttributes.Bold : FontAttributes.None;

    /// <summary>
    /// Returns true whenever the Bold flag is set, even when combined with Italic.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is FontAttributes attribute && attribute.HasFlag(FontAttributes.Bold);
  }

  /// <summary>
  /// HeightRequest: leerer Text 0, sonst automatisch (-1)
  /// </summary>
  public class StringEmptyHeightAutoOr0Converter : IValueConverter
  {
    /// <summary>
    /// -1 is the HeightRequest value Xamarin.Forms treats as unset, so the view measures itself; 0
    /// collapses it.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => string.IsNullOrEmpty(value?.ToString()) ? 0d : -1d;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  /// <summary>
  /// Same behaviour under a second name.
  /// </summary>
  public class StringEmptyHeightConverter : StringEmptyHeightAutoOr0Converter
  {
  }

  /// <summary>
  /// HeightRequest: true automatisch (-1), false 0
  /// </summary>
  public class BoolHeightAutoOr0Converter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool sichtbar && sichtbar ? -1d : 0d;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }

  /// <summary>
  /// Trigger-Aktion: setzt das Element in den genannten VisualState
  /// </summary>
  public class SetAnimationStateAction : TriggerAction<VisualElement>
  {
    public string VisualState { get; set; }

    /// <summary>
    /// Nothing changes unless the element defines a VisualStateGroup containing a state with this
    /// name.
    /// </summary>
    protected override void Invoke(VisualElement sender) => VisualStateManager.GoToState(sender, VisualState);
  }
}
