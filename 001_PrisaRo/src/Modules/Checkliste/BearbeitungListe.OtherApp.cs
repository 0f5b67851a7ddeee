/*
 * Shows one checklist for a customer service record as a grouped list of checks, and creates and
 * stores that checklist first when the view was given only a KundenDienst and a checklist kind.
 * LoadData is the entry point: it builds the checklist if needed, pairs each check with a
 * CheckCheckType row, reloads the checks through AppDatabase and binds them grouped by Gewerk as
 * KDCheckGroup items. Event handlers keep each check's icon flags in step with its CheckCheckType
 * and persist a check when it asks to be saved. Every handler reads the checkliste field, so a
 * constructor or LoadData has to set it first. The template builders create list cells in code and
 * look up converters in page or application resources.
 */
using PrisaRo.Controls;
using PrisaRo.Data;
using LabelMobile.ListViewLazyLoader;
using PrisaRo.Models;
using LabelMobile.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrisaRo.Modules.Checkliste
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BearbeitungListe : ContentView
    {
        public BearbeitungListe()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Leaves checkliste null, so the next LoadData call creates a new checklist of the given
        /// kind for this service.
        /// </summary>
        public BearbeitungListe(KundenDienst _kd, int _checklisteArt) : this()
        {
            kd = _kd;
            checklisteArt = _checklisteArt;
        }

        /// <summary>
        /// Opens an existing checklist, so LoadData skips the creation step.
        /// </summary>
        public BearbeitungListe(Data.Checkliste _checkliste) : this()
        {
            checkliste = _checkliste;
        }

        Data.Checkliste checkliste;
        KundenDienst kd;
        int checklisteArt;

        public async Task LoadData()
        {
            // Creation happens only once per view; after it, checkliste is set and later calls go
            // straight to loading.
            if (checkliste == null)
            {
                checkliste = new Data.Checkliste();
                checkliste.KundenDienst = kd;
                // With Anzeigename "Service" and a kind whose enum name is "Wartung", this gives
                // "Service Wartung"; if the number matches no CheckListeArt member, Enum.GetName
                // returns null and the name ends in a trailing space.
                checkliste.Anzeigename = kd.Anzeigename + " " + Enum.GetName(typeof(CheckListeArt), checklisteArt);
                checkliste.KDId = kd.Id;
                checkliste.Art = checklisteArt;
                kd.Checklisten.Add(checkliste);

                using (var context = new AppDatabase())
                {
                    context.Checklisten.Add(checkliste);
                    context.KdDienste.Update(kd);
                    // Runs before SaveChangesAsync so the new CheckCheckType rows and their
                    // Leistungstext updates are written in the same save as the checklist.
                    await CheckCheck(context);
                    await context.SaveChangesAsync();
                }
                // The back-end update is started but not awaited, so LoadData goes on without
                // waiting for it.
                _ = MyServiceCenter.BackEndDataStore.UpdateItemAsync(kd);
            }

            Title = checkliste.KundenDienst.Name + " - " + Enum.GetName(typeof(CheckListeArt), checkliste.Art);
            titleLabel.Text = checkliste.KundenDienst.Name + " - " + Enum.GetName(typeof(CheckListeArt), checkliste.Art);
            // This overload is async void and is not awaited, so the loading below can start
            // before its reload has finished.
            CheckCheck();

            await checkliste.KundenDienst.LoadCheck(checkliste.Art);
            // Checks with a blank or whitespace Gewerk are left out. For example, Gewerk values
            // "A", "A" and "" give one group "A" with two children, ordered by Sort.
            bearbeitungsListeView.ItemsSource = checkliste.KundenDienst.Checks.GroupBy(x => x.Gewerk).Where(x => !string.IsNullOrWhiteSpace(x.Key)).Select(x => new KDCheckGroup(x.Key, x.OrderBy(y => y.Sort).ToList())).ToArray();
        }

        private void ClosePopUp(object sender, EventArgs e)
        {
            Checkbox checkbox = (Checkbox)sender;
            // The popup key joins the checklist id and the checkbox id, e.g. checklist 7 and
            // checkbox 3 give "7_3"; a key that is not present is simply skipped.
            if (checkbox != null && App.popUps.ContainsKey(checkliste.Id.ToString() + "_" + checkbox.Id))
            {
                App.popUps.Remove(checkliste.Id.ToString() + "_" + checkbox.Id);
            }
        }

        private void ParentClosePopUps(object sender, EventArgs e)
        {
            this.ClosePopUp(sender, e);
            // The popup entry is removed first, then the icons are refreshed, and only then is the
            // click passed on to the checkbox's own ParentClick.
            CheckHasSelected();
            ((Checkbox)sender).ParentClick(sender, e);

        }

        /// <summary>
        /// Recomputes both icon flags for every check from its CheckCheckType, so the icons match
        /// the current selection and the missing-quantity content.
        /// </summary>
        private void CheckHasSelected()
        {
            foreach (var item in checkliste.KundenDienst.Checks)
            {
                // Checks that are not yet paired with a CheckCheckType keep their icon flags
                // unchanged.
                if (item.CheckCheckType != null)
                {
                    if (item.CheckCheckType.HasSelection())
                    {
                        item.IconSelected = true;
                    }
                    else
                    {
                        item.IconSelected = false;
                    }

                    if (item.CheckCheckType.HasFehlmengenContent())
                    {
                        item.IconFehlend = true;
                    }
                    else
                    {
                        item.IconFehlend = false;
                    }
                }
            }
        }

        protected override async void OnParentChanged()
        {
            if (this.GetParentPage() != null)
            {
                this.GetParentPage().Title = title;
            }
            base.OnParentChanged();
        }

        private void Checkbox_ParentClick(object sender, EventArgs e)
        {
            CheckHasSelected();
        }

        /// <summary>
        /// The sender has to be the KDCheck itself; HasChanges is cleared before the update so the
        /// stored row no longer reports pending changes.
        /// </summary>
        private async void SaveCheck(object sender, EventArgs e)
        {
            var check = (KDCheck)sender;
            if (check != null)
            {
                check.CheckCheckType.HasChanges = false;

                using (var context = new AppDatabase())
                {
                    context.KdChecks.Update(check);
                    await context.SaveChangesAsync();
                }
            }
        }



        /// <summary>
        /// Makes sure every check of the service has a CheckCheckType row for this checklist,
        /// walking the checks by Sort and then Position.
        /// </summary>
        private async Task CheckCheck(AppDatabase context)
        {
            foreach (var kdCheck in checkliste.KundenDienst.Checks.OrderBy(x => x.Sort).ThenBy(y => y.Position))
            {
                // A row is matched by the check id and the checklist id, so one check can have
                // separate rows in different checklists.
                var checkCheckType = context.CheckCheckType.FirstOrDefault(x => x.KDCheckId == kdCheck.Id && x.CheckId == checkliste.Id);

                if (checkCheckType == null)
                {
                    checkCheckType = new CheckCheckType();
                    checkCheckType.KDCheck = kdCheck;
                    checkCheckType.Checkliste = checkliste;
                    context.CheckCheckType.Add(checkCheckType);
                    // A new row is saved immediately inside the loop, so it is written before the
                    // next lookup.
                    await context.SaveChangesAsync();
                }

                // The row's text is refreshed from the check each time; the caller's
                // SaveChangesAsync persists this update.
                checkCheckType.LeistungsText = kdCheck.Leistungstext;
                context.CheckCheckType.Update(checkCheckType);
            }           
        }

        private async void CheckCheck()
        {
            using (var context = new AppDatabase())
            {
                // Attaching lets this fresh context track the checklist and its service, so the
                // save below can write changes made while loading.
                context.Checklisten.Attach(checkliste);
                context.KdDienste.Attach(checkliste.KundenDienst);
                await LoadChecksFromDB(context);
                await context.SaveChangesAsync();
            }
                

            
        }


        private async Task LoadChecksFromDB(AppDatabase context)
        {
            // This query is deferred; it runs at ToList after LoadKdCheck, so it returns the rows
            // as they exist at that point.
            var kdCheckCheckTypes = context.CheckCheckType.Where(x => x.CheckId == checkliste.Id);
            var kdChecks = context.KdChecks.Where(x => x.KDId == checkliste.KundenDienst.Id).OrderBy(x => x.Sort).ThenBy(y => y.Position).ToList();
            await LoadKdCheck(kdChecks);
            checkliste.CheckCheckTypes = kdCheckCheckTypes.ToList();
        }     

        private async Task LoadKdCheck(List<KDCheck> kDChecks)
        {
            int counter = 0;
            List<KDCheck> loadList = new List<KDCheck>();

            while (counter < kDChecks.Count())
            {
                var check = new KDCheck(kDChecks[counter]);

                check.LoadDB();

                // A check with no CheckCheckType gets a default one: Check, Fehlmengen and Fotos
                // enabled, Typ 0, and the text taken from the check.
                if (kDChecks[counter].CheckCheckType == null)
                {
                    kDChecks[counter].CheckCheckType = new CheckCheckType();
                    kDChecks[counter].CheckCheckType.KDCheck = kDChecks[counter];
                    kDChecks[counter].CheckCheckType.Checkliste = checkliste;
                    kDChecks[counter].CheckCheckType.Check = true;
                    kDChecks[counter].CheckCheckType.Fehlmengen = true;
                    kDChecks[counter].CheckCheckType.Fotos = true;
                    kDChecks[counter].CheckCheckType.Typ = 0;
                    kDChecks[counter].CheckCheckType.Zeitwert = new List<int>();
                    // The loop bound is inclusive, so Zeitwert gets CountTyp + 1 zeros, e.g. 4
                    // entries when CountTyp is 3.
                    for (int j = 0; j <= KDCheck.CountTyp; j++)
                    {
                        kDChecks[counter].CheckCheckType.Zeitwert.Add(0);
                    }
                    kDChecks[counter].CheckCheckType.LeistungsText = kDChecks[counter].Leistungstext;
                }

                loadList.Add(kDChecks[counter]);

                counter++;
            }

            // Replaces the service's check list with the freshly loaded checks, in Sort and
            // Position order.
            checkliste.KundenDienst.Checks = loadList;
        }

        private void BindableObject_OnBindingContextChanged(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Page resources take priority over application resources; the result is null when the key
        /// is missing or the value is not a converter, and a Binding with a null converter shows
        /// the raw value.
        /// </summary>
        private IValueConverter FindConverter(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value as IValueConverter;
            }
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value as IValueConverter;
            }
            return null;
        }

        private DataTemplate CreateAnmerkungTemplate()
        {
            return new DataTemplate(() =>
            {
                var stack = new StackLayout { Orientation = StackOrientation.Vertical };
                stack.Children.Add(new Label { Text = "Anmerkung", FontAttributes = FontAttributes.Bold });

                var leistungstextLabel = new Label
                {
                    FontSize = 16,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    Margin = new Thickness(0, 0, 0, 0)
                };
                // Binds the text through the converter named StringTrimWithoutNewLinerConverter
                // when it can be found.
                leistungstextLabel.SetBinding(Label.TextProperty, new Binding("Leistungstext", converter: FindConverter("StringTrimWithoutNewLinerConverter")));
                stack.Children.Add(leistungstextLabel);

                var tile = new Tile { Margin = new Thickness(0, 0, 0, 5), Content = stack };
                return new ViewCell { View = tile };
            });
        }

        private DataTemplate CreateGroupHeaderTemplate()
        {
            return new DataTemplate(() =>
            {
                var titleText = new Label { FontSize = 16, FontAttributes = FontAttributes.Bold };
                // Binds to the group's Title, which is the Gewerk key set in LoadData.
                titleText.SetBinding(Label.TextProperty, new Binding("Title"));

                var stack = new StackLayout { Margin = new Thickness(5, 10, 5, 5) };
                stack.Children.Add(titleText);
                return new ViewCell { View = stack };
            });
        }

        /// <summary>
        /// Gives an empty 50-unit spacer so the last items are not flush with the bottom of the
        /// list.
        /// </summary>
        private DataTemplate CreateFooterTemplate()
        {
            return new DataTemplate(() => new ContentView { HeightRequest = 50, MinimumHeightRequest = 50 });
        }
    }

}

namespace PrisaRo.Models
{
    /// <summary>
    /// Holds one Gewerk group for the list view: Title is the group key and Children are that
    /// group's checks, in the order the caller passes them.
    /// </summary>
    public class KDCheckGroup
    {
        public string Title { get; set; }
        public List<KDCheck> Children { get; set; }

        public KDCheckGroup(string title, List<KDCheck> children)
        {
            this.Title = title;
            this.Children = children;
        }
    }
}
