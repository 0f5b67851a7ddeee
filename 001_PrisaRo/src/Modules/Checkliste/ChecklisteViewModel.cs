/*
 * Drives a checklist page whose items (KDCheck) are grouped in KDCheckGroup collections on a
 * Models.Checkliste. The constructor hands off to InitializeViewModel, which either wraps a group
 * collection passed in or loads the checklist from the database, and turns on edit mode when the
 * checklist is editable. Most commands take the tapped KDCheck as their parameter, change one
 * field, set Bearbeitet and save that item at once. Some of them also report the change to the
 * item's group so the list refreshes. Other commands and properties lead to the material list and
 * the Karteikarte page, and their visibility depends on IsKdAbschluss and feature flags.
 */
namespace PrisaRo.Modules.Checkliste
{
    using System.Windows.Input;
    using PrisaRo.Models;
    using PrisaRo.Data;
    using System.Collections.Generic;
    using System.Linq;
    using PrisaRo.Modules.ModuleTemplate;
    using PrisaRo.Overlays;
    using System.Threading.Tasks;
    using Xamarin.Forms;
    using System;
    using PrisaRo.Data.RestClient;
    using PrisaRo.Modules.Karteikarten;
    using PrisaRo.Modules.KarteikarteEdit;
    using PrisaRo.Modules.Kundendienst.Ausfuehrung;
    using PrisaRo.Modules.Material;
    using static PrisaRo.Models.Feature;

    public class ChecklisteViewModel : ModulePageViewModel
    {
        Models.Checkliste _Checkliste;
        bool _IsBearbeitungsModusAktiv;
        /// <summary>
        /// Static, so it is read once when the type is first used and is shared by every instance.
        /// Only the stored value "1" counts as true; any other value means inactive items are
        /// shown.
        /// </summary>
        public static bool InactiveItemsAusblenden = Einstellung.Lesen(Einstellung.Keys.InactiveChecklisteItemsAusblenden).Equals("1");


        #region Properties
        /// <summary>
        /// Most members read Checkliste without a null check, so they rely on the constructor
        /// having set it through InitializeViewModel.
        /// </summary>
        public Models.Checkliste Checkliste
        {
            get { return _Checkliste; }
            set
            {
                _Checkliste = value;
                NotifyPropertyChanged("Checkliste");
            }
        }

        /// <summary>
        /// When true, the home button is hidden (see IsHomebuttonVisible), BemerkungCommand opens
        /// an editor instead of a read-only popup, and StatusFrameCommand stays silent.
        /// </summary>
        public bool IsBearbeitungsModusAktiv
        {
            get { return _IsBearbeitungsModusAktiv; }
            set
            {
                _IsBearbeitungsModusAktiv = value;
                NotifyPropertyChanged(nameof(IsBearbeitungsModusAktiv));
                NotifyPropertyChanged(nameof(IsToolbarVisible));
            }
        }
        #endregion


        #region Commands
        /// <summary>
        /// Flips the shared flag and saves it as "1" or "0". It then reports a change for the first
        /// group so bound views refresh. Indexing [0] needs at least one group; the sidebar entry
        /// that uses this command is offered only when IsSidebarButtonIndicatorVisible, which
        /// InitializeViewModel sets only if there is at least one group.
        /// </summary>
        public ICommand SichtbarkeitInaktiveUmschaltenCommand => new Command((obj) =>
        {
            InactiveItemsAusblenden = !InactiveItemsAusblenden;

            Einstellung.Schreiben(Einstellung.Keys.InactiveChecklisteItemsAusblenden,
                InactiveItemsAusblenden ? "1" : "0");

            Checkliste.CheckItemGroups.ReportItemChange(Checkliste.CheckItemGroups[0]);
        });

        /// <summary>
        /// For an editable checklist, the whole checklist is saved and edit mode is left before the
        /// page is popped. A read-only checklist is simply popped.
        /// </summary>
        public ICommand NavigateBackCommand { get => new Command(async () =>
        {
            if (Checkliste.IsBearbeitbar)
            {
                Checkliste.SaveToDb();
                IsBearbeitungsModusAktiv = false;
            }
            await ModulePage.PopAsync();
        }); }

