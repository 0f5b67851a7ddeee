using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;
using PrisaRo.Data;
using LabelMobile.Utility;

namespace PrisaRo.Modules.Checkliste
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BearbeitungListe : ContentView
    {
    }
}
