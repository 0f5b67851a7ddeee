using PrisaRo.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Stempeluhr
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StempeluhrPage : Modules.ModuleTemplate.ModulePage
    {
        public StempeluhrViewModel ViewModel { get; private set; }

        /// <summary>
        /// Initializes a new instance of StempeluhrPage for a KDAuftr.
        /// </summary>
        public StempeluhrPage(string previousPageTitle, KDAuftr auftrag, bool isEditingEnabled = true)
        {
            this.ViewModel = new StempeluhrViewModel(previousPageTitle, auftrag);
            this.Initialize();
        }

        /// <summary>
        /// Initializes a new instance of StempeluhrPage for a Projekt.
		/// </summary>
		public StempeluhrPage(string previousPageTitle, Projekt projekt, bool isEditingEnabled = true)
        {
            this.ViewModel = new StempeluhrViewModel(previousPageTitle, projekt);
            this.Initialize();
        }

        /// <summary>
        /// Initializes a new instance of StempeluhrPage without a KDAuftr or Projekt.
        /// </summary>
        public StempeluhrPage(string previousPageTitle)
        {
            this.ViewModel = new StempeluhrViewModel(previousPageTitle);
            this.Initialize();
        }

        /// <summary>
        /// Shared by all constructors, each of which must assign ViewModel before calling this,
        /// because the binding context and the list both take it from there.
        /// </summary>
        private void Initialize()
        {
            // Set before InitializeComponent so the bindings declared in XAML resolve against the
            // view model as the elements are created.
            this.BindingContext = ViewModel;
            // StempeluhrContentView is only assigned by this call, so the list must be added after
            // it.
            this.InitializeComponent();

            // add the list to a ContentView in XAML because it should be responsible for its own layout on its own and should not result in a scrolling container
            this.StempeluhrContentView.Content = new StempeluhrListe(this.ViewModel);
        }

        public override void OnAppearingAfterPop()
        {
        }

        public async override void OnAppearingAfterPushOrPop()
        {
        }
    }
}
