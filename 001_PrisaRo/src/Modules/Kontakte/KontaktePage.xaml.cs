/*
 * Shows a contacts page whose compiled XAML layout binds to a KontakteViewModel built from the
 * caller's previous page title, contact list and search word.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PrisaRo.Models;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;

namespace PrisaRo.Modules.Kontakte
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KontaktePage : ModulePage
    {
        public KontaktePage (string previousPageTitle, List<Adtel> ansprechpartnerListe, string adresseSuchwort)
        {
            InitializeComponent();
            // All three constructor arguments pass unchanged to the view model, which becomes the
            // binding source for the controls that InitializeComponent created.
            this.BindingContext = new KontakteViewModel(previousPageTitle, ansprechpartnerListe, adresseSuchwort);
        }
    }
}
