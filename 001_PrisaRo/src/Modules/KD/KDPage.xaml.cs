/*
 * Page that creates its view model from the previous page's title, binds it, and reloads the KD
 * list whenever it is pushed or returned to. On push, it first checks for a Personal record and
 * shows a popup instead of loading if there is none.
 */
using PrisaRo.Modules.ModuleTemplate;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrisaRo.Overlays;
using System;
using Newtonsoft.Json;
using System.Net.Http;
using SkiaSharp;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using ZXing;
using System.Collections.Concurrent;

namespace PrisaRo.Modules.KD
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KDPage : ModulePage
    {
        KDViewModel KDViewModel { get; set; }

        public KDPage(string previousPageTitle)
        {
            InitializeComponent();
             
            // The view model is built before being set as BindingContext, so bindings resolve
            // against it.
            KDViewModel = new KDViewModel(previousPageTitle);
            BindingContext = KDViewModel;
        }

        public override async void OnAppearingAfterPop()
        {
            // Draft count is refreshed before the list reload, which uses false as on push.
            KDViewModel.NotifyDraftCount();
            await KDViewModel.UpdateKDListe(false);
        }

        public override async void OnPush()
        {
            // When Personal is missing, the method returns early and UpdateKDListe is not called
            // on push.
            if(KDViewModel.Personal == null)
            {
                Popup.Show("Ihre Personalnummer konnte nicht in der Liste der gewerblichen Mitarbeiter gefunden werden.");
                return;
            }

            // Die Daten direkt nach dem öffnen im Hintergrund abrufen
            await KDViewModel.UpdateKDListe(false);
        }
    }
}
