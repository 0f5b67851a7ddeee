/*
 * Round bar button that always shows the comment-exists icon.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CommentButton : CircleBarButton
    {
        public CommentButton()
        {
            InitializeComponent();
            Source = "commentexists.png";
        }
    }
}
