/*
 * Adds to the AnsichtListe view a Tabellenname property whose value is kept in the view model's
 * Vorlage.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;



namespace PrisaRo.Modules.Checkliste
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnsichtListe: ContentView
    {
        #region Properties

        /// <summary>
        /// The property has no field of its own: the setter writes ViewModel.Vorlage, then
        /// OnPropertyChanged reports Tabellenname as changed.
        /// </summary>
        public String Tabellenname {set{ViewModel.Vorlage = value; OnPropertyChanged();}get=>ViewModel.Vorlage;}

        #endregion
    }
}
