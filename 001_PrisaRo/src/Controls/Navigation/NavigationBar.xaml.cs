/*
 * Navigation bar view with a bindable flag for its bottom line and a tap command that awaits
 * StempeluhrPopup.Show(false).
 */
using System;
using System.Windows.Input;
using PrisaRo.Overlays;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavigationBar : ContentView
    {
        /// <summary>
        /// Defaults to true; two-way binding lets changes made on the control flow back to the
        /// bound source.
        /// </summary>
        public static readonly BindableProperty IsBottomLineVisibleProperty = BindableProperty.Create(nameof(IsBottomLineVisible), typeof(bool), typeof(NavigationBar), true, BindingMode.TwoWay);

        public bool IsBottomLineVisible
        {
            get => (bool) GetValue(IsBottomLineVisibleProperty);
            set => SetValue(IsBottomLineVisibleProperty, value);
        }

        public NavigationBar()
        {
            InitializeComponent();
        }

        public ICommand TapCommand
        {
            // Each read of the property builds a new Command instance.
            get { return new Command(async () => { await StempeluhrPopup.Show(false); }); }
        }
    }
}
