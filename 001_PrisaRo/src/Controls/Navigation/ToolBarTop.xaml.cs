/*
 * Lays out a top toolbar as a horizontal inner row above a thin bottom border line. Any child
 * added to the toolbar after construction is moved into that inner row on the main thread, so
 * callers can add items straight to the toolbar.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToolBarTop : StackLayout
    {

        readonly BoxView BottomLine;



        readonly StackLayout InnerStackLayout;




        /// <summary>
        /// Set only at the end of the constructor, so the constructor's own two Children.Add calls
        /// pass through OnChildAdded untouched.
        /// </summary>
        readonly bool IsInitialized;
        public ToolBarTop()
        {
            InitializeComponent();

            InnerStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                Margin = new Thickness(0,0,0,0),
                Padding = new Thickness(0)
            };

            Children.Add(InnerStackLayout);

            BottomLine = new BoxView()
            {
                HeightRequest = .5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0)
            };

            // A dynamic resource, so the line colour follows runtime changes to the
            // "BorderColorBar" resource.
            BottomLine.SetDynamicResource(BoxView.ColorProperty, "BorderColorBar");
            Children.Add(BottomLine);

            



            IsInitialized = true;
        }

        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);

            if (!IsInitialized || child == BottomLine || child == InnerStackLayout)
                return;

            // The move is queued on the main thread rather than done inside the add notification
            // itself.
            Device.BeginInvokeOnMainThread(() =>
            {
                // The cast requires every later child to be a View.
                var childview = (View)child;
                Children.Remove(childview);
                InnerStackLayout.Children.Add(childview);
                
            });

        }


    }

}