        /// <summary>
        /// True only for a closing checklist (KDABSCHLUSS) that has an order attached.
        /// </summary>
        public bool AchkHatAuftrag => IsKdAbschluss && Checkliste.Auftrag != null;

        public string AbschliessenBezeichnung => "Auftrag abschließen";

        /// <summary>
        /// Saves and leaves edit mode first. The overlay is triggered only if the pop succeeded and
        /// the page now on top is driven by a KDAusfuehrungViewModel; otherwise nothing further
        /// happens.
        /// </summary>
        public ICommand AbschliessenCommand => new Command(async () =>
        {
            Checkliste.SaveToDb();
            IsBearbeitungsModusAktiv = false;
            // ModulePage nimmt erst kurz nach dem Zurück wieder Seiten an (IsAlreadyPushing)
            if (await ModulePage.PopAsync() && GetCurrentViewModel() is KDAusfuehrungViewModel ausfuehrung)
                Tools.AsyncAfter(500, () => ausfuehrung.ShowAbschlussOverlayCommand.Execute(null));
        });

        /// <summary>
        /// Shows the explanation only outside edit mode; inside edit mode the command does nothing.
        /// </summary>
        public ICommand StatusFrameCommand
        {
            get => new Command(() =>
            {
                if (!IsBearbeitungsModusAktiv)
                    Popup.Show("Checklisten können nur im Rahmen der Ausführung eines Kundendienstauftrages geändert werden.",
                        "Checkliste nicht bearbeitbar");
            });
        }

        public ICommand BemerkungCommand
        {
            // Ignores any parameter that is not a KDCheck. In edit mode it opens an input
            // prefilled with the current remark; outside edit mode it only displays the remark.
            get => new Command((obj) =>
            {
                if (obj is KDCheck checkItem)
                {
                    if (IsBearbeitungsModusAktiv)
                    {
                        Popup.Show("", "Bemerkung", false,
                            "Übernehmen", null, null,
                            "Abbrechen", null, true, false, "",
                            false, "", null, true, checkItem.Bemerkung, 200, "", -1, new Action<string>((string result) =>
                            {
                                // When the justification feature is on and the remark is cleared
                                // while the item is Korrigiert or NichtOK, both flags are reset,
                                // even if only one was set. The empty remark is still written and
                                // saved afterwards.
                                if (checkItem.Korrigiert || checkItem.NichtOK)
                                {
                                    if (GlobalFeatures.ChecklisteBegruendungspflicht.IsSet() && string.IsNullOrEmpty(result))
                                    {
                                        Popup.Show("Der Status wurde abgewählt, da eine Begründung dafür erforderlich ist.",
                                            "");
                                        checkItem.Korrigiert = false;
                                        checkItem.NichtOK = false;
                                    }
                                }

                                checkItem.Bemerkung = result;
                                checkItem.Bearbeitet = true;
                                checkItem.SaveToDb();
                            }));
                    }
                    else
                    {
                        Popup.Show(checkItem.Bemerkung, "Bemerkung");
                    }
                }
            });
        }

        public ICommand TexteingabeCommand
        {
            // Unlike BemerkungCommand, this input is not gated by edit mode. The current
            // Eingabetext is used as the prefilled value.
            get => new Command((obj) =>
            {
                if (obj is KDCheck checkItem)
                {
                    Popup.Show("", checkItem.Leistungstext, false,
                        "Übernehmen", null, null,
                        "Abbrechen", null, true, true, checkItem.Eingabetext,
                        false, "", new Action<string>((string result) =>
                        {
                            checkItem.Eingabetext = result;
                            checkItem.Bearbeitet = true;
                            checkItem.SaveToDb();
                            // Finds the group that holds the item and reports the change so the
                            // row refreshes. If no group contains the item, the null-conditional
                            // call does nothing.
                            Checkliste.CheckItemGroups.FirstOrDefault(g =>
                                g.Contains(checkItem))?.ReportItemChange(checkItem);
                        }), false, "", 200, "", 50, null);
                }
            });
        }

        public ICommand OkCommand
        {
            // Toggles OK and saves, but reports nothing to the group, whereas ToggleOKCommand
            // looks the item up and notifies its group.
            get => new Command((obj) =>
            {
                if (obj is KDCheck checkItem)
                {
                    checkItem.OK = !checkItem.OK;
                    checkItem.Bearbeitet = true;
                    checkItem.SaveToDb();
                }
            });
        }

