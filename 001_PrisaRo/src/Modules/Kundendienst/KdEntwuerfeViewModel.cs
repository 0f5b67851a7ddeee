/*
 * Shows the customer-service order drafts on a module page and lets the user open or delete one.
 * The list always comes fresh from KdDraft.GetDrafts, reloaded on construction, after a confirmed
 * delete, on AuftragDeleted and in Update. Each reload goes through the Drafts setter, which
 * raises the change notification. Update reloads on a worker thread and leaves the page once no
 * drafts remain.
 */
using System.Collections.Generic;
using System.Windows.Input;
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Modules.KD;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;

namespace PrisaRo.Modules.Kundendienst
{
    public class KdEntwuerfeViewModel : ModulePageViewModel, KDAuftraegeDelegate
    {
        private List<KdDraft> _Drafts;
        public List<KdDraft> Drafts
        {
            get { return _Drafts; }
            // Private so that every reload passes through here and bound views are notified.
            private set
            {
                _Drafts = value;
                NotifyPropertyChanged(nameof(Drafts));
            }
        }

        public KdEntwuerfeViewModel() : base("Entwürfe")
        {
            Drafts = KdDraft.GetDrafts();
        }

        public ICommand ShowKdDetailsCommand
        {
            get
            {
                return new Xamarin.Forms.Command(async obj =>
                {
                    // A null or wrongly typed parameter shows an error popup instead of failing on
                    // the cast below.
                    if (!(obj is KdDraft))
                    {
                        Popup.Show("Interner Fehler in ShowKdDetailsCommand: KdDraft als Command-Parameter " +
                                   "erwartet.");
                        return;
                    }

                    // Passes this view model, which implements KDAuftraegeDelegate, along with the
                    // draft's order.
                    await KDViewModel.ShowKdDetails(((KdDraft) obj).Order, PageTitle, this, true);
                });
            }
        }

        public ICommand DeleteOrderCommand
        {
            get
            {
                return new Xamarin.Forms.Command(obj =>
                {
                    if (!(obj is KdDraft))
                    {
                        Popup.Show("Interner Fehler beim Löschen eines Auftrages: KdDraft als Parameter erwartet.");
                        return;
                    }

                    var draft = (KdDraft)obj;
                    //Kundendienst-Aufträge dürften normalerweise gar nicht in diese Liste gelangen wenn sie
                    //schon erfolgreich hochgeladen wurden. Aber zur Sicherheit nochmal abfragen.
                    if (!draft.Order.IsUploadStatusOutstanding)
                    {
                        Popup.Show("Der Auftrag wurde bereits versucht hochzuladen und kann deshalb nicht " +
                                    "gelöscht werden.");
                        return;
                    }
                    
                    // Deletion runs only in the confirm callback; choosing "Abbrechen" leaves the
                    // draft and the list unchanged.
                    Popup.Show("Soll der Auftragsentwurf gelöscht werden?", "Entwurf löschen", 
                        false, "Löschen", null,
                        () =>
                        {
                            draft.Order.DeleteFromDb(true);
                            // Re-queries instead of removing the item locally, so the list matches
                            // what GetDrafts now returns.
                            Drafts = KdDraft.GetDrafts();
                        }, "Abbrechen", null);
                });
            }
        }
        
        public System.Threading.Tasks.Task Update()
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                Drafts = KdDraft.GetDrafts();

                // If the last draft was deleted, the count is 0 and the now empty page is popped.
                if (Drafts.Count == 0)
                {
                    // The reload runs inside Task.Run, so navigation has to be moved back to the
                    // main thread.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                    {
                        await ModulePage.PopAsync(true);
                    });
                }
            });
        }

        #region KDAuftraegeDelegate
        /// <summary>
        /// Only AuftragDeleted affects this list; the other delegate notifications are ignored
        /// here.
        /// </summary>
        public void OnUpdateAuftrag(int index, int count) { }
        public void UpdateFinished() { }
        public void FoundAuftragToUpdate(KDAuftr auftr) { }
        public void FoundMissingAuftrag(KDAuftr auftr) { }
        public void FoundWeiterenAuftrag(KDAuftr auftr) { }
        public void AuftragDeleted(KDAuftr auftr)
        {
            Drafts = KdDraft.GetDrafts();
        }
        #endregion
    }
}
