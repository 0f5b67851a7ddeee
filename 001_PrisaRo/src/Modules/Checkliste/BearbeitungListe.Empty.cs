using LabelMobile.Core;
using PrisaRo.Modules.Common.Core;
using PrisaRo.Modules.QS.KDType;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Checkliste
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BearbeitungListe : ContentView
    {
    }
}