        /// <summary>
        /// A prompt appears only when switching NichtOK on while the justification feature is set
        /// and the remark is empty; switching it off never prompts. Example: NichtOK false,
        /// Bemerkung empty, feature on, user enters "defekt": Bemerkung becomes "defekt", NichtOK
        /// becomes true, and the item is saved. If the input is empty, nothing on the item changes.
        /// </summary>
        public ICommand NichtOkCommand => new Command((obj) =>
        {
            if (!(obj is KDCheck checkItem))
                return;

            if (!checkItem.NichtOK && GlobalFeatures.ChecklisteBegruendungspflicht.IsSet()
                                   && string.IsNullOrEmpty(checkItem.Bemerkung))
            {
                Popup.Show("Beim Status „Nicht OK“ ist eine Begründung erforderlich.", "Bemerkung erfassen", false,
                        "Übernehmen", null, null,
                        "Abbrechen", null, true, false, "",
                        false, "", null, true, checkItem.Bemerkung, 200, "", -1, new Action<string>((string result) =>
                {
                    if (string.IsNullOrEmpty(result))
                    {
                        Popup.Show("Der Status wurde nicht auf „Nicht OK“ gesetzt, da die Bemerkung nicht ausgefüllt wurde.", "");
                        return;
                    }

                    checkItem.Bemerkung = result;
                    checkItem.NichtOK = !checkItem.NichtOK;
                    checkItem.Bearbeitet = true;
                    checkItem.SaveToDb();
                }));

                // Leaves here so the direct toggle below does not run; in this case the toggle
                // happens only inside the prompt callback.
                return;
            }

            checkItem.NichtOK = !checkItem.NichtOK;
            checkItem.Bearbeitet = true;
            checkItem.SaveToDb();

        });



        /// <summary>
        /// Cached per instance after the first read. Because the check is for null, a setting that
        /// reads as null is looked up again on every access.
        /// </summary>
        string _CheckKorrText;
        public string CheckKorrText
        {
            get
            {
                if (_CheckKorrText == null)
                {
                    _CheckKorrText = Einstellung.Lesen(Einstellung.Keys.CheckKorrText, null);
                }
                return _CheckKorrText;
            }
        }

        /// <summary>
        /// Follows the same rules as NichtOkCommand, using the Korrigiert flag and the configurable
        /// label from CheckKorrText in the messages.
        /// </summary>
        public ICommand KorrigiertCommand => new Command((obj) =>
        {
            if (!(obj is KDCheck checkItem))
                return;

            if (!checkItem.Korrigiert && GlobalFeatures.ChecklisteBegruendungspflicht.IsSet()
                && string.IsNullOrEmpty(checkItem.Bemerkung))
            {
                // The label is read once here, so the prompt and its callback both show the same
                // text.
                var ktext = CheckKorrText;
                Popup.Show("Beim Status „" + ktext + "“ ist eine Begründung erforderlich.", "Bemerkung erfassen", false,
                        "Übernehmen", null, null,
                        "Abbrechen", null, true, false, "",
                        false, "", null, true, checkItem.Bemerkung, 200, "", -1, new Action<string>((string result) =>
                {
                    if (string.IsNullOrEmpty(result))
                    {
                        Popup.Show("Der Status wurde nicht auf „" + ktext + "“ gesetzt, da die Bemerkung nicht ausgefüllt wurde.", "");
                        return;
                    }

                    checkItem.Bemerkung = result;
                    checkItem.Korrigiert = !checkItem.Korrigiert;
                    checkItem.Bearbeitet = true;
                    checkItem.SaveToDb();
                }));

                return;
            }

            checkItem.Korrigiert = !checkItem.Korrigiert;
            checkItem.Bearbeitet = true;
            checkItem.SaveToDb();

        });

        /// <summary>
        /// Has no upper bound. The item is marked Bearbeitet and saved on every tap.
        /// </summary>
        public ICommand MengePlusCommand => new Command((obj) =>
        {
            if (obj is KDCheck checkItem)
            {
                checkItem.Anzahl += 1;
                checkItem.Bearbeitet = true;
                checkItem.SaveToDb();
            }
        });

