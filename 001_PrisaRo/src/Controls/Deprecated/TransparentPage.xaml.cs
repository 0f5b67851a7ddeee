/*
 * A content page that adds no code behavior; its constructor only loads the page's compiled XAML.
 */
using Xamarin.Forms.Xaml;
using Xamarin.Forms;


namespace PrisaRo.Controls {

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TransparentPage : ContentPage{

        public TransparentPage(){
            InitializeComponent();
        }

    }

}
