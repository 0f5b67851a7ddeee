/*
 * Image button with a transparent background that shows DisabledSource while disabled and returns
 * to the last normal image when enabled again. OnPropertyChanged records each normal Source and
 * reacts to IsEnabled, and UpdateSource does the swap in both directions.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Bild-Knopf der App: wie Xamarin.Forms.ImageButton, ohne Hintergrund, mit eigenem Bild im deaktivierten Zustand
    /// </summary>
    public class ImageButton : Xamarin.Forms.ImageButton
    {
        public static readonly BindableProperty DisabledSourceProperty =
            BindableProperty.Create(nameof(DisabledSource), typeof(ImageSource), typeof(ImageButton), null, propertyChanged: (b, o, n) => ((ImageButton)b).UpdateSource());

        public ImageSource DisabledSource { get => (ImageSource)GetValue(DisabledSourceProperty); set => SetValue(DisabledSourceProperty, value); }

        /// <summary>
        /// Last Source that was assigned and was not the disabled image; it is restored on enable.
        /// </summary>
        ImageSource enabledSource;

        public ImageButton()
        {
            BackgroundColor = Color.Transparent;
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == IsEnabledProperty.PropertyName)
                UpdateSource();
            else if (propertyName == SourceProperty.PropertyName && Source != DisabledSource)
                enabledSource = Source;
        }

        void UpdateSource()
        {
            if (!IsEnabled && DisabledSource != null)
                Source = DisabledSource;
            else if (enabledSource != null)
                Source = enabledSource;
        }
    }
}