        /// <summary>
        /// Clamps at zero: with Anzahl 0, Math.Max(-1, 0) keeps it at 0, yet the item is still
        /// marked Bearbeitet and saved.
        /// </summary>
        public ICommand MengeMinusCommand => new Command((obj) =>
        {
            if (obj is KDCheck checkItem)
            {
                checkItem.Anzahl = Math.Max(checkItem.Anzahl - 1, 0);
                checkItem.Bearbeitet = true;
                checkItem.SaveToDb();
            }
        });

        public ICommand ShowMengeOverlayCommand => new Command((obj) =>
        {
            if (obj is KDCheck checkItem)
            {
                // The current quantity is passed as the starting text. Only the computed result is
                // stored in Anzahl; the formula string is not kept.
                FormelPopup.Show(
                    (formel, ergebnis) =>
                    {
                        checkItem.Anzahl = ergebnis;
                        checkItem.Bearbeitet = true;
                        checkItem.SaveToDb();
                    },
                    checkItem.Anzahl.ToString());
            }

        });

        public ICommand ToggleAktivCommand => new Command((obj) =>
        {
            if (obj is KDCheck checkItem)
            {
                // Die Position wird über die Id statt über die Referenz ermittelt,
                // da die KDChecks inzwischen neu geladen worden sein können.
                var position = Checkliste.GetKDCheckPosition(c => c.LabelId == checkItem.LabelId);
                // i1 is the group index of the found item; a negative value means no item with
                // that LabelId was found, so the command logs and stops without changing anything.
                if (position.i1 < 0)
                {
                    // Dieser Fall sollte eigentlich gar nicht eintreten! Wenn er trotzdem einmal
                    // geschehen ist, hier per OnlineLog doch einmal die relevanten Werte mitschneiden.
                    Popup.Show("Aufgrund eines internen Problems konnte dieser Checklisten-Eintrag nicht "
                        + (checkItem.Aktiv ? "deaktiviert" : "aktiviert") + " werden.", "");
                    // Null-conditional fallbacks ("0", "unbekannt") keep the log call from failing
                    // when the checklist or its order is missing.
                    Tools.OnlineLog("ChecklisteViewModelAuge",
                        new Dictionary<string, string>
                        {
                            { "KdLfdNr", Checkliste?.AuftragLabelId.ToString() ?? "0" },
                            { "KdAuftrNr", Checkliste?.Auftrag?.Auftrnr ?? "unbekannt"},
                            { "CheckItem", checkItem.Leistungstext}
                        }, true);
                    return;
                }

                // The flag is flipped on the passed item. The change is reported to the group
                // found by LabelId, and only then is the item saved.
                checkItem.Aktiv = !checkItem.Aktiv;
                checkItem.Bearbeitet = true;
                Checkliste.CheckItemGroups[position.i1].ReportItemChange(checkItem);
                checkItem.SaveToDb();
            }
        });

        public ICommand ToggleOKCommand => new Command((obj) =>
        {
            // Uses the same LabelId lookup and failure handling as ToggleAktivCommand, but toggles
            // OK instead of Aktiv.
            if(obj is KDCheck checkItem)
            {
                // Hier gilt das gleich wie oben im anderen Command.
                var position = Checkliste.GetKDCheckPosition(c => c.LabelId == checkItem.LabelId);
                if (position.i1 < 0)
                {
                    // Dieser Fall sollte eigentlich gar nicht eintreten! Wenn er trotzdem einmal
                    // geschehen ist, hier per OnlineLog doch einmal die relevanten Werte mitschneiden.
                    Popup.Show("Aufgrund eines internen Problems konnte dieser Checklisten-Eintrag nicht "
                        + (checkItem.Aktiv ? "deaktiviert" : "aktiviert") + " werden.", "");
                    Tools.OnlineLog("ChecklisteViewModelAuge",
                        new Dictionary<string, string>
                        {
                            { "KdLfdNr", Checkliste?.AuftragLabelId.ToString() ?? "0" },
                            { "KdAuftrNr", Checkliste?.Auftrag?.Auftrnr ?? "unbekannt"},
                            { "CheckItem", checkItem.Leistungstext}
                        }, true);
                    return;
                }

                checkItem.OK = !checkItem.OK;
                checkItem.Bearbeitet = true;
                Checkliste.CheckItemGroups[position.i1].ReportItemChange(checkItem);
                checkItem.SaveToDb();
            }
        });

