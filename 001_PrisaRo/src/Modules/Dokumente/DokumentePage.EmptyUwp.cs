using System.IO;
using Data;
using LabelMobile.Attributes;
using LabelMobile.CustomControl;
using PrisaRo.Data;
using PrisaRo.Modules.ModuleTemplate;
using Newtonsoft.Json.Linq;
using Plugin.Media.Abstractions;
using Utils.Enums;
using Utils.Extensions;
using Utils.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using static Xamarin.Forms.PlatformConfiguration.AndroidSpecific.SoftInput;
using File = System.IO.File;

namespace PrisaRo.Modules.Dokumente
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DokumentePage : ModulePage {
    }
}
