using PrisaRo.Data.Database;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Stempeluhr {
    /// <summary>
    /// Liste von Stempelungen inkl. der möglichen Stempelungen im Header.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StempeluhrListe : ContentView {
        #region Properties und Member

        /// <summary>
        /// ViewModel der Stempeluhr.
        /// </summary>
        public StempeluhrViewModel ViewModel { get; set; }
        #endregion

        #region Konstruktoren

        /// <summary>
        /// Konstruktor
        /// </summary>
        public StempeluhrListe(StempeluhrViewModel viewModel) {

            InitializeComponent();

            // Stored as well, so code can use the view model without casting BindingContext.
            ViewModel = viewModel;

            // Set after InitializeComponent, so the bindings declared in XAML resolve against the
            // passed view model.
            BindingContext = viewModel;
        }
        #endregion
    }
}