        #region Karteikarte
        /// <summary>
        /// Requires a KDCheck parameter that carries a Karteieintrag; otherwise only an error popup
        /// is shown. The input is prefilled with the entry's current Wert.
        /// </summary>
        public ICommand OpenKarteieintragEditorCommand =>
            new Command(obj =>
            {
                if (!(obj is KDCheck))
                {
                    Popup.Show("Fehler beim Editieren des Karteieintrages: Checklisteneintrag als CommandParameter erwartet.", "");
                    return;
                }

                var checkItem = (KDCheck) obj;

                if (checkItem.Karteieintrag == null)
                {
                    Popup.Show("Der Checklisteneintrag enthält keinen Karteieintrag.", "");
                    return;
                }

                string message = "";
                string entryvalue = checkItem.Karteieintrag.Wert;

                Popup.Show(
                    message,
                    checkItem.Karteieintrag.Eintrag,
                    false,

                    // buttonOK
                    "Übernehmen",

                    //callbackOK
                    null,

                    //long-tap
                    null,

                    // buttonCancel
                    "Abbrechen",

                    //callbackCancel
                    null,

                    true,
                    true,
                    entryvalue,
                    false,
                    "",
                    (result) =>
                    {
                        // Only the Karteieintrag is saved here; the check item itself is neither
                        // marked Bearbeitet nor saved.
                        checkItem.Karteieintrag.Wert = result;
                        checkItem.Karteieintrag.SaveToDb();
                    });
            }
        );
        /// <summary>
        /// Set once in InitializeViewModel from the checklist type. When true, the material and
        /// Karteikarte buttons and the sidebar entry are hidden.
        /// </summary>
        public bool IsKdAbschluss { get; set; }

        public bool IsMaterialVisible
        {
            get
            {
                if (IsKdAbschluss)
                {
                    return false;
                }
                // Also needs the material feature and a non-zero AuftragLabelId, which means the
                // checklist belongs to an order.
                return KundendienstFeatures.ShowMaterialerfassung.IsSet() && Checkliste.AuftragLabelId != 0;
            }
        }

        /// <summary>
        /// Evaluates to false when there is no order (null becomes true and is then negated) or
        /// when the order is sealed.
        /// </summary>
        public bool IsMaterialEnabled { get => !(Checkliste.Auftrag?.IsSealed ?? true); }

        /// <summary>
        /// Runs a database query on every read. It returns 0 when the feature is off, when there is
        /// no order, when the order is sealed, or when the order has no own material document;
        /// otherwise it counts the MatArtikel rows of that document.
        /// </summary>
        public int MaterialCount
        {
            get
            {
                if (!KundendienstFeatures.ShowMaterialerfassung.IsSet()
                    || (Checkliste.Auftrag?.IsSealed ?? true))
                {
                    return 0;
                }

                int count = 0;
                var matDok = MatDokument.GetOwnDokumentByKdLabelId(Checkliste.Auftrag.LabelId);
                if (matDok != null)
                {
                    // The using declaration disposes the connection at the end of the enclosing if
                    // block.
                    using var db = new SqliteDB();
                    count = db.MatArtikel.Where(a => a.DokId == matDok.Id).Count();
                }

                return count;
            }
        }

        /// <summary>
        /// Assigned in InitializeViewModel and delegates to
        /// KarteikarteEditViewModel.QrCodeZuweisen.
        /// </summary>
        public ICommand KarteikarteQrCodeZuweisenCommand { get; protected set; }

        public ICommand ShowMaterialCommand => new Command(async () =>
        {
            // Reuses or creates the order's material document so the list page always has a DokId
            // to show.
            var dokument = MatDokument.GetOrCreateDokumentForAuftrag(Checkliste.Auftrag);
            var matListeModel = new MatListeModel(PageTitle);
            await UpdateModel(matListeModel, new MatListeModel.MatListeParameters()
            {
                DokId = dokument.Id
            }, async () =>
            {
                var matListePage = new MatListePage(matListeModel);
                // Both the Fertig and the Back events trigger a recount, so the badge count is
                // refreshed whichever way the user leaves the list.
                matListePage.ViewModel.OnFertigClicked += OnMaterialChanged;
                matListePage.ViewModel.OnBackClicked += OnMaterialChanged;
                await ModulePage.PushAsync(matListePage);
                return true;
            });
        });

