using LabelMobile.API;
using PrisaRo.Data;
using PrisaRo.Modules.Artikel;
using PrisaRo.Modules.Artikel.ReferenzierteMatStammSet;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.ModuleTemplate.Selection;
using PrisaRo.Modules.Selection;
using PrisaRo.Modules.MatStamm;
using PrisaRo.Modules.MatStamm.MatStammSet;
using PrisaRo.Modules.PDF;
using PrisaRo.Modules.Prod.ProdAuftrag;
using PrisaRo.Modules.Prod.ProdAuftrag.RueckmeldungArt;
using PrisaRo.Modules.Prod.ProdAuftrag.RueckmeldungBatch;
using PrisaRo.Modules.WebGWTRPCCalls;
using Newtonsoft.Json;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System.Net.Http.Headers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.PDF417.Internal;

namespace PrisaRo.Modules.Dokumente
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DokumentePage : ModulePage
    {
    }
}
