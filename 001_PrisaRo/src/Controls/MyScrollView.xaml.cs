/*
 * A ScrollView subclass that stores an integer position and raises OnPositionChanged with that
 * value each time Position is assigned; the constructor loads its compiled XAML.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyScrollView : Xamarin.Forms.ScrollView
    {
        public MyScrollView()
        {
            InitializeComponent();
        }

        private int _Position;
        public event EventHandler<PositionChangedEventArgs> OnPositionChanged;
        public int Position
        {
            get
            {
                return _Position;
            }
            set
            {
                _Position = value;
                // Raised on every assignment, including one that repeats the current value.
                OnPositionChanged?.Invoke(this, new PositionChangedEventArgs { Position = _Position });
            }
        }

        public class PositionChangedEventArgs : EventArgs
        {
            public int Position;
        }
    }
}