        private void OnMaterialChanged()
        {
            NotifyPropertyChanged(nameof(MaterialCount));
        }

        /// <summary>
        /// Checked in this order: closing checklist gives false, missing feature gives false, a
        /// single group with an AnlageLabelId gives true, and otherwise the checklist's own Anlage
        /// decides.
        /// </summary>
        public bool IsKarteikarteVisible
        {
            get
            {
                if (IsKdAbschluss)
                {
                    return false;
                }

                if (!CustomFeatures.ShowKarteikarte.IsSet())
                    return false;

                if (Checkliste.CheckItemGroups.Count == 1 &&
                    Checkliste.CheckItemGroups[0].AnlageLabelId > 0)
                    return true;

                return Checkliste.Anlage != null && Checkliste.Anlage.LabelId > 0;
            }
        }

        public bool IsKarteikarteEnabled { get => true; }

        public ICommand ShowKarteikarteCommand => new Command(async () =>
        {
            if (!CustomFeatures.ShowKarteikarte.IsSet())
            {
                Popup.Show("Um die Karteikarte sehen zu können, ist das Solrira-Recht 7-6 erforderlich.", "");
                return;
            }

            string anzeigenameAnlage = "";
            int anlageLabelId;

            // The checklist's own Anlage takes precedence; the single-group Anlage is used only as
            // a fallback. The display name stays empty if that group has no Anlage object.
            if (Checkliste.Anlage != null && Checkliste.Anlage.LabelId > 0)
            {
                anlageLabelId = Checkliste.Anlage.LabelId;
                anzeigenameAnlage = Checkliste.Anlage.Anzeigename;
            }
            else
            {
                if (Checkliste.CheckItemGroups.Count == 1 &&
                  Checkliste.CheckItemGroups[0].AnlageLabelId > 0)
                {
                    anlageLabelId = Checkliste.CheckItemGroups[0].AnlageLabelId;
                    if (Checkliste.CheckItemGroups[0].Anlage != null)
                    {
                        anzeigenameAnlage = Checkliste.CheckItemGroups[0].Anlage.Anzeigename;
                    }
                }
                else
                {
                    Popup.Show("Die Anlage konnte nicht ermittelt werden.", "");
                    return;
                }
            }

            // The locally stored card is loaded first so that it can be shown even without a
            // connection.
            var karteikarte = Models.Karteikarte.FromDb(anlageLabelId);

            var connected = DependencyService.Get<ConnectionStatus>().IsConnected();
            // Offline, the page opens only if cached entries exist. Example: offline with 3 local
            // entries shows those 3 entries without contacting Solrira.
            if (!connected && karteikarte.Eintraege.Count == 0)
            {
                Popup.Show("Sie sind nicht mit dem Internet verbunden und die Karteikarte konnte auf dem Gerät nicht gefunden werden.", "");
                return;
            }

            // Online, the card is refreshed behind a loading overlay. A returned error is shown
            // only if no entries remain; with cached entries and an error, the cached card is
            // opened without a message.
            if (connected)
            {
                LoadingOverlay loadingOverlay = new LoadingOverlay("", "Karteikarte wird geladen", false);
                await loadingOverlay.Show();

                string errorMessage = await karteikarte.UpdateFromSolrira();

                await loadingOverlay.FadeOutAndPop();

                if (karteikarte.Eintraege.Count == 0 && !string.IsNullOrEmpty(errorMessage))
                {
                    Popup.Show("Fehler beim Laden der Karteikarte: " + errorMessage, "");
                    return;
                }

                if (karteikarte.Eintraege.Count == 0)
                {
                    Popup.Show("Es steht keine Karteikarte zur Verfügung.", "");
                    return;
                }
            }

            await ModulePage.PushAsync(new KarteikartenPage(new KarteikartenModel(PageTitle, karteikarte, anzeigenameAnlage)));
        });
        #endregion

        /// <summary>
        /// Shown only for an editable checklist that offers at least one of the Karteikarte or
        /// material buttons.
        /// </summary>
        public bool IsToolbarVisible { get => (IsKarteikarteVisible || IsMaterialVisible) && Checkliste.IsBearbeitbar; }


