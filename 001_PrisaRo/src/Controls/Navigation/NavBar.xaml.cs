/*
 * Navigation bar with bindable loading and bottom-line flags, plus a tap command that opens the
 * Stempeluhr popup unless a StempeluhrPage is already on top of the stack.
 */
using System;
using System.Linq;
using System.Windows.Input;
using PrisaRo.Models;
using PrisaRo.Modules.Stempeluhr;
using PrisaRo.Overlays;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavBar : ContentView
    {
        /// <summary>
        /// Defaults to false and binds one-way, so values flow only from the source to the control.
        /// </summary>
        public static readonly BindableProperty IsLoadingProperty =
            BindableProperty.Create(nameof(IsLoading), typeof(bool), typeof(NavBar), false, BindingMode.OneWay);

        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        /// <summary>
        /// Two-way with default true, so a change made on the control flows back to the bound
        /// source.
        /// </summary>
        public static readonly BindableProperty IsBottomLineVisibleProperty =
            BindableProperty.Create(nameof(IsBottomLineVisible), typeof(bool), typeof(NavBar), true, BindingMode.TwoWay);

        public bool IsBottomLineVisible
        {
            get => (bool)GetValue(IsBottomLineVisibleProperty);
            set => SetValue(IsBottomLineVisibleProperty, value);
        }

        public NavBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each read builds a new Command. The count check guards Last(), which throws on an empty
        /// stack.
        /// </summary>
        public ICommand TapCommand => new Command(async () =>
        {
            if (Navigation.NavigationStack.Count != 0 && Navigation.NavigationStack.Last() is StempeluhrPage)
                return;

            await StempeluhrPopup.Show(false);
        });
    }
}
