using PrisaRo.Controls;
using PrisaRo.Data;
using PrisaRo.Modules.Karteikarten;
using PrisaRo.Modules.ModuleTemplate;
using Plugin.Media.Abstractions;
using Xamarin.Forms;

namespace PrisaRo.Modules.KarteikarteEdit
{
    /// <summary>
    /// Page for showing and editing the details of a Karteikarte.
    /// </summary>
    public partial class KarteikarteEditPage : ModulePage
    {
        /// <summary>
        /// Initializes a new instance of <see cref="KarteikarteEditPage"/>.
        /// </summary>
        public KarteikarteEditPage(KarteikartenModel karteikarteEditModel)
        {
            InitializeComponent();
            NativeBackAllowed = false;
            // Each page builds its own view model around the given model, and the bindings that
            // InitializeComponent created above resolve against it.
            BindingContext = new KarteikarteEditViewModel(karteikarteEditModel);
        }
    }
}
