/*
 * Adds to the Xamarin.Forms page class, which is built from compiled XAML and derives from
 * ModulePage, two private properties that keep the page's model and view model together on the
 * page instance.
 */
using PrisaRo.Common;
using PrisaRo.Data;
using PrisaRo.Modules.Auftrag;
using PrisaRo.Modules.JobReport;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Message;
using PrisaRo.Modules.Planung;
using PrisaRo.Modules.Planung.ViewModel;
using PrisaRo.Resources.Strings;
using Microsoft.AppCenter.Analytics;
using Microsoft.EntityFrameworkCore.Internal;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


using PrisaRo.Common.Services;

using PrisaRo.Modules.Auftrag.View;
using PrisaRo.Modules.Tour;
using PrisaRo.Modules.Base.ViewModel;
using PrisaRo.Modules.Tour.ViewModel;
using ZXing.Mobile;




namespace PrisaRo.Modules.ProjektDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjektDetailsPage : ModulePage
    {
        /// <summary>
        /// Being private, this property can be read and set only by code in this class, including
        /// its other partial parts.
        /// </summary>
        private ProjektDetailsModel ProjektDetailsModel { get; set; }
        /// <summary>
        /// Likewise private to this page class, so only the page's own code can swap the view
        /// model.
        /// </summary>
        private ProjektDetailsViewModel ProjektDetailsViewModel { get; set; }

    }
}
