/*
 * Shows checklist entries in a list whose rows are built by LoadView and bound to each item's
 * status, text, remark and entry fields. The constructor sets shared edit flags on
 * Statics.KarteikarteCL before Init configures the list; both the list and the empty placeholder
 * start hidden.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using FFImageLoading.Forms;
using PrisaRo.Data;
using LabelMobile.Views;
using Xamarin.Forms.Skeleton;
using LabelMobile.Views.Karteikarte;
using FFImageLoading.Config;
using Xamarin.Essentials;
using Plugin.Media;
using MsgReader;
using LabelMobile.Utils;
using Microsoft.EntityFrameworkCore;
using Trace = LabelMobile.Utils.Trace;

namespace PrisaRo.Modules.Checkliste
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AnsichtListe : ContentView
    {
        public AnsichtListe()
        {
            InitializeComponent();
            // These are shared static flags, so each new view resets editing to disabled but
            // visible.
            Statics.KarteikarteCL.BearbeitenEnable = false;
            Statics.KarteikarteCL.BearbeitenVisible = true;
            Init();
        }

        private void Init()
        {
            // The template calls LoadView for every row it creates.
            var dataTemplate = new DataTemplate(LoadView);
            Liste.ItemTemplate = dataTemplate;
            Liste.HasUnevenRows = false;
            // Rows stay at height 20 whatever their content.
            Liste.RowHeight = 20;
            ListeLeer.IsVisible = false;
            Liste.IsVisible = false;
        }

        public void Load()
        {
            // Only hides the list; it loads no data.
            Liste.IsVisible = false;
        }

        private object LoadView()
        {
            var a = new KardeiEintragCheckliste();
            a.SetBinding(Label.TextProperty, new Binding("StatusColor", converter: new ModelToViewConverter()));
            a.SetBinding(KardeiEintragCheckliste.TextProperty, new Binding("Leistungstext", BindingMode.TwoWay));
            a.SetBinding(KardeiEintragCheckliste.TextBemerkungenProperty, new Binding("Bemerkung", BindingMode.TwoWay));
            // Binding "." passes the whole row item.
            a.SetBinding(KardeiEintragCheckliste.AuswahlEnableProperty, new Binding("."));
            // Rows sharing an Eintrag value share one radio group; two-way bindings write
            // selections back to the item.
            a.SetBinding(KardeiEintragCheckliste.RadioButtenGruppenBezeichnungProperty, new Binding("Karteieintrag.Eintrag", BindingMode.TwoWay));
            a.SetBinding(KardeiEintragCheckliste.RadioValueProperty, new Binding("Karteieintrag.Wert", BindingMode.TwoWay));
            return a;
        }
    }
}
