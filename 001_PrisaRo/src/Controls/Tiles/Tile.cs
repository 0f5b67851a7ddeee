/*
 * Frames any content and can make the whole frame tappable. The control template builds the frame
 * and a content presenter, then applies the look once; afterwards each look-related property, the
 * command and IsEnabled call UpdateFrame again. A tap gesture is attached only while a command is
 * set, and a tap runs the command only when the tile is enabled and the command can execute.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Forms;

namespace PrisaRo.Controls
{
    /// <summary>
    /// Kachel: Inhalt in einem Rahmen; mit Command ist die ganze Kachel antippbar
    /// </summary>
    public class Tile : ContentView
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(Tile), null, propertyChanged: (b, o, n) => ((Tile)b).UpdateTap());
        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(Tile));
        public static readonly BindableProperty ContentPaddingProperty =
            BindableProperty.Create(nameof(ContentPadding), typeof(Thickness), typeof(Tile), new Thickness(0, 4, 0, 4), propertyChanged: UpdateFrame);
        public static readonly BindableProperty CornerRadiusProperty =
            BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(Tile), 5f, propertyChanged: UpdateFrame);
        /// <summary>
        /// Negative means unset, and CornerRadius is used instead.
        /// </summary>
        public static readonly BindableProperty TopTileRadiusProperty =
            BindableProperty.Create(nameof(TopTileRadius), typeof(float), typeof(Tile), -1f, propertyChanged: UpdateFrame);
        public static readonly BindableProperty WithoutTopTileRadiusProperty =
            BindableProperty.Create(nameof(WithoutTopTileRadius), typeof(bool), typeof(Tile), false, propertyChanged: UpdateFrame);
        public static readonly BindableProperty WithoutBottomTileRadiusProperty =
            BindableProperty.Create(nameof(WithoutBottomTileRadius), typeof(bool), typeof(Tile), false, propertyChanged: UpdateFrame);
        public static readonly BindableProperty HideBottomBorderProperty =
            BindableProperty.Create(nameof(HideBottomBorder), typeof(bool), typeof(Tile), false, propertyChanged: UpdateFrame);

        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public Thickness ContentPadding { get => (Thickness)GetValue(ContentPaddingProperty); set => SetValue(ContentPaddingProperty, value); }
        public float CornerRadius { get => (float)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public float TopTileRadius { get => (float)GetValue(TopTileRadiusProperty); set => SetValue(TopTileRadiusProperty, value); }
        public bool WithoutTopTileRadius { get => (bool)GetValue(WithoutTopTileRadiusProperty); set => SetValue(WithoutTopTileRadiusProperty, value); }
        public bool WithoutBottomTileRadius { get => (bool)GetValue(WithoutBottomTileRadiusProperty); set => SetValue(WithoutBottomTileRadiusProperty, value); }
        public bool HideBottomBorder { get => (bool)GetValue(HideBottomBorderProperty); set => SetValue(HideBottomBorderProperty, value); }

        /// <summary>
        /// Raised right before the command executes, and only on taps that will execute it.
        /// </summary>
        public event EventHandler<EventArgs> Tapped;

        readonly TapGestureRecognizer tap = new TapGestureRecognizer();
        /// <summary>
        /// Frame and presenter stay null until the template is built, so UpdateFrame returns early
        /// until then.
        /// </summary>
        Frame frame;
        ContentPresenter presenter;

        public Tile()
        {
            Margin = new Thickness(0, 0, 0, 10);
            // One recognizer for the tile's lifetime; UpdateTap adds and removes this same
            // instance.
            tap.Tapped += OnTapped;
            ControlTemplate = new ControlTemplate(() =>
            {
                presenter = new ContentPresenter { Margin = new Thickness(8, 2, 6, 2) };
                frame = new Frame { Padding = 0, HasShadow = false, VerticalOptions = LayoutOptions.FillAndExpand, Content = CreateFrameContent(presenter) };
                frame.SetDynamicResource(BackgroundColorProperty, "BackgroundColorFrame");
                // Property changes before this point were ignored by UpdateFrame, so the look is
                // applied here once with the current values.
                UpdateFrame(this, null, null);
                return frame;
            });
        }

        /// <summary>
        /// Was im Rahmen steht; abgeleitete Kacheln ergänzen Bilder neben dem Inhalt
        /// </summary>
        protected virtual View CreateFrameContent(ContentPresenter contentPresenter) => contentPresenter;

        static void UpdateFrame(BindableObject bindable, object oldValue, object newValue)
        {
            var tile = (Tile)bindable;
            if (tile.frame == null)
                return;
            tile.presenter.Padding = tile.ContentPadding;
            // Both Without flags give square corners; otherwise TopTileRadius wins when set and
            // not suppressed, else CornerRadius. Examples with the defaults 5 and -1: nothing set
            // gives 5; TopTileRadius 8 gives 8; WithoutTopTileRadius alone gives 5; both flags
            // give 0. WithoutBottomTileRadius alone changes nothing, and the frame has a single
            // radius for all corners.
            tile.frame.CornerRadius = tile.WithoutTopTileRadius && tile.WithoutBottomTileRadius ? 0
                : !tile.WithoutTopTileRadius && tile.TopTileRadius >= 0 ? tile.TopTileRadius : tile.CornerRadius;
            // die untere Linie verschwindet unter der folgenden Kachel
            tile.frame.Margin = new Thickness(0, 2, 0, tile.HideBottomBorder ? -1 : 0);
            // Border color key: disabled takes precedence, then interactive when a command is set,
            // else display.
            tile.frame.SetDynamicResource(Frame.BorderColorProperty, !tile.IsEnabled ? "BorderColorDisabledFrame"
                : tile.Command != null ? "BorderColorInteractiveFrame" : "BorderColorDisplayFrame");
        }

        void UpdateTap()
        {
            // The Contains check keeps repeated command changes from adding the recognizer twice.
            if (Command != null && !GestureRecognizers.Contains(tap))
                GestureRecognizers.Add(tap);
            else if (Command == null)
                GestureRecognizers.Remove(tap);
            // The border color depends on whether a command is set.
            UpdateFrame(this, null, null);
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // IsEnabled changes the border color.
            if (propertyName == IsEnabledProperty.PropertyName)
                UpdateFrame(this, null, null);
        }

        void OnTapped(object sender, EventArgs e)
        {
            // The checks repeat the command's own rules, so a tap on a disabled tile or with a
            // refusing command raises neither Tapped nor Execute.
            if (!IsEnabled || Command == null || !Command.CanExecute(CommandParameter))
                return;
            Tapped?.Invoke(this, e);
            Command.Execute(CommandParameter);
        }
    }
}