        /// <summary>
        /// All setup happens in InitializeViewModel; the optional arguments default to null or
        /// false.
        /// </summary>
        public ChecklisteViewModel(string previousPageTitle, KDCheck.ChecklisteArt checklisteArt, 
            KDAuftr? auftrag = null, Anlage? anlage = null, ItemObservableCollection<KDCheckGroup>? kdCheckObservableCollection = null,
            bool fromChecklisten = false)
        {
            InitializeViewModel(previousPageTitle,
                auftrag,
                anlage,
                checklisteArt,
                kdCheckObservableCollection,
                fromChecklisten);
        }
        #endregion


        bool _FromChecklisten;
        /// <summary>
        /// Set from the constructor argument and raises a change notification when it is changed.
        /// </summary>
        public bool FromChecklisten
        {
            get
            {
                return _FromChecklisten;
            }
            set
            {
                _FromChecklisten = value;
                NotifyPropertyChanged(nameof(FromChecklisten));
            }
        }
        #region Methods

        /// <summary>
        /// The home button is hidden while editing, so leaving goes through NavigateBackCommand,
        /// which saves the checklist first.
        /// </summary>
        public override bool IsHomebuttonVisible()
        {
            return !IsBearbeitungsModusAktiv;
        }

        public override List<SidebarContentGroup> GetAdditionalSidebarContent()
        {
            // The label is built from the current state: it reads "ein" while inactive items are
            // hidden and "aus" while they are shown.
            if (IsSidebarButtonIndicatorVisible)
            {
                return new List<SidebarContentGroup>()
                {
                    new SidebarContentGroup("Checkliste")
                    {
                        new SidebarContent()
                        {
                            Text = "Inaktive Einträge " + (InactiveItemsAusblenden ? "ein" : "aus") + "blenden",
                            Command = SichtbarkeitInaktiveUmschaltenCommand,
                            Source = "anzeigen.png"
                        }
                    }
                };
            }

            return base.GetAdditionalSidebarContent();
        }

        /// <summary>
        /// IsKdAbschluss is set before the branch because it decides whether the closing template
        /// is copied. A passed group collection skips both the database load and the template copy,
        /// and replaces the groups of a new Checkliste.
        /// </summary>
        private void InitializeViewModel(string previousPageTitle, KDAuftr? auftrag, Anlage? anlage, 
            KDCheck.ChecklisteArt checklisteArt, ItemObservableCollection<KDCheckGroup>? kdCheckObservableCollection = null,
            bool fromChecklisten = false)
        {
            PreviousPageTitle = previousPageTitle;
            PageTitle = "Checkliste";

            FromChecklisten = fromChecklisten;

            IsKdAbschluss = checklisteArt == KDCheck.ChecklisteArt.KDABSCHLUSS;

            if (kdCheckObservableCollection != null)
            {
                Checkliste = new Models.Checkliste(auftrag, anlage)
                {
                    CheckItemGroups = kdCheckObservableCollection
                };
            }
            else
            {
                if(auftrag != null && IsKdAbschluss)
                {
                    Models.Checkliste.CopyAbschlussVorlageIfNeeded(auftrag);
                }
                Checkliste = Models.Checkliste.GetFromDb(auftrag, anlage, checklisteArt == KDCheck.ChecklisteArt.KDABSCHLUSS);
            }

            // Only switches edit mode on; a checklist that is not editable keeps the default
            // false.
            if (Checkliste.IsBearbeitbar)
            {
                IsBearbeitungsModusAktiv = true;
            }

            KarteikarteQrCodeZuweisenCommand = new Command(KarteikarteEditViewModel.QrCodeZuweisen);

            // Requiring at least one group here also guarantees the index [0] used in
            // SichtbarkeitInaktiveUmschaltenCommand.
            IsSidebarButtonIndicatorVisible = !IsKdAbschluss && this.Checkliste.CheckItemGroups.Count > 0;
        }

        /// <summary>
        /// Delegates to the checklist's own update and passes its string result through unchanged.
        /// </summary>
        public async Task<string> UpdateFromSolrira()
        {
            return await Checkliste.UpdateFromSolrira();
        }
        #endregion
    }
}
