/*
 * Keeps a selected photo in step with a photo collection and an index, all exposed as bindable
 * properties for XAML. Setting Position or Fotos, in either order, goes through OnPropertyChanged,
 * which recomputes CurrentFoto as the photo at that index or null when no valid index exists.
 * Position binds two-way by default, so an index changed inside the view can flow back to the
 * bound source. The swipe command and image size properties carry no logic in this class.
 */
using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Data.FileSystem;
using System.Windows.Input;
using System.Runtime.CompilerServices;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImageSwiperLegacy : ContentView
    {
        public static readonly BindableProperty FotosProperty = BindableProperty.Create("Fotos", typeof(ItemObservableCollection<LocalFile>), typeof(ImageSwiperLegacy), null);
        /// <summary>
        /// A default of -1 means nothing is selected, which the range checks below turn into a null
        /// CurrentFoto.
        /// </summary>
        public static readonly BindableProperty PositionProperty = BindableProperty.Create("Position", typeof(int), typeof(ImageSwiperLegacy), -1, BindingMode.TwoWay);
        public static readonly BindableProperty CurrentFotoProperty = BindableProperty.Create("CurrentFoto", typeof(LocalFile), typeof(ImageSwiperLegacy), null);
        public static readonly BindableProperty SwipeCommandProperty = BindableProperty.Create("SwipeCommand", typeof(ICommand), typeof(ImageSwiperLegacy), null);
        public static readonly BindableProperty ImageHeightProperty = BindableProperty.Create("ImageHeight", typeof(double), typeof(ImageSwiperLegacy), 0.0);
        public static readonly BindableProperty ImageWidthProperty = BindableProperty.Create("ImageWidth", typeof(double), typeof(ImageSwiperLegacy), 0.0);

        public double ImageHeight
        {
            get => (double)GetValue(ImageHeightProperty);
            set => SetValue(ImageHeightProperty, value);
        }
        
        public double ImageWidth
        {
            get => (double)GetValue(ImageWidthProperty);
            set => SetValue(ImageWidthProperty, value);
        }

        public ImageSwiperLegacy()
        {
            InitializeComponent();

            // Runs before any layout pass, so these print the size the view has at construction,
            // not its laid-out size.
            Console.WriteLine("width: " + Width);
            Console.WriteLine("height: " + Height);
        }

        public ItemObservableCollection<LocalFile> Fotos
        {
            get => (ItemObservableCollection<LocalFile>)GetValue(FotosProperty);
            set => SetValue(FotosProperty, value);
        }

        public int Position
        {
            get => (int)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        public LocalFile CurrentFoto
        {
            get => (LocalFile)GetValue(CurrentFotoProperty);
            set => SetValue(CurrentFotoProperty, value);
        }

        public ICommand SwipeCommand
        {
            get => (ICommand)GetValue(SwipeCommandProperty);
            set => SetValue(SwipeCommandProperty, value);
        }

        /// <summary>
        /// Bindable properties raise this with their PropertyName, which is why the comparisons
        /// below use those names.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == PositionProperty.PropertyName)
            {
                // With three photos, Position 1 selects Fotos[1], while Position 3 or -1 gives
                // null.
                if (Fotos == null || Position == -1 || Position >= Fotos.Count)
                    CurrentFoto = null;
                else
                    CurrentFoto = Fotos[Position];
            }
            else if (propertyName == FotosProperty.PropertyName)
            {
                // A new collection re-resolves the same index, so swapping Fotos can change or
                // clear CurrentFoto without Position moving.
                if (Fotos == null || Position == -1 || Position >= Fotos.Count)
                    CurrentFoto = null;
                else
                    CurrentFoto = Fotos[Position];
            }
        }
    }
}
