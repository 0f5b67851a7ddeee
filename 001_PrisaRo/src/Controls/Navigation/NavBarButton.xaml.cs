/*
 * A tappable navigation-bar control that shows a text label and one image, placed either left or
 * right of the label. Its bindable properties feed the XAML children `label`, `imageLeft` and
 * `imageRight`. `OnPropertyChanged` sends each property change to the matching child, and
 * `HandleImagePosition` decides which image is visible. A tap runs the bound `Command` and/or
 * `AsyncCommand`. The `IsProcessing` flag drops further taps until that work and a short pause
 * have finished.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavBarButton : ContentView
    {
        /// <summary>
        /// True while a tap is being handled and for 200 ms after it, so taps arriving in that
        /// window return at once.
        /// </summary>
        bool IsProcessing
        {
            get; set;
        }
        /// <summary>
        /// Only the exact strings "Left" and "Right" place an image. Any other value, including the
        /// default "None", hides both images.
        /// </summary>
        public static readonly BindableProperty ImagePositionProperty =
           BindableProperty.Create(
               propertyName: "ImagePosition",
               returnType: typeof(string),
               declaringType: typeof(NavBarButton),
               defaultValue: "None",
               defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty SourceProperty =
           BindableProperty.Create(
               propertyName: "Source",
               returnType: typeof(string),
               declaringType: typeof(NavBarButton),
               defaultValue: null,
               defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty TextProperty =
           BindableProperty.Create(
               propertyName: "Text",
               returnType: typeof(string),
               declaringType: typeof(NavBarButton),
               defaultValue: null,
               defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty ImageWidthProperty =
           BindableProperty.Create(
               propertyName: "ImageWidth",
               returnType: typeof(double),
               declaringType: typeof(NavBarButton),
               defaultValue: null,
               defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty CommandProperty =
           BindableProperty.Create(
               propertyName: "Command",
               returnType: typeof(ICommand),
               declaringType: typeof(NavBarButton),
               defaultValue: null,
               defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty AsyncCommandProperty =
           BindableProperty.Create(
               propertyName: "AsyncCommand",
               returnType: typeof(IAsyncCommand),
               declaringType: typeof(NavBarButton),
               defaultValue: null,
               defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty CommandParameterProperty =
           BindableProperty.Create(
               propertyName: "CommandParameter",
               returnType: typeof(object),
               declaringType: typeof(NavBarButton),
               defaultValue: null,
               defaultBindingMode: BindingMode.OneWay);

        public NavBarButton()
        {
            // Must run before `HandleImagePosition`, which uses `imageLeft` and `imageRight`,
            // created by the XAML. With the default "None" both images start hidden.
            InitializeComponent();
            HandleImagePosition();
        }

        public string ImagePosition
        {
            get { return (string)GetValue(ImagePositionProperty); }
            set { SetValue(ImagePositionProperty, value); }
        }

        public string Source
        {
            get { return (string)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public double ImageWidth
        {
            get { return (double)GetValue(ImageWidthProperty); }
            set { SetValue(ImageWidthProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public IAsyncCommand AsyncCommand
        {
            get { return (IAsyncCommand)GetValue(AsyncCommandProperty); }
            set { SetValue(AsyncCommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        /// <summary>
        /// Every bindable property change arrives here by name. Each block copies one property into
        /// the XAML children, so properties set in XAML or by binding reach the view.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == TextProperty.PropertyName)
            {
                label.Text = Text;
            }

            if (propertyName == SourceProperty.PropertyName)
            {
                // The cast relies on `ImageSource`'s implicit conversion from string. Only the
                // image on the current side gets the new source here.
                if (ImagePosition == "Left")
                    imageLeft.Source = (ImageSource)Source;
                else if (ImagePosition == "Right")
                    imageRight.Source = (ImageSource)Source;
                else
                {
                    // With no valid position, setting `Source` falls back to the left side.
                    // Example: position "None", `Source` = "icon.png". `imageLeft` gets the icon,
                    // then `ImagePosition` becomes "Left", which re-enters this method and makes
                    // `imageLeft` visible through `HandleImagePosition`.
                    imageLeft.Source = (ImageSource)Source;
                    ImagePosition = "Left";
                }
            }

            if (propertyName == ImageWidthProperty.PropertyName)
            {
                // Both images get the width, so moving the image to the other side keeps its size.
                imageLeft.WidthRequest = ImageWidth;
                imageRight.WidthRequest = ImageWidth;
            }

            if (propertyName == ImagePositionProperty.PropertyName)
            {
                HandleImagePosition();
            }
        }

        /// <summary>
        /// Sets the source again on the chosen side because `Source` may have been given to the
        /// other image earlier. Example: `Source` set while "Left", then position changed to
        /// "Right". `imageRight` only gets the source at this point.
        /// </summary>
        void HandleImagePosition()
        {
            if (ImagePosition == "Left")
            {
                imageLeft.Source = (ImageSource)Source;
                imageLeft.IsVisible = true;
                imageRight.IsVisible = false;
            }
            else if (ImagePosition == "Right")
            {
                imageRight.Source = (ImageSource)Source;
                imageLeft.IsVisible = false;
                imageRight.IsVisible = true;
            }
            else
            {
                imageLeft.IsVisible = false;
                imageRight.IsVisible = false;
            }
        }

        /// <summary>
        /// Handles a tap on the control. This is `async void`, so callers do not wait for the
        /// commands to finish.
        /// </summary>
        private async void OnTapped(object sender, EventArgs e)
        {
            if (IsProcessing)
               return;

            IsProcessing = true;

            if (Command == null && this.AsyncCommand == null)
            {
                // The flag is cleared before this early return. Otherwise every later tap would be
                // ignored.
                IsProcessing = false;
                return;
            }

            object parameter = null;
            // The parameter stays null unless `CommandParameter` is set. It is passed to both
            // commands.
            if (this.CommandParameter != null)
            {
                parameter = this.CommandParameter;
            }

            // Both commands may run on one tap. The synchronous one runs first and is not awaited,
            // then the asynchronous one is awaited. Each runs only if its `CanExecute` returns
            // true.
            if (Command != null && Command.CanExecute(parameter))
            {
                Command.Execute(parameter);
            }

            if (this.AsyncCommand != null && this.AsyncCommand.CanExecute(parameter))
            {
                await this.AsyncCommand.ExecuteAsync(parameter);
            }

            // Keeps `IsProcessing` set for another 200 ms after the commands, so a quick double
            // tap does not run them twice.
            await Task.Delay(200);

            IsProcessing = false;
        }
    }
}
