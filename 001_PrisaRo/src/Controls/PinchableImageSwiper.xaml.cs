/*
 * A zoomable image view that scales and moves its Content in response to pinch, double-tap, pan
 * and scroll input, and uses left and right swipe commands while not zoomed. CurrentScale is the
 * shared state: its setter swaps the pan recognizer for the swipe recognizers when the scale
 * crosses 1, applies Content.Scale and raises the arrow-visibility changes. After an image loads,
 * InitialRenderedImageSize records its fitted size, and CapTranslation uses it to keep the scaled
 * image's edges from moving inside the view. XOffset and YOffset hold the translation committed
 * when a pinch or pan completes, and the next gesture adds its movement to them.
 */
using System;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo;
using PrisaRo.Dependencies;
using FFImageLoading.Cache;
using FFImageLoading.Forms;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PinchableImageSwiper : ContentView
    {
        /// <summary>
        /// A double tap switches between MIN_SCALE and MAX_SCALE.
        /// </summary>
        TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
        PinchGestureRecognizer pinchGesture = new PinchGestureRecognizer();
        /// <summary>
        /// Each swipe recognizer passes its direction string as the command parameter, and both are
        /// attached only while the view is not zoomed in.
        /// </summary>
        SwipeGestureRecognizer leftSwipeGestureRecognizer = new SwipeGestureRecognizer { Direction = SwipeDirection.Left, CommandParameter = "Left" };
        SwipeGestureRecognizer rightSwipeGestureRecognizer = new SwipeGestureRecognizer { Direction = SwipeDirection.Right, CommandParameter = "Right" };
        /// <summary>
        /// The pan recognizer is attached only while zoomed in; the CurrentScale setter adds and
        /// removes it.
        /// </summary>
        PanGestureRecognizer panGesture = new PanGestureRecognizer();

        private const double MIN_SCALE = 1;
        private const double MAX_SCALE = 4;

        public (double, double) ActualImageSize = (0, 0);
        /// <summary>
        /// This is the image size when fitted into Content at scale 1. It stays (0, 0) until a load
        /// reports a positive size, and while it is zero CapTranslation pins both translations to
        /// 0.
        /// </summary>
        public (double, double) InitialRenderedImageSize = (0, 0);

        private double _CurrentScale = 1;

        public PinchableImageSwiper()
        {
            InitializeComponent();

            pinchGesture.PinchUpdated += PinchGesture_PinchUpdated;
            panGesture.PanUpdated += PanGesture_OnPanUpdated; ;
            tapGestureRecognizer.Tapped += TapGestureRecognizerOnTapped;
            GestureRecognizers.Add(pinchGesture);

            // Both recognizers bind to the same "SwipeCommand" path, so one command handles both
            // directions and tells them apart by CommandParameter.
            leftSwipeGestureRecognizer.SetBinding(SwipeGestureRecognizer.CommandProperty, "SwipeCommand");
            rightSwipeGestureRecognizer.SetBinding(SwipeGestureRecognizer.CommandProperty, "SwipeCommand");
            GestureRecognizers.Add(leftSwipeGestureRecognizer);
            GestureRecognizers.Add(rightSwipeGestureRecognizer);

            GestureRecognizers.Add(tapGestureRecognizer);
            // On a fresh view ZoomedIn is false, so this call leaves the recognizers alone and
            // only clears the offsets and sets Content.Scale to 1.
            CurrentScale = 1;

            ImageView.Success += (sender, e) =>
            {
                // The handler reads Content sizes and may scroll, so the work is posted to the
                // main thread.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    ActualImageSize = (e.ImageInformation.OriginalWidth, e.ImageInformation.OriginalHeight);

                    // The fitted size is found with aspect-fit scaling. For example, Content
                    // 400x800 and an image 1000x1000 give ratios 0.4 and 0.8; the smaller, 0.4,
                    // yields 400x400.
                    var originalImageSize = DependencyService.Get<ImageTools>().GetImageSize(e.ImageInformation.FilePath);
                    if (originalImageSize.Width > 0 && originalImageSize.Height > 0)
                    {
                        var widthRatio = this.Content.Width / originalImageSize.Width;
                        var heightRatio = Content.Height / originalImageSize.Height;
                        var min = Math.Min(widthRatio, heightRatio);

                        var renderedImageWidth = originalImageSize.Width * min;
                        var renderedImageHeight = originalImageSize.Height * min;
                        InitialRenderedImageSize = (renderedImageWidth, renderedImageHeight);
                    }

                    if (Device.RuntimePlatform == Device.UWP)
                    {
                        // The scroll view is parked at a vertical offset of 50000 so that wheel
                        // scrolling has room in both directions; PinchScrollView_Scrolled turns
                        // that movement into zoom.
                        PinchScrollView.ScrollToAsync(0, 50000, false);
                    }
                });
            };
        }

        /// <summary>
        /// The CurrentScale setter is the only code here that changes ZoomedIn, and the flag
        /// records which set of recognizers is currently attached.
        /// </summary>
        public bool ZoomedIn { get; set; } = false;
        /// <summary>
        /// This is the scale captured at pinch start, and it weights every Running update of that
        /// pinch.
        /// </summary>
        public double startScale { get; set; }

        public static readonly BindableProperty SwipeCommandProperty =
            BindableProperty.Create(
                propertyName: "SwipeCommand",
                returnType: typeof(ICommand),
                declaringType: typeof(PinchableImageSwiper),
                defaultValue: default(ICommand));

        /// <summary>
        /// This property binds two-way by default; the code in this class does not read it.
        /// </summary>
        public static readonly BindableProperty IsSwipingExecutingProperty =
            BindableProperty.Create(
                propertyName: "IsSwipingExecuting",
                returnType: typeof(bool),
                declaringType: typeof(PinchableImageSwiper),
                defaultValue: false,
                defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty CountProperty =
            BindableProperty.Create(
                propertyName: "Count",
                returnType: typeof(int),
                declaringType: typeof(PinchableImageSwiper),
                defaultValue: 0);

        /// <summary>
        /// The default of -1 hides the left arrow; the binding is two-way.
        /// </summary>
        public static readonly BindableProperty PositionProperty =
            BindableProperty.Create(
                propertyName: "Position",
                returnType: typeof(int),
                declaringType: typeof(PinchableImageSwiper),
                defaultValue: -1,
                defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create(
                propertyName: "ImageSource",
                returnType: typeof(ImageSource),
                declaringType: typeof(PinchableImageSwiper),
                defaultValue: null);

        public static readonly BindableProperty ThumbnailSourceProperty =
            BindableProperty.Create(
                propertyName: "ThumbnailSource",
                returnType: typeof(ImageSource),
                declaringType: typeof(PinchableImageSwiper),
                defaultValue: null);

        public ICommand SwipeCommand
        {
            get => (ICommand)GetValue(SwipeCommandProperty);
            set => SetValue(SwipeCommandProperty, value);
        }

        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        public ImageSource ThumbnailSource
        {
            get => (ImageSource)GetValue(ThumbnailSourceProperty);
            set => SetValue(ThumbnailSourceProperty, value);
        }

        public double CurrentScale
        {
            get { return _CurrentScale; }
            // The comparisons use exactly 1, and every scaling path clamps with
            // Math.Max(MIN_SCALE, …), so zooming fully out lands on 1. A value below 1 matches
            // neither branch.
            set
            {
                _CurrentScale = value;

                if (value > 1 && !this.ZoomedIn)
                {
                    this.GestureRecognizers.Add(panGesture);
                    this.GestureRecognizers.Remove(leftSwipeGestureRecognizer);
                    this.GestureRecognizers.Remove(rightSwipeGestureRecognizer);
                    this.ZoomedIn = true;
                }
                else if (value == 1 && this.ZoomedIn)
                {
                    this.GestureRecognizers.Add(leftSwipeGestureRecognizer);
                    this.GestureRecognizers.Add(rightSwipeGestureRecognizer);
                    this.GestureRecognizers.Remove(panGesture);
                    this.ZoomedIn = false;
                }

                // Only the stored offsets are cleared here, so the next gesture starts from a zero
                // base.
                if (value == 1)
                {
                    XOffset = 0;
                    YOffset = 0;
                }
                Content.Scale = _CurrentScale;
                // Both arrows are hidden whenever the scale is above 1.
                OnPropertyChanged(nameof(IsLeftArrowVisible));
                OnPropertyChanged(nameof(IsRightArrowVisible));
            }
        }

        public double XOffset { get; set; }

        public double YOffset { get; set; }

        public int Count
        {
            get
            {
                return (int)GetValue(CountProperty);
            }

            set
            {
                SetValue(CountProperty, value);
                OnPropertyChanged(nameof(Count));
            }
        }

        public bool IsLeftArrowVisible =>
            this.Position > 0 && this.CurrentScale <= 1.0;

        /// <summary>
        /// For example, with Count 5 and Position 4 the right arrow is hidden, and with Position -1
        /// the right arrow shows but the left does not.
        /// </summary>
        public bool IsRightArrowVisible =>
            this.Position < this.Count - 1 && this.CurrentScale <= 1.0;

        public int Position
        {
            get
            {
                return (int)GetValue(PositionProperty);
            }

            set
            {
                SetValue(PositionProperty, value);
            }
        }

        /// <summary>
        /// The image is scaled around its centre, so when it is wider than the view it overhangs
        /// equally on both sides. For example, a width of 400, a fitted width of 400 and a scale of
        /// 2 give xOffset = (400 - 800) / 2 = -200, so TranslationX is clamped to [-200, 200]. When
        /// the image fits on an axis, that axis is centred at 0.
        /// </summary>
        void CapTranslation(double translationX, double translationY)
        {
            if (InitialRenderedImageSize.Item1 * CurrentScale > this.Content.Width)
            {
                var xOffset = (this.Content.Width - InitialRenderedImageSize.Item1 * CurrentScale) / 2;
                var xMax = -xOffset;
                translationX = Math.Max(xOffset, Math.Min(translationX, xMax));
            }
            else
            {
                translationX = 0;
            }

            if (InitialRenderedImageSize.Item2 * CurrentScale > this.Content.Height)
            {
                var yOffset = (this.Content.Height - InitialRenderedImageSize.Item2 * CurrentScale) / 2;
                var yMax = -yOffset;

                translationY = Math.Max(yOffset, Math.Min(translationY, yMax));
            }
            else
            {
                translationY = 0;
            }

            this.Content.TranslationX = translationX;
            this.Content.TranslationY = translationY;
        }

        void PinchGesture_PinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (e.Status == GestureStatus.Started)
            {
                startScale = CurrentScale;
            }
            if (e.Status == GestureStatus.Running)
            {
                var previousScale = Content.Scale;
                var previousTranslationX = Content.TranslationX;
                var previousTranslationY = Content.TranslationY;
                // Each update's e.Scale is relative to the previous update, so the change is added
                // and weighted by the starting scale. For example, CurrentScale 2, startScale 2
                // and e.Scale 1.1 give 2 + 0.1 × 2 = 2.2.
                var nextScale = CurrentScale + (e.Scale - 1) * startScale;
                nextScale = Math.Max(MIN_SCALE, nextScale);

                // An update that would pass MAX_SCALE is dropped entirely, and both scale and
                // translation stay as they were.
                if (nextScale > MAX_SCALE)
                {
                    return;
                }

                var nextTranslationX = e.ScaleOrigin.X + XOffset;
                var nextTranslationY = e.ScaleOrigin.Y + YOffset;

                System.Console.WriteLine("current scale: " + CurrentScale.ToString());
                System.Console.WriteLine("new scale: " + nextScale.ToString());
                System.Console.WriteLine("difference: " + Math.Abs(nextScale - previousScale).ToString());
                System.Console.WriteLine("current X: " + previousTranslationX.ToString());
                System.Console.WriteLine("new X: " + nextTranslationX.ToString());
                System.Console.WriteLine("current Y: " + previousTranslationY.ToString());
                System.Console.WriteLine("new Y: " + nextTranslationY.ToString());

                // Setting the scale first matters, because CapTranslation computes its bounds from
                // the new CurrentScale.
                CurrentScale = nextScale;
                CapTranslation(nextTranslationX, nextTranslationY);
                System.Console.WriteLine("-------");
            }
            if (e.Status == GestureStatus.Completed)
            {
                // Committing the final translation gives the next pinch or pan its base.
                XOffset = Content.TranslationX;
                YOffset = Content.TranslationY;
            }
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default, so RoundOff(47, 20) is 40 and RoundOff(50,
        /// 20) is round(2.5) × 20 = 40.
        /// </summary>
        public double RoundOff(double i, double roundTo = 10)
        {
            return Math.Round(i / roundTo) * roundTo;
        }

        public double PreviousScrollOffset { get; set; }
        /// <summary>
        /// Scroll input is mapped to zoom. A scroll position that decreases zooms in, one that
        /// increases zooms out, and every 5000 units of travel equals one scale step.
        /// </summary>
        async void PinchScrollView_Scrolled(System.Object sender, Xamarin.Forms.ScrolledEventArgs e)
        {
            // This skips the event raised by resetting the scroll view to 50000 itself.
            if (PreviousScrollOffset == 50000 && e.ScrollY == 50000)
            {
                return;
            }

            var isScrollingDown = PreviousScrollOffset >= e.ScrollY;
            // If the scale is already at the limit in the scroll's direction, the scroll view is
            // re-parked and the scale is left unchanged.
            if ((!isScrollingDown && CurrentScale == MIN_SCALE) || (isScrollingDown && CurrentScale == MAX_SCALE))
            {
                this.PreviousScrollOffset = 50000;
                await this.PinchScrollView.ScrollToAsync(0, 50000, false);
                return;
            }

            // For example, moving from 50000 to 49000 with Content.Scale 1.5 gives 1.5 + 1000 /
            // 5000 = 1.7.
            var newScale = Math.Max(MIN_SCALE, this.Content.Scale + (this.PreviousScrollOffset - e.ScrollY) / 5000);

            if (newScale > MAX_SCALE)
            {
                newScale = MAX_SCALE;
            }

            this.PreviousScrollOffset = e.ScrollY;

            // Once the scroll nears either end of its range, it is recentred without applying a
            // zoom for this event, so scrolling can continue indefinitely.
            if (this.PreviousScrollOffset < 1000 || this.PreviousScrollOffset > 99000)
            {
                this.PreviousScrollOffset = 50000;
                await this.PinchScrollView.ScrollToAsync(0, 50000, false);
                return;
            }

            // When zooming out, these calls nudge the translation toward the centre before the new
            // scale is applied and the result is clamped.
            CenterImageOnXAxisWhenZoomingOut(newScale);
            CenterImageOnYAxisWhenZoomingOut(newScale);

            CurrentScale = newScale;
            CapTranslation(this.Content.TranslationX, this.Content.TranslationY);
        }

        public bool IsZoomingOut(double newScale)
        {
            return CurrentScale > newScale;
        }

        public void CenterImageOnXAxisWhenZoomingOut(double newScale)
        {
            // Each zoom-out step snaps the offset to a multiple of 20 and then moves it 20 toward
            // zero. For example, XOffset 47 becomes 40 - 20 = 20.
            if (XOffset > 0 && IsZoomingOut(newScale))
            {
                this.Content.TranslationX = RoundOff(this.Content.TranslationX, 20) - 20;
                this.XOffset = RoundOff(this.XOffset, 20) - 20;
            }
            else if (XOffset < 0 && IsZoomingOut(newScale))
            {
                this.Content.TranslationX = RoundOff(this.Content.TranslationX, 20) + 20;
                this.XOffset = RoundOff(this.XOffset, 20) + 20;
            }
        }

        public void CenterImageOnYAxisWhenZoomingOut(double newScale)
        {
            if (YOffset > 0 && IsZoomingOut(newScale))
            {
                this.Content.TranslationY = RoundOff(this.Content.TranslationY, 20) - 20;
                this.YOffset = RoundOff(this.YOffset, 20) - 20;
            }
            else if (YOffset < 0 && IsZoomingOut(newScale))
            {
                this.Content.TranslationY = RoundOff(this.Content.TranslationY, 20) + 20;
                this.YOffset = RoundOff(this.YOffset, 20) + 20;
            }
        }

        public bool IsSwipingExecuting
        {
            get => (bool)GetValue(IsSwipingExecutingProperty);
            set => SetValue(IsSwipingExecutingProperty, value);
        }

        /// <summary>
        /// The 250 ms animations are not awaited. CurrentScale is set right away, which swaps the
        /// recognizers and updates the arrows before the animation ends.
        /// </summary>
        private void TapGestureRecognizerOnTapped(object sender, EventArgs e)
        {
            if (CurrentScale > MIN_SCALE)
            {
                this.Content.ScaleTo(MIN_SCALE, 250, Easing.CubicInOut);
                this.Content.TranslateTo(0, 0, 250, Easing.CubicInOut);
                CurrentScale = MIN_SCALE;
            }
            else
            {
                // Anchoring at the centre makes the double-tap zoom grow from the middle of the
                // view.
                this.AnchorX = AnchorY = 0.5;
                this.Content.ScaleTo(MAX_SCALE, 250, Easing.CubicInOut);
                this.Content.TranslateTo(0, 0, 250, Easing.CubicInOut);
                CurrentScale = MAX_SCALE;
            }
        }

        public void PanGesture_OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            // This guard prevents panning at scale 1, where the image has no room to move.
            if (!ZoomedIn)
            {
                return;
            }

            switch (e.StatusType)
            {
                case GestureStatus.Running:
                    var previousTranslationX = this.Content.TranslationX;
                    var previousTranslationY = this.Content.TranslationY;

                    // TotalX and TotalY are measured from the start of the pan, so they are added
                    // to the committed offsets rather than to the current translation.
                    var nextTranslationX = e.TotalX + XOffset;
                    var nextTranslationY = e.TotalY + YOffset;

                    // An update that jumps 100 units or more on either axis from the applied
                    // translation is ignored, and the image stays where it was.
                    if (Math.Abs(nextTranslationX - previousTranslationX) < 100 && Math.Abs(nextTranslationY - previousTranslationY) < 100)
                    {
                        CapTranslation(nextTranslationX, nextTranslationY);
                    }

                    break;
                case GestureStatus.Completed:
                    XOffset = Content.TranslationX;
                    YOffset = Content.TranslationY;
                    break;

                case GestureStatus.Started:
                    Console.WriteLine("");
                    break;
            }
        }

        /// <summary>
        /// SetValue on a bindable property raises this method with the property's name, so a
        /// Position or Count change, including one from a binding, refreshes the arrow flags.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(CurrentScale))
            {
                OnPropertyChanged(nameof(IsLeftArrowVisible));
                OnPropertyChanged(nameof(IsRightArrowVisible));
            }
            else if (propertyName == PositionProperty.PropertyName)
            {
                OnPropertyChanged(nameof(IsLeftArrowVisible));
                OnPropertyChanged(nameof(IsRightArrowVisible));
            }
            else if (propertyName == CountProperty.PropertyName)
            {
                // Count affects only the right arrow, because the left arrow depends on Position
                // alone.
                OnPropertyChanged(nameof(IsRightArrowVisible));
            }
        }
    }
}
