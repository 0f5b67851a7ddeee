/*
 * Wraps an image in a frame as a reusable tappable control, exposing bindable command, parameter,
 * image source, image size and padding. Width, height and padding changes are copied onto the
 * image and frame elements in OnPropertyChanged. A tap dims the control, starts a fade back, and
 * runs the bound command only when one exists and accepts the chosen parameter.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BorderedImageButton : ContentView
    {
        #region Properties

        /// <summary>
        /// Raised only when a command is bound and CanExecute returns true, just before Execute; a
        /// tap with no command raises nothing.
        /// </summary>
        public event EventHandler<EventArgs> Tapped;

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(BorderedImageButton), default(ICommand), BindingMode.OneWay);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(BorderedImageButton), default(object), BindingMode.OneWay);
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(string), typeof(BorderedImageButton), default(string), BindingMode.OneWay);
        /// <summary>
        /// -1 is the Xamarin.Forms value for no size request, so an unset width or height leaves
        /// the image sized by layout.
        /// </summary>
        public static readonly BindableProperty ImageWidthRequestProperty = BindableProperty.Create(nameof(ImageWidthRequest), typeof(double), typeof(BorderedImageButton), -1d, BindingMode.OneWay);
        public static readonly BindableProperty ImageHeightRequestProperty = BindableProperty.Create(nameof(ImageHeightRequest), typeof(double), typeof(BorderedImageButton), -1d, BindingMode.OneWay);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(BorderedImageButton), new Thickness(), BindingMode.OneWay);
        
        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public string Source
        {
            get { return (string)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

        public double ImageWidthRequest
        {
            get { return (double)GetValue(ImageWidthRequestProperty); }
            set { SetValue(ImageWidthRequestProperty, value); }
        }


        public double ImageHeightRequest
        {
            get { return (double)GetValue(ImageHeightRequestProperty); }
            set { SetValue(ImageHeightRequestProperty, value); }
        }

        #endregion
        public BorderedImageButton()
        {
            InitializeComponent();

            // Removes the frame's built-in padding so it matches Padding's default zero thickness
            // before any Padding value is set.
            frame.Padding = new Thickness(0);
        }

        /// <summary>
        /// The three properties are applied each time their values change, so a value of -1 clears
        /// an earlier size request.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == ImageWidthRequestProperty.PropertyName) image.WidthRequest = ImageWidthRequest;
            if (propertyName == ImageHeightRequestProperty.PropertyName) image.HeightRequest = ImageHeightRequest;
            if (propertyName == PaddingProperty.PropertyName) frame.Padding = Padding;

        }

        private void OnTapped(object sender, EventArgs e)
        {
            // The immediate dim gives tap feedback; the async lambda starts FadeTo back to full
            // opacity over 300 ms, and the handler goes on without waiting for the fade.
            Opacity = 0.3;
            Parallel.Invoke(async () =>
            {
                // fade the button back in
                await this.FadeTo(1, 300);
            });

            if (Command == null)
                return;

            // With CommandParameter null the tap's EventArgs become the parameter; any non-null
            // CommandParameter replaces them.
            object parameter = e;
            if (CommandParameter != null)
                parameter = CommandParameter;

            // CanExecute and Execute receive the same parameter, and Tapped handlers run before
            // the command executes.
            if (Command.CanExecute(parameter))
            {
                Tapped?.Invoke(this, e);
                Command.Execute(parameter);
            }
        }
    }
}
