/*
 * Creates the checklist list view from its compiled XAML and sets no binding context.
 */
using PrisaRo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace PrisaRo.Modules.Checkliste
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnsichtListe : ContentView
    {
        public AnsichtListe()
        {
            // Builds the XAML-declared elements and resources before anything reads them.
            InitializeComponent();
        }
    }
}
