/*
 * Shows a yes/no overlay whose visibility is driven by the bindable Show flag. Setting Show from a
 * binding, a command or a tap runs HandleShowChanged. That handler fades the view in or out over
 * 500 ms and toggles IsVisible and InputTransparent around the fade. Title, Question and the two
 * commands are one-way inputs, and the built-in commands only clear Show.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class YesNoDialogOverlay : ContentView 
    {
        /// <summary>
        /// Two-way, so clearing Show inside the overlay also writes false back to the bound
        /// view-model property.
        /// </summary>
        public static readonly BindableProperty ShowProperty =
            BindableProperty.Create(nameof(Show), typeof(bool?), typeof(YesNoDialogOverlay), false, propertyChanged: HandleShowChanged, defaultBindingMode: BindingMode.TwoWay);

        public bool Show 
        {
            get => (bool)GetValue(ShowProperty);
            set => SetValue(ShowProperty, value);
        }

        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create(nameof(Title), typeof(string), typeof(YesNoDialogOverlay), null, defaultBindingMode: BindingMode.OneWay);

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public static readonly BindableProperty QuestionProperty =
            BindableProperty.Create(nameof(Question), typeof(string), typeof(YesNoDialogOverlay), null, defaultBindingMode: BindingMode.OneWay);

        public string Question
        {
            get => (string)GetValue(QuestionProperty);
            set => SetValue(QuestionProperty, value);
        }

        public static readonly BindableProperty YesCommandProperty =
            BindableProperty.Create(nameof(YesCommand), typeof(ICommand), typeof(YesNoDialogOverlay), null, defaultBindingMode: BindingMode.OneWay);

        public ICommand YesCommand
        {
            get => (ICommand)GetValue(YesCommandProperty);
            set => SetValue(YesCommandProperty, value);
        }

        public static readonly BindableProperty NoCommandProperty =
            BindableProperty.Create(nameof(NoCommand), typeof(ICommand), typeof(YesNoDialogOverlay), null, defaultBindingMode: BindingMode.OneWay);

        public ICommand NoCommand
        {
            get => (ICommand)GetValue(NoCommandProperty);
            set => SetValue(NoCommandProperty, value);
        }

        public YesNoDialogOverlay()
        {
            InitializeComponent();

            // Show already defaults to false, so this does not raise HandleShowChanged; IsVisible
            // is set directly so the overlay starts hidden.
            Show = false;
            IsVisible = false;

            // These default commands only dismiss the overlay; a bound YesCommand or NoCommand
            // replaces them.
            YesCommand = new Command(() => { Show = false; });
            NoCommand = new Command(() => { Show = false; });
        }

        private static async void HandleShowChanged(BindableObject bindable, object oldValue, object newValue)
        {
            YesNoDialogOverlay overlay = (YesNoDialogOverlay)bindable;

            // InputTransparent is cleared only after the fade-in completes, so an overlay hidden
            // earlier ignores taps while it appears.
            if (overlay.Show)
            {
                overlay.IsVisible = true;
                await overlay.FadeTo(1.0, 500);
                overlay.InputTransparent = false;
            }
            else
            {
                await overlay.FadeTo(0.0, 500);
                // Show may have become true during the 500 ms fade; returning here keeps the
                // visible, interactive state set by the show path.
                if (overlay.Show)
                    return;
                overlay.InputTransparent = true;
                overlay.IsVisible = false;
            }
        }

        void OnTapped(object sender, EventArgs e)
        {
            // This goes through HandleShowChanged like any other change of Show.
            Show = false;
        }
    }
}
