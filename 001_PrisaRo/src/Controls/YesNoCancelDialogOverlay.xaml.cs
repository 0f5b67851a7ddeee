/*
 * A Xamarin.Forms overlay that presents a title and a question with yes, no and cancel actions,
 * shown and hidden through the two-way Show property. Each change of Show runs HandleShowChanged:
 * true makes the view visible and fades it in before it accepts input, false fades it out, then
 * hides it and lets input pass through. The default commands and OnTapped only set Show to false,
 * which drives that same fade-out path.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class YesNoCancelDialogOverlay : ContentView
    {
        /// <summary>
        /// Two-way, so closing the overlay from inside writes false back to whatever property Show
        /// is bound to.
        /// </summary>
        public static readonly BindableProperty ShowProperty = BindableProperty.Create("Show", typeof(bool?), typeof(YesNoCancelDialogOverlay), false, BindingMode.TwoWay, null, HandleShowChanged);

        public static readonly BindableProperty TitleProperty = BindableProperty.Create("Title", typeof(string), typeof(YesNoCancelDialogOverlay), null, BindingMode.OneWay);

        public static readonly BindableProperty QuestionProperty = BindableProperty.Create("Question", typeof(string), typeof(YesNoCancelDialogOverlay), null, BindingMode.OneWay);

        public static readonly BindableProperty YesCommandProperty = BindableProperty.Create("YesCommand", typeof(System.Windows.Input.ICommand), typeof(YesNoCancelDialogOverlay), null, BindingMode.OneWay);

        public static readonly BindableProperty NoCommandProperty = BindableProperty.Create("NoCommand", typeof(System.Windows.Input.ICommand), typeof(YesNoCancelDialogOverlay), null, BindingMode.OneWay);

        public static readonly BindableProperty CancelCommandProperty = BindableProperty.Create("CancelCommand", typeof(System.Windows.Input.ICommand), typeof(YesNoCancelDialogOverlay), null, BindingMode.OneWay);

        public YesNoCancelDialogOverlay()
        {
            InitializeComponent();
            // Show already equals its default, so setting it raises no change and
            // HandleShowChanged does not run; visibility is therefore set directly to start
            // hidden.
            this.Show = false;
            this.IsVisible = false;
            // These defaults only close the dialog; a bound command replaces them and must clear
            // Show itself if the overlay should close.
            YesCommand = new Command(() => { Show = false; });
			NoCommand = new Command(() => { Show = false; });
			CancelCommand = new Command(() => { Show = false; });
        }

        public bool Show
        {
            get { return (bool)GetValue(ShowProperty); }
            set { SetValue(ShowProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Question
        {
            get { return (string)GetValue(QuestionProperty); }
            set { SetValue(QuestionProperty, value); }
        }

        public System.Windows.Input.ICommand YesCommand
        {
            get { return (System.Windows.Input.ICommand)GetValue(YesCommandProperty); }
            set { SetValue(YesCommandProperty, value); }
        }

        public System.Windows.Input.ICommand NoCommand
        {
            get { return (System.Windows.Input.ICommand)GetValue(NoCommandProperty); }
            set { SetValue(NoCommandProperty, value); }
        }

        public System.Windows.Input.ICommand CancelCommand
        {
            get { return (System.Windows.Input.ICommand)GetValue(CancelCommandProperty); }
            set { SetValue(CancelCommandProperty, value); }
        }

        private static async void HandleShowChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (YesNoCancelDialogOverlay)bindable;

            if (control.Show)
            {
                control.IsVisible = true;

                // Input stays transparent until the 500 ms fade-in ends, so taps during the fade
                // pass through to the content beneath.
                await control.FadeTo(1.0, 500);
                control.InputTransparent = false;
            }
            else
            {
                await control.FadeTo(0.0, 500);
                // Show may have turned true again during the fade-out; returning here keeps the
                // overlay visible instead of hiding it.
                if (control.Show)
                    return;

                control.InputTransparent = true;
                control.IsVisible = false;
            }
        }

		private void OnTapped(object sender, EventArgs e)
		{
			this.Show = false;
		}
    }
}
