/*
 * Shows a text label inside a bordered frame, with either a plain image or a clear button beside
 * it, and passes taps on to a bound command. Changes to bindable properties run through
 * OnPropertyChanged, which copies values into the named XAML elements and calls UpdateImages to
 * decide which image is visible. The frame's border color comes from application resources and
 * depends on whether the control is enabled. IsHidden sets both Opacity and IsEnabled, so hiding
 * the control also runs the disabled path.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using PrisaRo.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TextImageButton : ContentView
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(TextImageButton));

        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create(nameof(ImageSource), typeof(string), typeof(TextImageButton));
            
        public static readonly BindableProperty ImageButtonSourceProperty =
            BindableProperty.Create(nameof(ImageButtonSource), typeof(string), typeof(TextImageButton));

        /// <summary>
        /// The default of 20.0 only holds briefly, because the constructor sets ImageWidth to -1 on
        /// every instance.
        /// </summary>
        public static readonly BindableProperty ImageWidthProperty =
            BindableProperty.Create(nameof(ImageWidth), typeof(double), typeof(TextImageButton), 20.0d);

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(
                nameof(Command),
                typeof(ICommand),
                typeof(TextImageButton),
                default(ICommand));

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(
                nameof(CommandParameter),
                typeof(object),
                typeof(TextImageButton),
                default(object));

        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color),
            typeof(TextImageButton), default(Color));
            
        public static readonly BindableProperty IsClearableProperty = BindableProperty.Create(nameof(IsClearable), typeof(bool),
            typeof(TextImageButton), false);            

        public static readonly BindableProperty MultilineProperty = BindableProperty.Create(nameof(IsMultiline), typeof(bool),
            typeof(TextImageButton), false);

        public static readonly BindableProperty IsHiddenProperty = BindableProperty.Create(nameof(IsHidden), typeof(bool), typeof(BarButton), false);
        
        public bool IsHidden
        {
            get { return (bool)GetValue(IsHiddenProperty); }
            set { SetValue(IsHiddenProperty, value); }
        }        

        public Color BorderColor
        {
            get { return (Color)GetValue(BorderColorProperty); }
            set { SetValue(BorderColorProperty, value); }
        }
        
        public bool IsClearable
        {
            get { return (bool)GetValue(IsClearableProperty); }
            set { SetValue(IsClearableProperty, value); }
        }

        public bool IsMultiline
        {
            get { return (bool)GetValue(MultilineProperty); }
            set
            {
                SetValue(MultilineProperty, value);
                // WordWrap lets long text run onto more lines, while TailTruncation keeps one line
                // and cuts off the end.
                label.LineBreakMode = value ? LineBreakMode.WordWrap : LineBreakMode.TailTruncation;
            }
        }

        public TextImageButton()
        {
            InitializeComponent();
            ImageWidth = -1;
            object color;
            // The cast on the next line unboxes the result, so this resource key must exist and
            // hold a Color or construction throws.
            Application.Current.Resources.TryGetValue("BorderColorInteractiveFrame", out color);            
            BorderColor = (Color)color;
            frame.BorderColor = BorderColor;
            imageButton.Source = "cross";
            // Text is still null at this point, so this shows the plain image and hides the clear
            // button.
            UpdateImages();
        }

        public string ImageSource
        {
            get { return (string)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }
        
        public string ImageButtonSource
        {
            get { return (string)GetValue(ImageButtonSourceProperty); }
            set { SetValue(ImageButtonSourceProperty, value); }
        }

        public double ImageWidth
        {
            get { return (double)GetValue(ImageWidthProperty); }
            set { SetValue(ImageWidthProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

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
        
        /// <summary>
        /// Each branch pushes one property's new value into the child elements; property names not
        /// listed here only reach the base handler.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            
            if (propertyName == TextProperty.PropertyName)
            {
                label.Text = Text;
                UpdateImages();
            }
            else if (propertyName == IsClearableProperty.PropertyName)
            {
                UpdateImages();
            }
            else if (propertyName == ImageSourceProperty.PropertyName)
            {   
                image.Source = ImageSource; 
            }
            else if (propertyName == IsEnabledProperty.PropertyName)
            {
                // When the control is enabled again, the stored BorderColor and ImageSource are
                // restored to the frame and the image.
                if(IsEnabled)
                {
                    frame.BorderColor = BorderColor;
                    image.Source = ImageSource;
                }
                else
                {
                    object color;
                    Application.Current.Resources.TryGetValue("BorderColorDisabledFrame", out color);
                    frame.BorderColor = (Color)color;
                    // Clearing the source leaves the disabled control without an icon;
                    // UpdateImages then keeps the empty image slot visible, since its condition
                    // needs IsEnabled.
                    image.Source = null;
                }
                UpdateImages();
            }
            else if (propertyName == BorderColorProperty.PropertyName)
            {
                if(IsEnabled)
                {
                    frame.BorderColor = BorderColor;
                }
            }
            else if (propertyName == IsHiddenProperty.PropertyName)
            {
                if (IsHidden)
                {
                    Opacity = 0;
                    // Setting IsEnabled re-enters OnPropertyChanged through the IsEnabled branch,
                    // which changes the border and image as well.
                    IsEnabled = false;
                }
                else
                {
                    Opacity = 1;
                    IsEnabled = true;
                }
            }
        }
        
        private void UpdateImages()
        {
            // Example: with IsClearable true, Text "abc" and the control enabled, the clear button
            // replaces the image. If Text is "" or null, or the control is disabled, the image is
            // shown instead.
            if (IsClearable && Text != null && Text != "" && IsEnabled)
            {
                image.IsVisible = false;
                imageButton.IsVisible = true;
            }
            else
            {
                image.IsVisible = true;
                imageButton.IsVisible = false;
            }
        }
        
        public Label GetLabel()
        {
            return label;
        }

        public event EventHandler<EventArgs> Tapped;

        public void OnTapped(object sender, EventArgs e)
        {
            // Gives visible tap feedback by dropping opacity to 0.3 and animating back to 1 over
            // 300 ms. The async lambda returns at its first await, so Parallel.Invoke does not
            // wait for the fade to finish.
            Opacity = 0.3;
            Parallel.Invoke(async () =>
            {
                await this.FadeTo(1, 300);
            });

            // Without a command, the Tapped event is not raised either.
            if (Command == null) return;

            // The tap's event args are the fallback parameter; a non-null CommandParameter takes
            // their place.
            object parameter = e;

            if (CommandParameter != null) parameter = CommandParameter;
            if (Command.CanExecute(parameter))
            {
                // Tapped fires before Execute, and only when CanExecute accepts the parameter.
                Tapped?.Invoke(this, e);
                Command.Execute(parameter);
            }
        }
        
        public ICommand LoeschenCommand
        {
            get
            {
                // Each read returns a new Command. Setting Text to "" updates the label and makes
                // UpdateImages hide the clear button again.
                return new Command(() =>
                {
                    Text = "";
                });
            }
        }
    }
}
