/*
 * Loads one Anlage, keyed either by label id or by device id. It reads the local database first;
 * if the record is missing, it builds one from the server, and if it exists and the device is
 * online, it refreshes the record and its checklist. After GetFromDbAndUpdateFromSolrira is
 * awaited, callers read Anlage and ErrorMessage.
 */
using PrisaRo.Data;
using PrisaRo.Data.RestClient;
using PrisaRo.Models;
using PrisaRo.Modules.Checkliste;
using PrisaRo.Overlays;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PrisaRo.Modules.AnlageDetails
{
    public class DeviceProvider
    {
        private readonly int AnlageLabelId;
        private readonly string DeviceId;

        public string ErrorMessage { get; private set; }
        public Anlage Anlage { get; private set; }

        /// <summary>
        /// Only one key is set per constructor, leaving the other at 0 or null.
        /// </summary>
        public DeviceProvider(int anlageLabelId)
        {
            AnlageLabelId = anlageLabelId;
        }

        public DeviceProvider(string deviceId)
        {
            DeviceId = deviceId;
        }

        public async Task GetFromDbAndUpdateFromSolrira()
        {
            if (AnlageLabelId == 0 && string.IsNullOrEmpty(DeviceId))
            {
                ErrorMessage = "Die Anlage kann nicht geladen werden, da keine Solrira-Referenz angegeben wurde.";
                return;
            }
            
            // A positive label id takes precedence over the device id.
            if (AnlageLabelId > 0)
            {
                Anlage = Anlage.GetFromDb(AnlageLabelId);
            }
            else
            {
                Anlage = Anlage.GetFromDb(DeviceId);
            }
            
            if (Anlage == null)
            {
                //Not found in local database, get it from Solrira
                var isConnected = DependencyService.Get<ConnectionStatus>().IsConnected();
                // Without a local record and without a connection, nothing can be loaded, so
                // ErrorMessage is set and Anlage stays null.
                if (!isConnected)
                {
                    ErrorMessage = "Sie sind offline und die Anlage wurde nicht in der Datenbank gefunden.";
                    return;
                }

                ErrorMessage = await CreateDeviceFromSolrira();
            }
            else
            {
                var isConnected = DependencyService.Get<ConnectionStatus>().IsConnected();
                // Offline with a local copy, the local Anlage is kept and ErrorMessage stays
                // unset.
                if (!isConnected)
                {
                    return;
                }
                
                ErrorMessage = await UpdateAnlageAndDependenciesFromSolrira();

                // The refreshed Anlage is saved only when the update reported no error.
                if (string.IsNullOrEmpty(ErrorMessage))
                {
                    Anlage.SaveToDb();
                }
            }
        }

        private async Task<string> CreateDeviceFromSolrira()
        {
            // Starts from an Anlage that carries only the two keys and relies on UpdateFromSolrira
            // to fill it. On error it is neither saved nor given a checklist.
            Anlage = new Anlage()
            {
                LabelId = AnlageLabelId,
                DeviceId = DeviceId
            };

            var loadingOverlay = new LoadingOverlay("Anlage wird geladen");
            await loadingOverlay.Show();

            var errorMessage = await Anlage.UpdateFromSolrira();

            if (!string.IsNullOrEmpty(errorMessage))
            {
                await loadingOverlay.FadeOutAndPop();
                return errorMessage;
            }

            Anlage.SaveToDb();
            
            await UpdateDeviceChecklist();
            
            await loadingOverlay.FadeOutAndPop();

            return "";
        }

        private async Task<string> UpdateAnlageAndDependenciesFromSolrira()
        {
            var loadingOverlay = new LoadingOverlay("Anlage wird geladen");
            await loadingOverlay.Show();

            string errorMessage = await Anlage.UpdateFromSolrira();
            
            // The checklist is refreshed even when the Anlage update returned an error.
            await UpdateDeviceChecklist();
            
            await loadingOverlay.FadeOutAndPop();

            return errorMessage;
        }

        async Task UpdateDeviceChecklist()
        {
            Models.Checkliste checkliste = Models.Checkliste.GetFromDbByAnlage(Anlage);
            // Fetches the checklist from the server only when the local copy has no check item
            // groups.
            if (checkliste.CheckItemGroups.Count <= 0)
            {
                await checkliste.UpdateFromSolrira();
            }
        }
    }
}
