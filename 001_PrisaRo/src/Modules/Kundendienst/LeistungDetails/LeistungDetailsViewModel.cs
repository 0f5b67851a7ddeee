/*
 * Drives the detail page on which one service entry (Leistung) of a customer-service order
 * (Auftrag) or of a project is created, viewed and edited. Each constructor fills in either
 * Auftrag or Projekt, loads the hour types, and then either snapshots an existing entry into
 * OriginalLeistung or creates and saves a new one. After that, InitializeViewModel picks the
 * time-entry mode. Most edit commands open a picker or overlay, and their callback attaches the
 * live Leistung to a fresh SqliteDB context, changes it and saves at once. Time edits then rebuild
 * ErfassungskontrolleListe. Fertig checks the entry before SaveLeistungAndLeave marks it finished,
 * and the back command restores the snapshot when the user discards changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using PrisaRo.Data;
using Xamarin.Forms;
using System.Windows.Input;
using PrisaRo.Data.Database;
using PrisaRo.Models;
using Stundenart = PrisaRo.Data.Stundenart;
using static PrisaRo.Models.Feature;
using PrisaRo.Overlays;
using System.Threading.Tasks;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Buchungen;
using PrisaRo.Modules.Leistung.Arbeitskategorien;
using PrisaRo.Controls;
using PrisaRo.Modules.CombinedGallery;
using PrisaRo.Modules.CombinedGallery.Settings;
using PrisaRo.Modules.Fotos;
using PrisaRo.Modules.FotosLegacy;
using System.Linq.Expressions;
using PrisaRo.Data.FileSystem;
using PrisaRo.Enums;
using System.Globalization;
using PrisaRo.Modules.TeamSelection;
using PrisaRo.Interfaces;
using Xamarin.Essentials;

namespace PrisaRo.Modules.Kundendienst.LeistungDetails
{
    using Leistung = PrisaRo.Data.Leistung;

    /// <summary>
    /// Because it implements ITeamSelectionDelegate, the view model passes itself as Delegate to
    /// the team selection page and gets TeamSelected back from it. ZeitmeldungenCountChanged
    /// refreshes the stamp-clock properties and is also called every 10 seconds by the timer
    /// started in InitializeViewModel. Only one of Auftrag and Projekt is ever set, and nearly
    /// every branch below tests Auftrag first and Projekt second.
    /// </summary>
    public class LeistungDetailsViewModel : ModulePageViewModel, ITeamSelectionDelegate, IStempeluhrDelegate
    {
        /// <summary>
        /// Backing field for edit mode. The two constructors for new entries set it to true. For
        /// existing entries it stays false until BearbeitenCommand switches to edit mode.
        /// </summary>
        bool _IsInBearbeitung = false;
        /// <summary>
        /// Cached summary rows that the page binds to. They are rebuilt by
        /// CalculateErfassungKontrolleListe after each time, team or mode change, not on every
        /// read.
        /// </summary>
        List<Erfassungskontrolle> _ErfassungskontrolleListe = null;
        /// <summary>
        /// Lazy cache for LocalImagesCount. Null means the rows have not been counted yet.
        /// SetLocalImageCountValueToDefault puts it back to null so that the next read counts
        /// again.
        /// </summary>
        int? _LocalImagesCount = null;
        /// <summary>
        /// While false, the Dauer, Von, Bis and Pause pickers keep InRechnungZeit in step with the
        /// recorded time. Once the user picks InRechnungZeit by hand, it becomes true and the
        /// automatic sync stops. InitializeViewModel sets it to true for existing entries that
        /// already have an InRechnungZeit.
        /// </summary>
        private bool _InRechnungZeitManuallySet = false;
        /// <summary>
        /// The photo-documentation setting is read once, when the view model is built. A value of
        /// "1" blocks finishing an order entry without photos (FotoMissing). A value of "2" only
        /// warns (FotoMissingButNotNecessary). ShowFotos also uses it to decide whether uploads are
        /// allowed outside edit mode.
        /// </summary>
        private string KdFotodokumentationspflicht = Einstellung.Lesen(Einstellung.Keys.Fotodokumentationspflicht);

        /// <summary>
        /// Set only by the order constructors. When it is non-null, Projekt is null, and the page
        /// works in customer-service terms: order hour types, order zeit features, KDLeistung files
        /// and AnfahrtKm.
        /// </summary>
        public KDAuftr Auftrag { get; protected set; }
        public Projekt Projekt { get; protected set; }
        /// <summary>
        /// Snapshot taken with Leistung.Copy() before any edit, for existing entries only. It stays
        /// null for entries created by this view model. The back command uses that null to tell
        /// "discard new entry" apart from "restore old state", and IsLoeschenButtonVisible uses it
        /// to hide deletion.
        /// </summary>
        public Leistung OriginalLeistung { get; protected set; }
        /// <summary>
        /// The live entity that every command attaches to its own short-lived SqliteDB context and
        /// saves right away. Changes are therefore already stored while the page is still open.
        /// </summary>
        public Leistung Leistung { get; protected set; }
        public ArbeitskategorienModel ArbeitskategorienModel { get; protected set; }

        /// <summary>
        /// Hour types ordered by Reihenfolge. Orders load them with project id 0, projects with
        /// their own LabelId. For new entries the first element becomes the default Stundenart.
        /// </summary>
        public List<Stundenart> Stundenarten { get; set; }

        public ILeistungDelegate LeistungDelegate { get; set; }

        /// <summary>
        /// Evaluated once, when the view model is built. A later change to the feature flag does
        /// not affect an open page.
        /// </summary>
        public bool IsTeambuchungEnabled { get; } = PrisaRo.Models.Feature.CustomFeatures.Teambuchung.IsSet();

        /// <summary>
        /// Set by the view. ShowZulagenPickerCommand uses it to scroll to the newly added Zulage. A
        /// null value simply skips the scrolling.
        /// </summary>
        public IScrollable Scrollable { get; set; }

        public int NumberFotos { get; set; }


        /// <summary>
        /// Many bound properties depend on edit mode. The setter raises a change notification for
        /// each of them, so any new property derived from IsInBearbeitung must also be added to
        /// this list, or the UI will not refresh it.
        /// </summary>
        public bool IsInBearbeitung
        {
            get
            {
                return _IsInBearbeitung;
            }

            set
            {
                _IsInBearbeitung = value;

                NotifyPropertyChanged(nameof(IsBearbeitenButtonVisible));
                NotifyPropertyChanged(nameof(IsDauerAuswahlEnabled));
                NotifyPropertyChanged(nameof(IsUhrzeitAuswahlEnabled));
                NotifyPropertyChanged(nameof(IsArbeitswertAuswahlEnabled));
                NotifyPropertyChanged(nameof(IsMitarbeiterButtonEnabled));
                NotifyPropertyChanged(nameof(IsInBearbeitung));
                NotifyPropertyChanged(nameof(IsStundenartPickerEnabled));
                NotifyPropertyChanged(nameof(AreZulagenVisible));
                NotifyPropertyChanged(nameof(IsAddingZulageAllowed));
                NotifyPropertyChanged(nameof(IsZusatzarbeitSwitchEnabled));
            }
        }

        public bool IsAddingZulageAllowed
        {
            get
            {
                // At most four Zulagen can be added. With three in the collection the check 3 < 4
                // still allows one more, and with four it returns false.
                return IsInBearbeitung && Leistung.ZulagenCollection.Count < 4;
            }
        }

        public List<Erfassungskontrolle> ErfassungskontrolleListe
        {
            get
            {
                return _ErfassungskontrolleListe;
            }

            set
            {
                _ErfassungskontrolleListe = value;
                NotifyPropertyChanged(nameof(ErfassungskontrolleListe));
            }
        }


        public bool IsStundenartPickerEnabled
        {
            get
            {
                // The picker is only enabled when there is a real choice. With exactly one hour
                // type, or none loaded, it stays disabled even in edit mode.
                return IsInBearbeitung && Stundenarten != null && Stundenarten.Count > 1;
            }
        }

        public bool ShowFotosButton
        {
            get
            {
                // With the new gallery the photos button always shows. Otherwise it hides once the
                // entry has been uploaded.
                return IsNewGalleryFeatureSupported || Leistung.UploadStatus != UploadStatus.Uploaded;
            }
        }

        public bool AreZulagenVisible
        {
            get
            {
                // Outside edit mode the Zulagen section only shows when there is at least one
                // Zulage to display. In edit mode it always shows so that Zulagen can be added.
                return IsInBearbeitung || Leistung.ZulagenCollection.Count > 0;
            }
        }


        public bool FahrtstreckeErfassbar
        {
            get
            {
                /*
                 * Hat die Leistung bereits eine AnfahrtKm -> Immer sichtbar
                 * Hat die Leistung eine Auftrag
                 * FahrtstreckeErfassbar                            1       gesetzt
                 * KmAusZeitwirtschaft                              1       gesetzt
                 * KmAusZeitwirtschaftNurWennKmInAnlOdAdr           1       gesetzt             und Anfahrtart in Anlage oder Adresse
                 */

                if (Leistung.AnfahrtKm > 0)
                {
                    // An entry that already carries kilometres always shows the field, so stored
                    // data never becomes invisible, whatever the settings say.
                    return true;
                }

                if (Auftrag == null)
                {
                    return false;
                }

                // Tools.Obj2Int turns each stored setting into a number, and anything at or below
                // zero counts as switched off. Both FahrtstreckeErfassbar and KmAusZeitwirtschaft
                // must be on before the order's Anfahrtart is even looked at.
                if (Tools.Obj2Int(Einstellung.Lesen(Einstellung.Keys.FahrtstreckeErfassbar)) <= 0)
                {
                    return false;
                }

                if (Tools.Obj2Int(Einstellung.Lesen(Einstellung.Keys.KmAusZeitwirtschaft)) <= 0)
                {
                    return false;
                }

                if (Tools.Obj2Int(Einstellung.Lesen(Einstellung.Keys.KmAusZeitwirtschaftNurWennKmInAnlOdAdr)) <= 0)
                {
                    // With the third setting off there is no limit on the kind of travel, so the
                    // field shows for every order. With it on, only orders whose AnfahrtArt is not
                    // AnfahrtsZone get the field. For example, settings 1/1/1 on an order with
                    // AnfahrtsZone give false.
                    return true;
                }

                return Auftrag.AnfahrtArt != Enums.KDAnfahrtArt.AnfahrtsZone;
            }
        }



        public bool IsBuchungshinweisVisible
        {
            get
            {
                // Both the LabelVersion requirement check and the HinweisZurBuchungAnzeigen
                // feature must pass before the internal booking note can be shown and edited.
                return LabelVersion.IsSolriraVersionRequirementFulfilled(5, 96, new DateTime(2021, 10, 1)) && GlobalFeatures.HinweisZurBuchungAnzeigen.IsSet();
            }
        }

        public bool IsMitarbeiterButtonEnabled
        {
            get
            {
                // Changing the employee needs edit mode plus either team booking or the feature
                // that allows booking for other employees. SelectMitarbeiterOrTeamCommand makes
                // the same distinction.
                return IsInBearbeitung && (IsTeambuchungEnabled || CustomFeatures.BuchenFuerAndereMitarbeiter.IsSet());
            }
        }

        public bool IsDauerVisible
        {
            get
            {
                // The mode the page opened in always stays visible, so an entry stored in Dauer
                // mode can still be shown when the Dauer feature is now switched off. Otherwise
                // the order's or project's zeit feature decides. With neither Auftrag nor Projekt,
                // nothing is visible. IsUhrzeitVisible and IsArbeitswertVisible follow the same
                // pattern.
                if (StartZeitModus == Leistung.ZeitModus.Dauer)
                {
                    return true;
                }

                if (Auftrag != null)
                {
                    return GlobalFeatures.KundendienstZeiten.IsDauerSet();
                }

                if (Projekt != null)
                {
                    return GlobalFeatures.ProjektZeiten.IsDauerSet();
                }

                return false;
            }
        }

        public bool IsDauerAuswahlEnabled
        {
            get
            {
                // The selection button of the mode that is already active is disabled, so in edit
                // mode the user can only pick one of the other modes. IsUhrzeitAuswahlEnabled and
                // IsArbeitswertAuswahlEnabled work the same way.
                return !IsDauerChecked && IsInBearbeitung;
            }
        }

        public bool IsUhrzeitAuswahlEnabled
        {
            get
            {
                return !IsUhrzeitChecked && IsInBearbeitung;
            }
        }

        public bool IsArbeitswertAuswahlEnabled
        {
            get
            {
                return !IsArbeitswertChecked && IsInBearbeitung;
            }
        }

        public bool IsUhrzeitVisible
        {
            get
            {
                // Same rule as IsDauerVisible, for the Von/Bis mode.
                if (StartZeitModus == Leistung.ZeitModus.VonBisZeit)
                {
                    return true;
                }

                if (Auftrag != null)
                {
                    return GlobalFeatures.KundendienstZeiten.IsUhrzeitSet();
                }

                if (Projekt != null)
                {
                    return GlobalFeatures.ProjektZeiten.IsUhrzeitSet();
                }

                return false;
            }
        }

        public bool IsArbeitswertVisible
        {
            get
            {
                // Same rule as IsDauerVisible, for the Arbeitswerte mode.
                if (StartZeitModus == Leistung.ZeitModus.Arbeitswerte)
                {
                    return true;
                }

                if (Auftrag != null)
                {
                    return GlobalFeatures.KundendienstZeiten.IsArbeitswertSet();
                }

                if (Projekt != null)
                {
                    return GlobalFeatures.ProjektZeiten.IsArbeitswertSet();
                }

                return false;
            }
        }

        public bool IsZeitauswahlVisible
        {
            get
            {
                // The mode switch only makes sense when at least two modes can be shown. For
                // example, Dauer and Uhrzeit visible with Arbeitswert hidden gives a count of 2,
                // so it shows. A single visible mode hides the switch.
                return new bool[] { IsDauerVisible, IsUhrzeitVisible, IsArbeitswertVisible }.Where(c => c == true).Count() > 1;
            }
        }

        public string FotosText
        {
            get
            {
                // Any local image row for this entry, whatever its upload state, puts a "!" marker
                // on the photos button. Reading this property triggers the lazy count in
                // LocalImagesCount.
                if (LocalImagesCount > 0)
                {
                    return "!";
                }
                else
                {
                    return String.Empty;
                }
            }
        }

        public int LocalImagesCount
        {
            get
            {
                // Counted only on the first read, with its own SqliteDB context. Rows must match
                // this entry's Id and the entity type of the page: KDLeistung for orders,
                // Projektleistung for projects. The result is cached until
                // SetLocalImageCountValueToDefault clears it.
                if (_LocalImagesCount == null)
                {
                    using (var db = new SqliteDB())
                    {
                        if (Auftrag != null)
                        {
                            _LocalImagesCount = db.LocalFiles.Count(x => x.LeistungId == Leistung.Id && x.EntityTypeSource == FileEntityType.KDLeistung);
                        }
                        else if (Projekt != null) 
                        {
                            _LocalImagesCount = db.LocalFiles.Count(x => x.LeistungId == Leistung.Id && x.EntityTypeSource == FileEntityType.Projektleistung);
                        }
                    }
                }

                return _LocalImagesCount.Value;
            }
        }

        public void SetLocalImageCountValueToDefault()
        {
            // Clearing the cache makes the next read of LocalImagesCount or FotosText query the
            // database again. That matters after images have been taken or removed elsewhere.
            _LocalImagesCount = null;
        }


        public bool IsBearbeitenButtonVisible
        {
            get
            {
                // The Bearbeiten button shows only outside edit mode, and only when
                // IsBearbeitungPossible allows editing at all.
                return !IsInBearbeitung && IsBearbeitungPossible;
            }
        }

        public bool IsBearbeitungPossible
        {
            get
            {
                // Editing is refused for a sealed order, and for a finished entry (IsFertig == 1)
                // on a project that no longer allows capture. In every other case editing depends
                // only on the upload state: NotTried allows it, and any upload attempt, successful
                // or not, blocks it.
                if (Auftrag != null && Auftrag.IsSealed)
                {
                    return false;
                }

                if (Projekt != null && !Projekt.IsErfassungMoeglich && Leistung.IsFertig == 1)
                {
                    return false;
                }

                return Leistung.UploadStatus == UploadStatus.NotTried;
            }
        }

        public bool IsLoeschenButtonVisible
        {
            get
            {
                // Here the sealed check goes through the entry's own Auftrag navigation, not the
                // page's Auftrag. Entries created on this page have no OriginalLeistung, so they
                // cannot be deleted here; the back command discards them instead. Entries that
                // have been uploaded at least once cannot be deleted either.
                if (Leistung.Auftrag != null && Leistung.Auftrag.IsSealed)
                {
                    return false;
                }

                return OriginalLeistung != null && Leistung.UploadStatus == UploadStatus.NotTried;
            }
        }

        public bool IsOrtVisible
        {
            get
            {
                return GlobalFeatures.ShowOrt.IsSet();
            }
        }

        public bool IsOhneBerechnungSwitchVisible
        {
            get
            {
                // The switch needs a Stundenart and an order. A negative OhneBerechnung on the
                // hour type hides it, while 0 or more shows it.
                if (Leistung.Stundenart == null)
                {
                    return false;
                }

                if (Auftrag == null)
                {
                    return false;
                }

                return Leistung.Stundenart.OhneBerechnung >= 0;
            }
        }

        public bool IsOhneBerechnungSwitchToggled
        {
            get
            {
                return Leistung.OhneBerechnung > 0;
            }

            set
            {
                // The value is stored as 1 or 0 and written only when it actually changes. A
                // binding that repeats the current value causes no database write.
                if (Leistung.OhneBerechnung <= 0 && value == true)
                {
                    using (var db = new SqliteDB())
                    {
                        db.Attach(Leistung);
                        Leistung.OhneBerechnung = 1;
                        db.SaveChanges();
                    }
                }
                else if (Leistung.OhneBerechnung > 0 && value == false)
                {
                    using (var db = new SqliteDB())
                    {
                        db.Attach(Leistung);
                        Leistung.OhneBerechnung = 0;
                        db.SaveChanges();
                    }
                }
            }
        }


        public bool IsZusatzarbeitSwitchVisible
        {
            get
            {
                // Only project entries can be marked as Zusatzarbeit, and only when the
                // LabelVersion requirement check passes. Order pages never show the switch.
                if (Auftrag != null)
                {
                    return false;
                }

                if (Projekt == null)
                {
                    return false;
                }

                return LabelVersion.IsSolriraVersionRequirementFulfilled(5, 99, new DateTime(2023, 11, 10));
            }
        }

        public bool IsZusatzarbeitSwitchEnabled
        {
            get
            {
                if (!IsInBearbeitung)
                {
                    return false;
                }

                if (Leistung.Stundenart == null)
                {
                    return false;
                }

                // When the hour type carries Regiekennzeichen, choosing it has already set
                // IsZusatzarbeit to true, and the switch is locked so the flag cannot be cleared.
                if (Leistung.Stundenart.Regiekennzeichen)
                {
                    return false;
                }

                return true;
            }
        }

        public bool IsZusatzarbeitSwitchToggled
        {
            get
            {
                return Leistung.IsZusatzarbeit;
            }

            set
            {
                // Unlike IsOhneBerechnungSwitchToggled, every set attaches the entry and saves,
                // even when the value has not changed.
                using (var db = new SqliteDB())
                {
                    db.Attach(Leistung);
                    Leistung.IsZusatzarbeit = value;
                    db.SaveChanges();
                }
            }
        }

        public ICommand BearbeitenCommand
        {
            get
            {
                return new Command(() =>
                {
                    // An unfinished entry (IsFertig 0) goes straight into edit mode. Only a
                    // finished entry has its project status checked first.
                    if (Leistung.IsFertig == 0)
                    {
                        ChangeToBearbeitungsmodus();
                        return;
                    }

                    // For an order the status comes from the order's project, if it has one. With
                    // no project at all, the check is skipped and edit mode starts at once.
                    Projekt projekt = null;
                    if (Auftrag != null)
                    {
                        projekt = Auftrag.Projekt;
                    }
                    else if (Projekt != null)
                    {
                        projekt = Projekt;
                    }

                    if (projekt != null)
                    {
                        (var result, var message) = projekt.StatusPruefen();
                        // OK falls through to edit mode. Stop only shows the message. Warnung asks
                        // the user and enters edit mode only from the confirm callback, which is
                        // why that case returns right away.
                        switch (result)
                        {
                            case Projekt.StatusPruefergebnis.OK:
                                break;
                            case Projekt.StatusPruefergebnis.Stop:
                                Popup.Show(message);
                                return;
                            case Projekt.StatusPruefergebnis.Warnung:
                                Popup.Show($"{message}Trotzdem weiter (Status ignorieren)?", "Projektstatus", false, "Trotzdem weiter", null, () => ChangeToBearbeitungsmodus(), "Nein", null);
                                return;
                        }
                    }

                    ChangeToBearbeitungsmodus();
                });
            }
        }

        void ChangeToBearbeitungsmodus()
        {
            // The flag is set before the database work, so the bound controls switch to editable
            // even while the save is running.
            IsInBearbeitung = true;

            using (var db = new SqliteDB())
            {
                db.Attach(Leistung);

                //PropertyChanged ausführen und setzen
                Leistung.IsFertig = 0;

                // The query is materialised with ToList before the loop changes the rows. Every
                // file of this entry whose upload is not Done gets IsUploadable cleared, in the
                // same context as the IsFertig change, and both are stored by the single
                // SaveChanges.
                foreach (LocalFile file in (from f in db.LocalFiles where f.LeistungId == Leistung.Id && f.UploadStatus != FileUploadStatus.Done select f).ToList())
                {
                    file.IsUploadable = false;
                }

                db.SaveChanges();
            }
        }

        public ICommand LoeschenCommand
        {
            get
            {
                // Deletion only happens in the confirm callback. After Leistung.Delete the page is
                // popped, and LeistungDelegate is not called on this path.
                return new Command(() =>
                {
                    Popup.Show("Soll die Leistung gelöscht werden?", "", false, "Ja", null, () =>
                    {
                        Leistung.Delete();
                        ModulePage.PopAsync(true);
                    }, "Abbrechen", null);
                });
            }
        }

        public ICommand FertigCommand { get; protected set; }
        public ICommand ShowFotosCommand { get; protected set; }

        ICommand LeistungDetailsNavigateBackCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Not in edit mode means nothing needs restoring, so the page pops and the
                    // delegate is told about the current entry.
                    if (!IsInBearbeitung)
                    {
                        await ModulePage.PopAsync(true);
                        LeistungDelegate?.LeistungFertig(Leistung);
                        return;
                    }
                    else if (OriginalLeistung == null)
                    {
                        // A new entry was already saved by its constructor. Leaving without
                        // finishing therefore has to delete it, once the user confirms.
                        Popup.Show("Soll die neue Leistung verworfen werden?", "", false, "Ja", null, () =>
                        {
                            Leistung.Delete();
                            ModulePage.PopAsync(true);
                        }, "Abbrechen", null);
                        return;
                    }
                    else if (!OriginalLeistung.Equals(Leistung))
                    {
                        // Because every edit was saved at once, undoing means replacing the stored
                        // row with the snapshot. The live entity is removed and OriginalLeistung
                        // is added in one SaveChanges, and the delegate is notified afterwards.
                        Popup.Show("Sie haben die Leistung bearbeitet. Sollen die Änderungen verworfen werden?", "", false, "Ja", null, async () =>
                        {
                            using (var db = new SqliteDB())
                            {
                                db.Leistungen.Remove(Leistung);
                                db.Leistungen.Add(OriginalLeistung);
                                db.SaveChanges();
                            }
                            await ModulePage.PopAsync(true);
                            LeistungDelegate?.LeistungFertig(Leistung);
                        }, "Abbrechen", null);
                        return;
                    }

                    // Die PropertyChanged Werte sollen nicht ausgeführt werden
                    //       Die Leistung in einmalig in der DB anfassen

                    if (Leistung.IsFertig != OriginalLeistung.IsFertig)
                    {
                        using (var db = new SqliteDB())
                        {
                            db.Attach(Leistung);
                            Leistung.IsFertig = OriginalLeistung.IsFertig;
                            db.SaveChanges();
                        }
                    }

                    await ModulePage.PopAsync(true);
                });
            }
        }


        public ICommand ShowDatumDatepickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    Overlays.DatePicker.Show(Leistung.Datum, (result) =>
                    {
                        // The range is read again each time a date is picked, and only the date
                        // part of the picked value is compared. A date outside the range shows the
                        // limits and is not stored, so Leistung.Datum keeps its old value.
                        var (minimalesDatum, maximalesDatum) = GetMinAndMaxDatum();
                        if (result.Date < minimalesDatum || result.Date > maximalesDatum)
                        {
                            Popup.Show($"Das Leistungsdatum liegt außerhalb des möglichen Buchungszeitraumes: {minimalesDatum.ToShortDateString()} - {maximalesDatum.ToShortDateString()}{Environment.NewLine}{Environment.NewLine}Sie finden die Einstellung in Solrira:{Environment.NewLine} Einstellungen → Programmbereiche → Personal → Personal erfassen → Zeitbuchen",
                                   "Leistungsdatum außerhalb des Buchungszeitraumes");
                        }
                        else
                        {
                            using (var db = new SqliteDB())
                            {
                                db.Attach(Leistung);
                                Leistung.Datum = result;
                                db.SaveChanges();
                            }
                        }
                    });
                });
            }
        }

        public ICommand SelectMitarbeiterOrTeamCommand
        {
            get
            {
                return new Command(async () =>
                {
                    if (IsTeambuchungEnabled)
                    {
                        List<Personal> openTeam;
                        // The team page opens with the current team. When there is none, it opens
                        // with a one-person list holding only the current Monteur. The result
                        // comes back through TeamSelected because Delegate is set to this view
                        // model.
                        if (Leistung.TeamListe == null || Leistung.TeamListe.Count == 0)
                        {
                            openTeam = new List<Personal>() { Leistung.Monteur };
                        }
                        else
                        {
                            openTeam = Leistung.TeamListe;
                        }

                        await ModulePage.PushAsync(new TeamSelectionPage(new Modules.TeamSelection.TeamSelectionViewModel(PageTitle, openTeam) { Delegate = this }));
                    }
                    else if (CustomFeatures.BuchenFuerAndereMitarbeiter.IsSet())
                    {
                        // Without team booking, a single employee is picked from the commercial
                        // staff list with the current Monteur preselected. The picked object is
                        // cast back to Personal and saved as Monteur.
                        PickerPage.Show(new List<ILabelObject>(Personal.GewerblichPersonal), Leistung.Monteur.LabelId, result =>
                        {
                            using (var db = new SqliteDB())
                            {
                                db.Attach(Leistung);
                                Leistung.Monteur = (Personal)result;
                                db.SaveChanges();
                            }
                        }, null, "Mitarbeiter wählen");
                    }
                    else
                    {
                        Popup.Show("Der Mitarbeiter darf nicht gewechselt werden.");
                    }
                });
            }
        }

        List<Erfassungskontrolle> CalculateErfassungKontrolleListe()
        {
            // Builds the read-only summary rows shown under the time inputs. A non-empty TeamListe
            // selects the team layout (per-Monteur and team totals); otherwise the single-person
            // layout is used. Only rows with a positive value are added, and a negative work time
            // adds a red warning row instead. isArbeitswerteSet needs both the feature and an
            // order (KdLfdnr > 0).
            var isTeamleistung = Leistung.TeamListe.Count > 0;
            var isArbeitswerteSet = GlobalFeatures.ArbeitswerteAnzeigen.IsSet() && Leistung.KdLfdnr > 0;
            var erfassungsKontrolleListe = new List<Erfassungskontrolle>();

            // The default text colour is taken from the application resources, so the rows match
            // the theme. The negative-time warning alone uses Color.Red.
            Application.Current.Resources.TryGetValue("TextColorDefault", out var color);
            var textColor = (Color)color;

            if (isTeamleistung)
            {
                (var durchschnittsdauer, var arbeitswert) = Leistung.GetEffektiveLeistungszeiten(false, false, true, true);

                // && binds tighter than ||. The per-Monteur work row therefore appears in Von/Bis
                // mode, or in Dauer mode only when Arbeitswerte display is on. It never appears in
                // Arbeitswerte mode.
                if (IsUhrzeitChecked || IsDauerChecked && isArbeitswerteSet)
                {
                    if (durchschnittsdauer > TimeSpan.Zero || arbeitswert > 0)
                    {
                        erfassungsKontrolleListe.Add(new Erfassungskontrolle { Beschriftung = "Arbeitszeit je Monteur: ", Text = Leistung.ErfassteDauerToString(durchschnittsdauer, arbeitswert), TextColor = textColor });
                    }
                }

                (var effDurchschnittsdauer, var effArbeitswert) = Leistung.GetEffektiveLeistungszeiten(true, false, true, true);
                if (effDurchschnittsdauer > TimeSpan.Zero || effArbeitswert > 0)
                {
                    erfassungsKontrolleListe.Add(new Erfassungskontrolle { Beschriftung = $"Arbeitszeit des Teams: ", Text = Leistung.ErfassteDauerToString(effDurchschnittsdauer, effArbeitswert), TextColor = textColor });
                }

                // The negative warning is based on the per-Monteur values from the first call, not
                // on the team totals.
                if (durchschnittsdauer < TimeSpan.Zero || arbeitswert < 0)
                {
                    erfassungsKontrolleListe.Add(new Erfassungskontrolle { Beschriftung = "", Text = "Die erfasste Arbeitszeit ist negativ", TextColor = Color.Red });
                }

                // Travel time per Monteur is listed only when Arbeitswerte display is on and the
                // entry is not in Arbeitswert mode. The team travel row below has no such
                // condition.
                if (isArbeitswerteSet && !IsArbeitswertChecked)
                {
                    (var durchschnittsFahrtzeit, var fahrtzeitArbeitswert) = Leistung.GetEffektiveLeistungszeiten(false, true, false, false);
                    if (durchschnittsFahrtzeit > TimeSpan.Zero || fahrtzeitArbeitswert > 0)
                    {
                        erfassungsKontrolleListe.Add(new Erfassungskontrolle { Beschriftung = "Fahrt-/Rüstzeit je Monteur: ", Text = Leistung.ErfassteDauerToString(durchschnittsFahrtzeit, fahrtzeitArbeitswert), TextColor = textColor });
                    }
                }

                (var effFahrtDurchschnittszeit, var effFahrtzeitArbeitswert) = Leistung.GetEffektiveLeistungszeiten(true, true, false, false);
                if (effFahrtDurchschnittszeit > TimeSpan.Zero || effFahrtzeitArbeitswert > 0)
                {
                    erfassungsKontrolleListe.Add(new Erfassungskontrolle { Beschriftung = "Fahrt-/Rüstzeit des Teams: ", Text = Leistung.ErfassteDauerToString(effFahrtDurchschnittszeit, effFahrtzeitArbeitswert), TextColor = textColor });
                }

                // The customer time is cut to whole minutes for each Monteur, then multiplied by
                // the team size. For example, 1:30:20 with three members gives 1:30 each and 270
                // minutes, shown as 4:30, for the team.
                if (Leistung.InRechnungZeit != null && Leistung.InRechnungZeit.Value is TimeSpan inRechnungZeit)
                {
                    if (inRechnungZeit > TimeSpan.Zero)
                    {
                        var perMonteur = new TimeSpan(0, (int)inRechnungZeit.TotalMinutes, 0);
                        if (perMonteur.TotalMinutes > 0)
                        {
                            erfassungsKontrolleListe.Add(new Erfassungskontrolle { Beschriftung = "Stunden für Kunde je Monteur: ", Text = perMonteur.ToStundenMinutenString(), TextColor = textColor });
                        }
                        var gesamt = new TimeSpan(0, (int)inRechnungZeit.TotalMinutes * Leistung.TeamListe.Count, 0);
                        if (gesamt.TotalMinutes > 0)
                        {
                            erfassungsKontrolleListe.Add(new Erfassungskontrolle { Beschriftung = "Stunden für Kunde des Teams: ", Text = gesamt.ToStundenMinutenString(), TextColor = textColor });
                        }
                    }
                }
            }
            else
            {
                (var dauer, var arbeitswert) = Leistung.GetEffektiveLeistungszeiten(false, false, true, true);

                // Same precedence as in the team branch: the work row shows in Uhrzeit mode, or in
                // Dauer mode with Arbeitswerte display on.
                if (IsUhrzeitChecked || IsDauerChecked && isArbeitswerteSet)
                {
                    if (dauer > TimeSpan.Zero || arbeitswert > 0)
                    {
                        erfassungsKontrolleListe.Add(new Erfassungskontrolle { Beschriftung = "Arbeitszeit: ", Text = Leistung.ErfassteDauerToString(dauer, arbeitswert), TextColor = textColor });
                    }
                }

                if (dauer < TimeSpan.Zero || arbeitswert < 0)
                {
                    erfassungsKontrolleListe.Add(new Erfassungskontrolle { Beschriftung = "", Text = "Die erfasste Arbeitszeit ist negativ", TextColor = Color.Red });
                }

                if (isArbeitswerteSet && !IsArbeitswertChecked)
                {
                    (var fahrtzeit, var fahrtzeitArbeitswert) = Leistung.GetEffektiveLeistungszeiten(false, true, false, false);
                    if (fahrtzeit > TimeSpan.Zero || fahrtzeitArbeitswert > 0)
                    {
                        erfassungsKontrolleListe.Add(new Erfassungskontrolle { Beschriftung = "Fahrt-/Rüstzeit: ", Text = Leistung.ErfassteDauerToString(fahrtzeit, fahrtzeitArbeitswert), TextColor = textColor });
                    }
                }

                // Only a positive InRechnungZeit is listed. Here it is shown unchanged, without
                // the whole-minute cut the team branch applies.
                if (Leistung.InRechnungZeit != null && Leistung.InRechnungZeit.Value is TimeSpan inRechnungZeit)
                {
                    if (inRechnungZeit > TimeSpan.Zero)
                    {
                        if (inRechnungZeit.TotalMinutes > 0)
                        {
                            erfassungsKontrolleListe.Add(new Erfassungskontrolle { Beschriftung = "Stunden für Kunde: ", Text = inRechnungZeit.ToStundenMinutenString(), TextColor = textColor });
                        }
                    }
                }
            }

            return erfassungsKontrolleListe;
        }

        /// <summary>
        /// Callback from the team selection page. With two or more people the team is stored, and
        /// the device user (from the Identnr setting) becomes Monteur if they are a member;
        /// otherwise the first person does. One person clears the team and becomes Monteur. An
        /// empty list changes neither field. The summary is rebuilt before the save, in every case.
        /// </summary>
        public void TeamSelected(List<Personal> team)
        {
            using (var db = new SqliteDB())
            {
                db.Attach(Leistung);
                if (team.Count > 1)
                {
                    Leistung.TeamListe = team;
                    var initialwert = int.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr));
                    if (Leistung.TeamLabelIds.Contains(initialwert))
                    {
                        Leistung.Monteur = Leistung.TeamListe.FirstOrDefault(p => p.LabelId == initialwert);
                    }
                    else
                    {
                        Leistung.Monteur = team.First();
                    }
                }
                else if (team.Count > 0)
                {
                    Leistung.TeamListe = null;
                    Leistung.Monteur = team.First();
                }

                ErfassungskontrolleListe = CalculateErfassungKontrolleListe();
                db.SaveChanges();
            }
        }

        public ICommand ShowBuchungenCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // The bookings page gets this page's PreviousPageTitle as its back label.
                    await ModulePage.PushAsync(new BuchungenPage(PreviousPageTitle));
                });
            }
        }

        public ICommand ShowDauerTimepickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Picking a Dauer stores it, and while InRechnungZeit is shown and has not
                    // been set by hand, it copies the Dauer. For example, picking 2:15 sets
                    // InRechnungZeit to 2:15. The summary is rebuilt after the save.
                    Overlays.TimePicker.Show(Leistung.Dauer, (result) =>
                    {
                        using (var db = new SqliteDB())
                        {
                            db.Attach(Leistung);
                            Leistung.Dauer = result;
                            if (IsInRechnungZeitVisible && _InRechnungZeitManuallySet == false)
                            {
                                if (Leistung.Dauer is TimeSpan dauer)
                                {
                                    Leistung.InRechnungZeit = dauer;
                                }
                            }
                            db.SaveChanges();
                            ErfassungskontrolleListe = CalculateErfassungKontrolleListe();
                        }

                    });
                });
            }
        }

        public ICommand ShowVonZeitTimepickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    Overlays.TimePicker.Show(Leistung.VonZeit, (result) =>
                    {
                        using (var db = new SqliteDB())
                        {
                            db.Attach(Leistung);
                            Leistung.VonZeit = result;
                            // The range must never end before it starts. If BisZeit is empty or
                            // earlier than the new VonZeit, BisZeit is moved to the same time. The
                            // automatic customer time is Bis minus Von minus Pause. For example,
                            // 08:00 to 12:00 with a 0:30 pause gives 3:30.
                            if (!(Leistung.BisZeit != null && Leistung.BisZeit.Value >= Leistung.VonZeit.Value))
                            {
                                Leistung.BisZeit = result;
                            }
                            if (IsInRechnungZeitVisible && _InRechnungZeitManuallySet == false)
                            {
                                if (Leistung.VonZeit is TimeSpan vonZeit && Leistung.BisZeit is TimeSpan bisZeit)
                                {
                                    Leistung.InRechnungZeit = bisZeit - vonZeit - (Leistung.Pause ?? TimeSpan.Zero);
                                }
                            }
                            db.SaveChanges();
                            ErfassungskontrolleListe = CalculateErfassungKontrolleListe();
                        }
                    });
                });
            }
        }

        public ICommand ShowBisZeitTimepickerCommand
        {
            get
            {
                return new Command(() => {
                    Overlays.TimePicker.Show(Leistung.BisZeit, (result) =>
                    {
                        using (var db = new SqliteDB())
                        {
                            db.Attach(Leistung);
                            Leistung.BisZeit = result;
                            // Mirror of the VonZeit picker. A new BisZeit earlier than VonZeit, or
                            // with VonZeit empty, pulls VonZeit to the same time, and then the
                            // customer time is worked out with the same formula.
                            if (!(Leistung.VonZeit != null && Leistung.BisZeit.Value >= Leistung.VonZeit.Value))
                            {
                                Leistung.VonZeit = result;
                            }
                            if (IsInRechnungZeitVisible && _InRechnungZeitManuallySet == false)
                            {
                                if (Leistung.VonZeit is TimeSpan vonZeit && Leistung.BisZeit is TimeSpan bisZeit)
                                {
                                    Leistung.InRechnungZeit = bisZeit - vonZeit - (Leistung.Pause ?? TimeSpan.Zero);
                                }
                            }
                            db.SaveChanges();
                            ErfassungskontrolleListe = CalculateErfassungKontrolleListe();
                        }
                    });
                });
            }
        }

        public ICommand ShowInRechnungZeitTimepickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    Overlays.TimePicker.Show(Leistung.InRechnungZeit, (result) =>
                    {
                        using (var db = new SqliteDB())
                        {
                            db.Attach(Leistung);
                            // Once a value is picked here, the automatic sync in the Dauer, Von,
                            // Bis and Pause pickers stops for the rest of this page. A later time
                            // edit therefore no longer overwrites the user's customer time.
                            Leistung.InRechnungZeit = result;
                            _InRechnungZeitManuallySet = true;
                            db.SaveChanges();
                            ErfassungskontrolleListe = CalculateErfassungKontrolleListe();
                        }
                    });
                });
            }
        }

        public ICommand ShowFahrtZeitTimepickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    Overlays.TimePicker.Show(Leistung.FahrtZeit, (result) =>
                    {
                        using (var db = new SqliteDB())
                        {
                            db.Attach(Leistung);
                            // The travel time is stored through ErfasseFahrtzeit rather than by
                            // setting FahrtZeit. The same entry point is used with Arbeitswerte
                            // and with null elsewhere in this class.
                            Leistung.ErfasseFahrtzeit(result);
                            db.SaveChanges();
                            ErfassungskontrolleListe = CalculateErfassungKontrolleListe();
                        }
                    });
                });
            }
        }

        public ICommand ShowPauseTimepickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    Overlays.TimePicker.Show(Leistung.Pause, (result) =>
                    {
                        using (var db = new SqliteDB())
                        {
                            db.Attach(Leistung);
                            // Changing the pause recalculates the automatic customer time when
                            // both Von and Bis are present. A null pause counts as zero.
                            Leistung.Pause = result;
                            if (IsInRechnungZeitVisible && _InRechnungZeitManuallySet == false)
                            {
                                if (Leistung.VonZeit is TimeSpan vonZeit && Leistung.BisZeit is TimeSpan bisZeit)
                                {
                                    Leistung.InRechnungZeit = bisZeit - vonZeit - (Leistung.Pause ?? TimeSpan.Zero);
                                }

                            }
                            db.SaveChanges();
                            ErfassungskontrolleListe = CalculateErfassungKontrolleListe();
                        }

                    });
                });
            }
        }

        public ICommand ShowStundenartPickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Without any loaded hour types, a message is shown and no picker opens.
                    if (Stundenarten == null || Stundenarten.Count == 0)
                    {
                        Popup.Show("Es konnten keine Stundenarten in der Datenbank gefunden werden.");
                        return;
                    }

                    PickerPage.Show(new List<ILabelObject>(Stundenarten), Leistung.StundenartLabelId, result =>
                    {
                        using (var db = new SqliteDB())
                        {
                            db.Attach(Leistung);
                            // Choosing an hour type also copies its OhneBerechnung and
                            // Regiekennzeichen into the entry, overwriting any earlier manual
                            // switch setting. The notifications follow the save, so the switches
                            // show the copied values.
                            Leistung.Stundenart = (Stundenart)result;
                            Leistung.OhneBerechnung = Leistung.Stundenart.OhneBerechnung;
                            Leistung.IsZusatzarbeit = Leistung.Stundenart.Regiekennzeichen;
                            db.SaveChanges();
                        }

                        NotifyPropertyChanged(nameof(IsOhneBerechnungSwitchVisible));
                        NotifyPropertyChanged(nameof(IsOhneBerechnungSwitchToggled));
                        NotifyPropertyChanged(nameof(IsZusatzarbeitSwitchToggled));
                        NotifyPropertyChanged(nameof(IsZusatzarbeitSwitchEnabled));
                    }, null, "Stundenart wählen");
                });
            }
        }

        public ICommand ShowArbeitsbereicheCommand => new Command(async () => 
        {
            // An entry whose Arbeitsbereich has no resolvable category can only go on after the
            // user accepts that the area is cleared and saved. Only then does the category page
            // open. Abbrechen leaves the entry unchanged and opens nothing.
            if (Leistung.Arbeitsbereich != null && Leistung.Arbeitsbereich.ArbeitskategorieObject == null)
            {
                Popup.Show("Zu dem hinterlegten Arbeitsbereich konnte keine Arbeitskategorie gefunden werden. Um fortfahren zu können, muss der Arbeitsbereich der Leistung zurückgesetzt werden.", "", false, "OK", null, async () =>
                {
                    using (var db = new SqliteDB())
                    {
                        db.Attach(Leistung);
                        Leistung.Arbeitsbereich = null;
                        db.SaveChanges();
                    }
                    // The category page gets the shared ArbeitskategorienModel that
                    // InitializeViewModel built for this entry.
                    await ModulePage.PushAsync(new ArbeitskategorienPage(ArbeitskategorienModel));
                }, "Abbrechen", null);

                return;

            }

            await ModulePage.PushAsync(new ArbeitskategorienPage(ArbeitskategorienModel));
        });

        public ICommand ShowOrtLageOverlayCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Text-input popup preset with the current Ort. The callback gets the edited
                    // text and saves it into Ort. Cancelling does not run the callback.
                    Popup.Show("", "Ort/Lage", false, "Übernehmen", null, null, "Abbrechen", null, true, false, "", false, "", null, true, Leistung.Ort, 200.0, "", -1, result => {
                        using (var db = new SqliteDB())
                        {
                            db.Attach(Leistung);
                            Leistung.Ort = result;
                            db.SaveChanges();
                        }
                    });
                });
            }
        }

        public ICommand ShowArbeitstextOverlayCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Without an order, a plain text popup edits the work text. With an order,
                    // AusgefuehrteArbeitenOverlay also gets the order's Auftragtext next to the
                    // current text. Both paths save the result into Arbeitstext.
                    if (Auftrag == null)
                    {
                        Popup.Show("", "Ausgeführte Arbeit", false, "Übernehmen", null, null, "Abbrechen", null, true, false, "", false, "", null, true, Leistung.Arbeitstext, 200.0, "", -1, result => {
                            using (var db = new SqliteDB())
                            {
                                db.Attach(Leistung);
                                Leistung.Arbeitstext = result;
                                db.SaveChanges();
                            }
                        }, true);
                    }
                    else
                    {
                        AusgefuehrteArbeitenOverlay.Show(Leistung.Arbeitstext, Auftrag.Auftragtext, result => {
                            using (var db = new SqliteDB())
                            {
                                db.Attach(Leistung);
                                Leistung.Arbeitstext = result;
                                db.SaveChanges();
                            }
                        });
                    }

                });
            }
        }

        public ICommand ShowBuchungshinweisOverlayCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Edits the internal booking note with the same text popup as Ort. The result
                    // goes into Buchungshinweis and is saved at once.
                    Popup.Show("", "Hinweis zur Buchung (intern)", false, "Übernehmen", null, null, "Abbrechen", null, true, false, "", false, "", null, true, Leistung.Buchungshinweis, 200.0, "", -1, result => {
                        using (var db = new SqliteDB())
                        {
                            db.Attach(Leistung);
                            Leistung.Buchungshinweis = result;
                            db.SaveChanges();
                        }
                    }, true);
                });
            }
        }


        public bool IsArbeitsbereicheVisible
        {
            // Requires the ShowArbeitsbereiche feature and a model with at least one entry. A null
            // model counts as false.
            get => GlobalFeatures.ShowArbeitsbereiche.IsSet() ? ArbeitskategorienModel?.HasAny ?? false : false;
        }

        /// <summary>
        /// The three Checked flags behave like radio buttons. Setting one to true sets the other
        /// two to false through their own setters, and then rebuilds the summary once. Setting a
        /// flag to false never selects another mode. The early equality test stops the nested
        /// setters from recursing.
        /// </summary>
        private bool _IsDauerChecked = false;
        public bool IsDauerChecked
        {
            get => _IsDauerChecked;
            set
            {
                if (value != _IsDauerChecked)
                {
                    _IsDauerChecked = value;
                    NotifyPropertyChanged(nameof(IsDauerAuswahlEnabled));
                    NotifyPropertyChanged(nameof(IsDauerChecked));

                    // The nested setters that receive false only raise notifications. The summary
                    // is rebuilt once here, for the flag that became true.
                    if (_IsDauerChecked == true)
                    {
                        IsUhrzeitChecked = false;
                        IsArbeitswertChecked = false;
                        ErfassungskontrolleListe = CalculateErfassungKontrolleListe();
                    }
                }
            }
        }

        private bool _IsUhrzeitChecked = false;
        public bool IsUhrzeitChecked
        {
            get => _IsUhrzeitChecked;
            set
            {
                if (value != _IsUhrzeitChecked)
                {
                    _IsUhrzeitChecked = value;
                    NotifyPropertyChanged(nameof(IsUhrzeitAuswahlEnabled));
                    NotifyPropertyChanged(nameof(IsUhrzeitChecked));

                    if (_IsUhrzeitChecked == true)
                    {
                        IsDauerChecked = false;
                        IsArbeitswertChecked = false;
                        ErfassungskontrolleListe = CalculateErfassungKontrolleListe();
                    }
                }
            }
        }

        private bool _IsArbeitswertChecked = false;
        public bool IsArbeitswertChecked
        {
            get => _IsArbeitswertChecked;
            set
            {
                if (value != _IsArbeitswertChecked)
                {
                    _IsArbeitswertChecked = value;
                    NotifyPropertyChanged(nameof(IsArbeitswertAuswahlEnabled));
                    NotifyPropertyChanged(nameof(IsArbeitswertChecked));
                    // IsFahrtzeitInArbeitswerte falls back to this flag when no travel time is
                    // stored, so it has to be refreshed too.
                    NotifyPropertyChanged(nameof(IsFahrtzeitInArbeitswerte));

                    if (_IsArbeitswertChecked == true)
                    {
                        IsDauerChecked = false;
                        IsUhrzeitChecked = false;
                        ErfassungskontrolleListe = CalculateErfassungKontrolleListe();
                    }
                }
            }
        }

        /// <summary>
        /// Shown only in Von/Bis mode. ActivateUhrzeitErfassung sets it to true, and the other
        /// Activate methods set it to false.
        /// </summary>
        bool _IsPausePickerShown = false;
        public bool IsPausePickerShown
        {
            get => _IsPausePickerShown;
            set
            {
                _IsPausePickerShown = value;
                NotifyPropertyChanged(nameof(IsPausePickerShown));
            }
        }

        public ICommand ChangeArbeitswerteCommand
        {
            get
            {
                return new Command(() =>
                {
                    // The keyboard starts at the stored value, or 0 when none is stored. Entering
                    // 0 stores null, so "no Arbeitswerte" and "zero Arbeitswerte" both end up as
                    // ZeitNull in the check before finishing.
                    NumericKeyboardOverlay.Show(Leistung.Arbeitswerte.GetValueOrDefault(), result =>
                    {
                        using (var db = new SqliteDB())
                        {
                            db.Attach(Leistung);
                            if (result == 0)
                            {
                                Leistung.Arbeitswerte = null;
                            }
                            else
                            {
                                Leistung.Arbeitswerte = result;
                            }
                            db.SaveChanges();
                            ErfassungskontrolleListe = CalculateErfassungKontrolleListe();
                        }
                    }, $"Arbeitszeit:{Environment.NewLine}Erfassung in Arbeitswerten");
                });
            }
        }

        public ICommand ChangeFahrtzeitArbeitswerteCommand
        {
            get
            {
                return new Command(() =>
                {
                    NumericKeyboardOverlay.Show(Leistung.FahrtZeitArbeitswerte.GetValueOrDefault(), result =>
                    {
                        using (var db = new SqliteDB())
                        {
                            db.Attach(Leistung);
                            if (result == 0)
                            {
                                // The cast picks the double? overload of ErfasseFahrtzeit, so
                                // clearing the field removes the travel time as Arbeitswerte. The
                                // notification and the summary rebuild run after the context is
                                // disposed.
                                Leistung.ErfasseFahrtzeit((double?)null);
                            }
                            else
                            {
                                Leistung.ErfasseFahrtzeit(result);
                            }
                            db.SaveChanges();
                        }
                        NotifyPropertyChanged(nameof(IsFahrtzeitInArbeitswerte));
                        ErfassungskontrolleListe = CalculateErfassungKontrolleListe();
                    }, $"Fahrt-/Rüstzeit:{Environment.NewLine}Erfassung in Arbeitswerten");
                });
            }
        }

        public bool IsFahrtZeitVisible
        {
            get
            {
                return KundendienstFeatures.ShowFahrtZeit.IsSet();
            }
        }

        public bool IsInRechnungZeitVisible
        {
            get
            {
                // The customer-time field is offered only when travel time is not shown and the
                // LeistungShowInRechnungZeit setting is above zero. The same property gates the
                // automatic sync in the time pickers.
                return !IsFahrtZeitVisible && Tools.Obj2Int(Einstellung.Lesen(Einstellung.Keys.LeistungShowInRechnungZeit)) > 0;
            }
        }

        public bool IsFahrtzeitInArbeitswerte
        {
            get
            {
                // Picks the unit for travel time input. A stored Arbeitswert means Arbeitswerte,
                // and a stored TimeSpan means time. With neither stored, the current mode decides.
                if (Leistung.FahrtZeitArbeitswerte != null)
                {
                    return true;
                }
                else if (Leistung.FahrtZeit != null)
                {
                    return false;
                }
                else
                {
                    return IsArbeitswertChecked;
                }
            }
        }

        /// <summary>
        /// The mode the page started in, chosen by SetStartZeitModus. The Is…Visible properties
        /// keep that mode visible even when its feature is off.
        /// </summary>
        Leistung.ZeitModus StartZeitModus { get; set; }

        IReadOnlyList<Zeitmeldung> GetZeitmeldungenForThisEntity()
        {
            // Stamp-clock work reports of the current user for this order or project. With neither
            // set, an empty list is returned, so the sums below become zero.
            if (Auftrag != null)
            {
                return AttendanceRecorder.CurrentUser.GetWorkTimeReportsToCustomerOrder(Auftrag.LabelId);
            }
            else if (Projekt != null)
            {
                return AttendanceRecorder.CurrentUser.GetWorkTimeReportsToProject(Projekt.LabelId);
            }

            return new List<Zeitmeldung>();
        }

        public TimeSpan StempeluhrArbeitszeitGesamt
        {
            // Total of the Dauer of all work reports, recomputed on every read. The 10-second
            // timer makes the page read it again through ZeitmeldungenCountChanged.
            get => GetZeitmeldungenForThisEntity().Aggregate(TimeSpan.Zero, (result, nextZeitmeldung) => result + nextZeitmeldung.Dauer);
        }

        public TimeSpan StempeluhrFahrtzeitGesamt
        {
            get
            {
                IEnumerable<Zeitmeldung> zeitmeldungen;
                if (Auftrag != null)
                {
                    // Travel reports come from separate AttendanceRecorder queries, so travel time
                    // is summed apart from work time.
                    zeitmeldungen = AttendanceRecorder.CurrentUser.GetTimeOfTravelTimeReportsToCustomerOrder(Auftrag.LabelId);
                }
                else if (Projekt != null)
                {
                    zeitmeldungen = AttendanceRecorder.CurrentUser.GetTimeOfTravelTimeReportsToProject(Projekt.LabelId);
                }
                else
                {
                    return TimeSpan.Zero;
                }

                return zeitmeldungen.Aggregate(TimeSpan.Zero, (result, nextZeitmeldung) => result + nextZeitmeldung.Dauer);
            }
        }

        public string StempeluhrArbeitszeitDetails
        {
            get
            {
                IEnumerable<Zeitmeldung> zeitmeldungen;
                if (Auftrag != null)
                {
                    zeitmeldungen = AttendanceRecorder.CurrentUser.GetWorkTimeReportsToCustomerOrder(Auftrag.LabelId);
                }
                else if (Projekt != null)
                {
                    zeitmeldungen = AttendanceRecorder.CurrentUser.GetWorkTimeReportsToProject(Projekt.LabelId);
                }
                else
                {
                    return "";
                }

                // The user's last active report is the one still running. Its line is measured up
                // to DateTime.Now instead of using its stored Dauer.
                var letzterStempel = AttendanceRecorder.CurrentUser.LastActiveTimeReport;

                var details = "";
                foreach (var zeitmeldung in zeitmeldungen)
                {
                    if (zeitmeldung.Id == letzterStempel.Id)
                    {
                        var erfasstesIntervall = DateTime.Now - zeitmeldung.Stempel;
                        // One line per report, giving the start and either "bis jetzt" or the end
                        // time, plus hours:minutes. For example, a running stamp from 07:45 read
                        // at 09:10 gives "07:45 Uhr bis jetzt (1:25 h)". Only the Hours component
                        // is printed, so whole days are not shown.
                        details += $"{zeitmeldung.Stempel.ToString("HH:mm")} Uhr bis jetzt ({erfasstesIntervall.Hours.ToString()}:{erfasstesIntervall.ToString(@"mm")} h){Environment.NewLine}";
                    }
                    else
                    {
                        var erfasstesIntervall = zeitmeldung.Dauer;
                        details += $"{zeitmeldung.Stempel.ToString("HH:mm")} Uhr bis {zeitmeldung.BisZeit.ToString("HH:mm")} Uhr ({erfasstesIntervall.Hours.ToString()}:{erfasstesIntervall.ToString(@"mm")} h){Environment.NewLine}";
                    }
                }

                // TrimEnd with an empty array trims whitespace, which removes the final newline
                // after the last line.
                return details.TrimEnd(Array.Empty<char>());
            }
        }

        /// <summary>
        /// Sums what other entries of the same Monteur have already booked on this order or
        /// project, from the day of the current work start (or today) up to now. Taking over stamp
        /// time subtracts it, so the same stamp time is not booked twice. Without the stamp-clock
        /// feature, or without Auftrag or Projekt, the result is zero.
        /// </summary>
        private TimeSpan GetZeitErfasstAusAnderenLeistungen(bool includeArbeitszeit, bool includeFahrtzeit)
        {
            if (!Models.Feature.Stempeluhr)
            {
                return TimeSpan.Zero;
            }

            var letzterStempel = Zeitmeldung.GetCurrentArbeitsbeginn(false);
            Leistungen leistungen;
            if (Auftrag != null)
            {
                // The Monteur and the start day come from the current work-start stamp when there
                // is one. Otherwise the device's current Monteur and today are used.
                leistungen = Leistungen.GetLeistungenFromDb(letzterStempel?.MonteurLabelId ?? Personal.AktuelleMonteurIdentNr,
                                                            letzterStempel?.Stempel.Date ?? DateTime.Now.Date,
                                                            DateTime.Now,
                                                            Auftrag.LabelId);
            }
            else if (Projekt != null)
            {
                leistungen = Leistungen.GetLeistungenFromDb(letzterStempel?.MonteurLabelId ?? Personal.AktuelleMonteurIdentNr,
                                                            letzterStempel?.Stempel.Date ?? DateTime.Now.Date,
                                                            DateTime.Now,
                                                            0,
                                                            Projekt.LabelId);
            }
            else
            {
                return TimeSpan.Zero;
            }

            // The entry being edited is taken out of the list, so its own stored times are not
            // counted against the stamps.
            leistungen.Remove(leistungen.FirstOrDefault(l => l.Id == Leistung.Id));

            TimeSpan result = new TimeSpan();
            foreach (var leistung in leistungen)
            {
                // includeArbeitszeit and includeFahrtzeit are passed straight through, so each
                // wrapper below sums only one kind of time.
                result += leistung.GetEffektiveLeistungszeit(false, includeFahrtzeit, includeArbeitszeit);
            }

            return result;
        }

        public TimeSpan ArbeitszeitErfasstAusAnderenLeistungen => GetZeitErfasstAusAnderenLeistungen(true, false);

        public TimeSpan FahrtzeitErfasstAusAnderenLeistungen => GetZeitErfasstAusAnderenLeistungen(false, true);

        /// <summary>
        /// Copies the stamp-clock times into the entry in the active mode. The summed work time is
        /// first rounded down to whole minutes. The hour type is taken over only if every stamp
        /// resolves to the same hour type available on the device. Values are then computed by
        /// subtracting what other entries already hold, and negatives are clamped to zero.
        /// </summary>
        public ICommand ZeitAusStempeluhrUebernehmenCommand => new Command(() => 
        {
            using (var db = new SqliteDB())
            {
                db.Attach(Leistung);

                var zeitmeldungen = GetZeitmeldungenForThisEntity();
                var zeitausStempeluhr = Tools.RoundDown(zeitmeldungen.Aggregate(TimeSpan.Zero, (result, nextZeitmeldung) => result + nextZeitmeldung.Dauer), TimeSpan.FromMinutes(1));

                if (zeitmeldungen.Count > 0)
                {
                    // Each stamp is mapped through its node to an hour type. Hour types not on the
                    // device come back null and are dropped, so a mix of one known type and
                    // unknown ones still counts as uniform.
                    var stempelStundenarten = zeitmeldungen.Select(z => Stundenart.GetFromDbByLabelId(ZeitmeldungNode.GetNodeByLabelId(z.ZeitmeldungNodeLabelId).StundenartLabelId)).Where(s => s != null).ToList();

                    // All resolved types equal means the entry takes that type, with its
                    // OhneBerechnung and Regiekennzeichen. No resolvable type means a hint about
                    // mobile availability. Different types mean a message, and the current
                    // Stundenart stays.
                    if (stempelStundenarten.Count > 0 && stempelStundenarten.All(s => s.LabelId == stempelStundenarten.First().LabelId))
                    {
                        Leistung.Stundenart = stempelStundenarten[0];
                        Leistung.OhneBerechnung = Leistung.Stundenart.OhneBerechnung;
                        Leistung.IsZusatzarbeit = Leistung.Stundenart.Regiekennzeichen;
                    }
                    else if (stempelStundenarten.Count == 0)
                    {
                        Popup.Show("Die Stundenart konnte nicht übernommen werden, da sie mobil nicht verfügbar ist." +
                                   $"{Environment.NewLine}{Environment.NewLine}" +
                                   "Die zugehörige Einstellung finden Sie in Solrira unter: " +
                                   "Optionen → Einstellungen → Programmbereiche → Zeitwirtschaft → Stundenart" +
                                   Environment.NewLine +
                                   "Zu jeder mobil genutzten Stundenart muss in dem Bereich \"Optionen für Übergaben\" der Schalter \"Übergabe an PrisaRo oder iDeXs\" gesetzt sein.",
                                   "Stundenart nicht übernommen");
                    }
                    else
                    {
                        Popup.Show("Die Stundenart wurde nicht übernommen, da die Stempel verschiedene Stundenarten enthalten.", "Stundenart nicht übernommen");
                    }
                }

                if (IsDauerChecked)
                {
                    // Dauer mode example: 3:00 stamped minus 1:15 already booked elsewhere gives a
                    // Dauer of 1:45. If the other entries hold more than the stamps, the Dauer
                    // becomes 0.
                    var dauer = zeitausStempeluhr - ArbeitszeitErfasstAusAnderenLeistungen;
                    if (dauer < TimeSpan.Zero)
                    {
                        dauer = TimeSpan.Zero;
                    }
                    var fahrtzeit = StempeluhrFahrtzeitGesamt - FahrtzeitErfasstAusAnderenLeistungen;
                    if (fahrtzeit < TimeSpan.Zero)
                    {
                        fahrtzeit = TimeSpan.Zero;
                    }

                    Leistung.Dauer = dauer;
                    Leistung.ErfasseFahrtzeit(fahrtzeit);
                }
                else if (IsUhrzeitChecked)
                {
                    IEnumerable<Zeitmeldung> stempel;
                    if (Auftrag != null)
                    {
                        stempel = AttendanceRecorder.CurrentUser.GetWorkTimeReportsToCustomerOrder(Auftrag.LabelId);
                    }
                    else if (Projekt != null)
                    {
                        stempel = AttendanceRecorder.CurrentUser.GetWorkTimeReportsToProject(Projekt.LabelId);
                    }
                    else
                    {
                        // Without an order or project, the command leaves before SaveChanges, so
                        // none of the changes made above are stored.
                        return;
                    }

                    var minVonZeit = stempel.OrderBy(z => z.Stempel).FirstOrDefault()?.Stempel;
                    // VonZeit is the earliest stamp start. BisZeit is the end time of the stamp
                    // that started last.
                    var maxBisZeit = stempel.OrderByDescending(z => z.Stempel).FirstOrDefault()?.BisZeit;

                    if (minVonZeit is DateTime mindatum && maxBisZeit is DateTime maxdatum)
                    {
                        mindatum = Tools.RoundDown(mindatum, TimeSpan.FromMinutes(1));
                        maxdatum = Tools.RoundDown(maxdatum, TimeSpan.FromMinutes(1));
                        // The pause fills the gap, so that Bis − Von − Pause equals the stamped
                        // time minus other entries. For example, 07:00 to 12:00 (5:00), with 4:00
                        // stamped and 0:30 elsewhere, gives a pause of 1:30 and a net 3:30.
                        var pause = maxdatum - mindatum - zeitausStempeluhr + ArbeitszeitErfasstAusAnderenLeistungen;
                        if (pause < TimeSpan.Zero)
                        {
                            pause = TimeSpan.Zero;
                        }
                        var fahrtzeit = StempeluhrFahrtzeitGesamt - FahrtzeitErfasstAusAnderenLeistungen;
                        if (fahrtzeit < TimeSpan.Zero)
                        {
                            fahrtzeit = TimeSpan.Zero;
                        }

                        Leistung.VonZeit = mindatum.TimeOfDay;
                        Leistung.BisZeit = maxdatum.TimeOfDay;
                        Leistung.ErfasseFahrtzeit(fahrtzeit);
                        Leistung.Pause = pause;
                    }
                }
                else if (IsArbeitswertChecked)
                {
                    // Arbeitswerte mode needs the conversion factor. Without it a message is shown
                    // and the command returns before SaveChanges.
                    var arbeitswertUmrechnung = ArbeitswertUmrechnung.GetArbeitswertUmrechnung(ArbeitswertUmrechnung.RoundBehavior.Always);
                    if (arbeitswertUmrechnung == null)
                    {
                        Popup.Show("Der Umrechnungsfaktor für Arbeitswerte ist nicht vorhanden. Möglicherweise ist Solrira veraltet.");
                        return;
                    }

                    // Work and travel times, each minus the other entries, are converted to
                    // Arbeitswerte, and negative results are clamped to 0.
                    Leistung.Arbeitswerte = Math.Max(0, arbeitswertUmrechnung.GetArbeitswerteFromTimeSpan(zeitausStempeluhr - ArbeitszeitErfasstAusAnderenLeistungen));
                    Leistung.ErfasseFahrtzeit(Math.Max(0, arbeitswertUmrechnung.GetArbeitswerteFromTimeSpan(StempeluhrFahrtzeitGesamt - FahrtzeitErfasstAusAnderenLeistungen)));
                }

                db.SaveChanges();

                ErfassungskontrolleListe = CalculateErfassungKontrolleListe();
            }
        });

        public LeistungDetailsViewModel(string previousPageTitle, KDAuftr auftrag, Leistung leistung, ILeistungDelegate leistungDelegate = null) : base(previousPageTitle, "Leistung")
        {
            // Auftrag must be set before InitializeStundenarten, which chooses the hour type list
            // by whether Auftrag or Projekt is set. The snapshot is taken before Leistung is
            // assigned or touched, so it holds the stored state.
            Auftrag = auftrag;
            InitializeStundenarten();
            LeistungDelegate = leistungDelegate;
            OriginalLeistung = leistung.Copy();
            Leistung = leistung;
            InitializeViewModel();
        }

        public LeistungDetailsViewModel(string previousPageTitle, Projekt projekt, Leistung leistung, ILeistungDelegate leistungDelegate = null) : base(previousPageTitle, "Leistung")
        {
            // Project version of the existing-entry constructor, with the same order of steps.
            Projekt = projekt;
            InitializeStundenarten();
            LeistungDelegate = leistungDelegate;
            OriginalLeistung = leistung.Copy();
            Leistung = leistung;
            InitializeViewModel();
        }

        /// <summary>
        /// Creates a new order entry and saves it at once. It is added to the context before its
        /// properties are set, so all of them are inserted by the one SaveChanges. Because the row
        /// exists from the start, the back command has to delete it when the user discards it.
        /// </summary>
        public LeistungDetailsViewModel(string previousPageTitle, KDAuftr auftrag, ILeistungDelegate leistungDelegate = null) : base(previousPageTitle, "Leistung")
        {
            LeistungDelegate = leistungDelegate;
            Auftrag = auftrag;
            InitializeStundenarten();
            using (var db = new SqliteDB())
            {
                Leistung = new Leistung();
                db.Add(Leistung);
                Leistung.Guid = Tools.GetTimestampGuid();
                Leistung.KdLfdnr = Auftrag.LabelId;
                Leistung.Auftrnr = Auftrag.Auftrnr;
                Leistung.Datum = DateTime.Today;
                // Order entries are also linked to the order's project, or to 0 when the order has
                // none.
                Leistung.ProjektLabelId = Auftrag.Projekt?.LabelId ?? 0;

                // The first hour type in Reihenfolge order becomes the default, together with its
                // billing and Zusatzarbeit flags. Without any hour types the entry stays without
                // one, and Fertig later refuses to finish it.
                if (Stundenarten != null && Stundenarten.Count > 0)
                {
                    Leistung.Stundenart = Stundenarten[0];
                    Leistung.OhneBerechnung = Leistung.Stundenart.OhneBerechnung;
                    Leistung.IsZusatzarbeit = Leistung.Stundenart.Regiekennzeichen;
                }

                InitializeMonteur();

                db.SaveChanges();
            }

            // New entries open directly in edit mode. isNewLeistung also makes SetStartZeitModus
            // skip reading a stored mode.
            IsInBearbeitung = true;
            InitializeViewModel(isNewLeistung: true);
        }

        public LeistungDetailsViewModel(string previousPageTitle, Projekt projekt, ILeistungDelegate leistungDelegate = null) : base(previousPageTitle, "Leistung")
        {
            LeistungDelegate = leistungDelegate;
            Projekt = projekt;
            InitializeStundenarten();
            using (var db = new SqliteDB())
            {
                Leistung = new Leistung();
                db.Add(Leistung);
                Leistung.Guid = Tools.GetTimestampGuid();
                // A project entry carries only the project link, with no order fields, and is
                // otherwise set up like a new order entry.
                Leistung.ProjektLabelId = projekt.LabelId;
                Leistung.Datum = DateTime.Today;

                if (Stundenarten != null && Stundenarten.Count > 0)
                {
                    Leistung.Stundenart = Stundenarten[0];
                    Leistung.OhneBerechnung = Leistung.Stundenart.OhneBerechnung;
                    Leistung.IsZusatzarbeit = Leistung.Stundenart.Regiekennzeichen;
                }

                InitializeMonteur();

                db.SaveChanges();
            }

            IsInBearbeitung = true;
            InitializeViewModel(isNewLeistung: true);
        }

        /// <summary>
        /// Raises change notifications for the three properties derived from stamp-clock data. The
        /// periodic timer calls it every 10 seconds, so the running stamp's "bis jetzt" line keeps
        /// advancing.
        /// </summary>
        public void ZeitmeldungenCountChanged()
        {
            NotifyPropertyChanged(nameof(StempeluhrArbeitszeitGesamt));
            NotifyPropertyChanged(nameof(StempeluhrArbeitszeitDetails));
            NotifyPropertyChanged(nameof(StempeluhrFahrtzeitGesamt));
        }

        public override bool IsHomebuttonVisible()
        {
            // The home button is hidden in edit mode, so the page can only be left through the
            // back command, which handles discard and restore.
            return !IsInBearbeitung;
        }

        void InitializeMonteur()
        {
            // The device user's Identnr becomes the Monteur. If that person is not in the
            // personnel table, an unsaved Personal object with that LabelId and the stored name
            // stands in for them.
            var initialwert = int.Parse(Einstellung.Lesen(Einstellung.Keys.Identnr));
            Leistung.Monteur = Personal.GetPersonalByLabelId(initialwert);
            if (Leistung.Monteur == null)
            {
                Leistung.Monteur = new Personal { LabelId = initialwert, Name = Einstellung.Lesen(Einstellung.Keys.Persname) };
            }
        }

        void ActivateZeitModus(Leistung.ZeitModus zeitModus)
        {
            // Reactivates the given mode with the entry's own stored values. A mode not listed
            // here changes nothing.
            switch (zeitModus)
            {
                case Leistung.ZeitModus.VonBisZeit:
                    ActivateUhrzeitErfassung(Leistung.VonZeit, Leistung.BisZeit, Leistung.Pause, Leistung.FahrtZeit);
                    break;
                case Leistung.ZeitModus.Arbeitswerte:
                    ActivateArbeitswerteErfassung(Leistung.Arbeitswerte, Leistung.FahrtZeitArbeitswerte);
                    break;
                case Leistung.ZeitModus.Dauer:
                    ActivateDauerErfassung(Leistung.Dauer, Leistung.FahrtZeit);
                    break;
            }
        }

        /// <summary>
        /// Start time offered for new Von/Bis entries, taken from the end of the same Monteur's
        /// other entries that day (see GetStartTimeSuggestion).
        /// </summary>
        TimeSpan? StartTimeSuggestion { get; set; }

        /// <summary>
        /// Decides the mode the page starts in. An existing entry with a stored mode just ticks
        /// that mode's flag and returns, without writing anything. New entries, and entries with no
        /// mode yet, get a start-time suggestion. They are forced into Arbeitswerte when
        /// Arbeitswerte display is on but no conversion factor is known. Otherwise the configured
        /// default mode applies, and failing that the first enabled mode in the order Dauer,
        /// Uhrzeit, Arbeitswert, then Dauer.
        /// </summary>
        void SetStartZeitModus(bool isNewLeistung)
        {
            if (isNewLeistung)
            {
                StartTimeSuggestion = GetStartTimeSuggestion();
                StartZeitModus = Leistung.ZeitModus.None;
            }
            else
            {
                StartZeitModus = Leistung.GetZeiterfassungModus();
                switch (StartZeitModus)
                {
                    case Leistung.ZeitModus.Dauer:
                        IsDauerChecked = true;
                        return;
                    case Leistung.ZeitModus.VonBisZeit:
                        IsUhrzeitChecked = true;
                        // Von/Bis entries also show the pause picker, which the Activate methods
                        // would otherwise set.
                        IsPausePickerShown = true;
                        return;
                    case Leistung.ZeitModus.Arbeitswerte:
                        IsArbeitswertChecked = true;
                        return;
                    case Leistung.ZeitModus.None:
                        StartTimeSuggestion = GetStartTimeSuggestion();
                        break;
                }
            }

            // Without a conversion factor, Dauer and Uhrzeit cannot be shown in Arbeitswerte, so
            // Arbeitswerte mode is forced whatever the configured default.
            if (GlobalFeatures.ArbeitswerteAnzeigen.IsSet())
            {
                if (ArbeitswertUmrechnung.GetArbeitswertUmrechnung(ArbeitswertUmrechnung.RoundBehavior.Always) == null)
                {
                    StartZeitModus = Leistung.ZeitModus.Arbeitswerte;
                    ActivateArbeitswerteErfassung(Leistung.Arbeitswerte, Leistung.FahrtZeitArbeitswerte);
                    return;
                }
            }

            ZeitauswahlFeature zeitauswahlFeatures;
            if (Auftrag != null)
            {
                zeitauswahlFeatures = GlobalFeatures.KundendienstZeiten;
                StartZeitModus = GlobalFeatures.KundendienstStandardZeit.GetDefaultZeitModus();
            }
            else if (Projekt != null)
            {
                zeitauswahlFeatures = GlobalFeatures.ProjektZeiten;
                StartZeitModus = GlobalFeatures.ProjektStandardZeit.GetDefaultZeitModus();
            }
            else
            {
                return;
            }

            // Every Activate call below writes the entry to the database and clears the fields of
            // the other modes. Opening a page can therefore change stored time fields.
            switch (StartZeitModus)
            {
                case Leistung.ZeitModus.VonBisZeit:
                    if (Leistung.VonZeit != null)
                    {
                        ActivateUhrzeitErfassung(Leistung.VonZeit, Leistung.BisZeit, Leistung.Pause, Leistung.FahrtZeit);
                    }
                    else
                    {
                        // A new Von/Bis entry without a start time gets the suggestion. The
                        // suggestion may itself be null.
                        ActivateUhrzeitErfassung(StartTimeSuggestion, Leistung.BisZeit, Leistung.Pause, Leistung.FahrtZeit);
                    }
                    break;
                case Leistung.ZeitModus.Arbeitswerte:
                    ActivateArbeitswerteErfassung(Leistung.Arbeitswerte, Leistung.FahrtZeitArbeitswerte);
                    break;
                case Leistung.ZeitModus.Dauer:
                    ActivateDauerErfassung(Leistung.Dauer, Leistung.FahrtZeit);
                    break;
                default:
                    if (zeitauswahlFeatures.IsDauerSet())
                    {
                        StartZeitModus = Leistung.ZeitModus.Dauer;
                        ActivateDauerErfassung(Leistung.Dauer, Leistung.FahrtZeit);
                    }
                    else if (zeitauswahlFeatures.IsUhrzeitSet())
                    {
                        StartZeitModus = Leistung.ZeitModus.VonBisZeit;
                        if (Leistung.VonZeit != null)
                        {
                            ActivateUhrzeitErfassung(Leistung.VonZeit, Leistung.BisZeit, Leistung.Pause, Leistung.FahrtZeit);
                        }
                        else
                        {
                            ActivateUhrzeitErfassung(StartTimeSuggestion, Leistung.BisZeit, Leistung.Pause, Leistung.FahrtZeit);
                        }
                    }
                    else if (zeitauswahlFeatures.IsArbeitswertSet())
                    {
                        StartZeitModus = Leistung.ZeitModus.Arbeitswerte;
                        ActivateArbeitswerteErfassung(Leistung.Arbeitswerte, Leistung.FahrtZeitArbeitswerte);
                    }
                    else
                    {
                        StartZeitModus = Leistung.ZeitModus.Dauer;
                        ActivateDauerErfassung(Leistung.Dauer, Leistung.FahrtZeit);
                    }

                    break;
            }
        }

        void InitializeStundenarten()
        {
            // The list is filled only when Auftrag or Projekt is set. Otherwise Stundenarten stays
            // null, and the null checks elsewhere cover that case.
            using (var db = new SqliteDB())
            {
                if (Auftrag != null)
                {
                    Stundenarten = Stundenart.GetStundenarten(db, 0).OrderBy(s => s.Reihenfolge).ToList();
                }
                else if (Projekt != null)
                {
                    Stundenarten = Stundenart.GetStundenarten(db, Projekt.LabelId).OrderBy(s => s.Reihenfolge).ToList();
                }
            }
        }

        async void InitializeViewModel(bool isNewLeistung = false)
        {
            // The base class's back command is replaced with this page's command, which handles
            // discard and restore.
            NavigateBackCommand = LeistungDetailsNavigateBackCommand;
            FertigCommand = new Command(Fertig);
            ShowFotosCommand = new Command(ShowFotos);
            ArbeitskategorienModel = new ArbeitskategorienModel(PageTitle, Leistung);

            // The mode must be chosen before _InRechnungZeitManuallySet is set below, because the
            // Activate methods go through the shared time fields.
            SetStartZeitModus(isNewLeistung);

            if (Models.Feature.Stempeluhr)
            {
                // The timer holds only a weak reference, so it does not keep the view model alive
                // after the page closes. Once the target has been collected, returning false stops
                // the timer.
                var weakSelf = new WeakReference<LeistungDetailsViewModel>(this);
                Device.StartTimer(new TimeSpan(0, 0, 10), () =>
                {
                    if (!weakSelf.TryGetTarget(out var self))
                    {
                        return false;
                    }
                    self.ZeitmeldungenCountChanged();
                    return true; // True = Repeat again, False = Stop the timer
                });
            }

            if (isNewLeistung) {
                _InRechnungZeitManuallySet = false;
            } else {
                // An existing entry that already has a customer time is treated as set by hand, so
                // the pickers will not overwrite it.
                _InRechnungZeitManuallySet = this.Leistung.InRechnungZeit != null;
            }
        }

        /// <summary>
        /// Looks at the other stored entries on the same date in which this Monteur appears, either
        /// as Monteur or as a team member. If any of them is not a Von/Bis entry, there is no
        /// suggestion. Otherwise the latest BisZeit is suggested: entries 07:00 to 09:30 and 10:00
        /// to 11:45 give 11:45. No date, no Monteur, or no matching entries give null.
        /// </summary>
        TimeSpan? GetStartTimeSuggestion()
        {
            using (var db = new SqliteDB())
            {
                if (Leistung.Datum == null || Leistung.MonteurId <= 0)
                {
                    return null;
                }

                var date = Leistung.Datum.Value;
                var nextDate = date.AddDays(1);
                var monteurLabelId = Leistung.MonteurId;

                // The date filter runs in the query without tracking. The Monteur and team test
                // runs in memory on the loaded list.
                var letzteLeistungenAmMonteur = db.Leistungen.AsNoTracking().Where(l => l.Id != Leistung.Id && l.Datum >= date && l.Datum < nextDate).ToList();
                letzteLeistungenAmMonteur = letzteLeistungenAmMonteur.Where(l => l.MonteurId == monteurLabelId || l.TeamLabelIds.Contains(monteurLabelId)).ToList();

                if (letzteLeistungenAmMonteur.Count == 0)
                {
                    return null;
                }

                var letzteLeistungNichtVonBisZeit = letzteLeistungenAmMonteur.FirstOrDefault(l => l.GetZeiterfassungModus() != Leistung.ZeitModus.VonBisZeit);
                if (letzteLeistungNichtVonBisZeit != null)
                {
                    return null;
                }
                else
                {
                    return letzteLeistungenAmMonteur.Max(l => l.BisZeit);
                }
            }
        }

        public ICommand KmUebernehmenCommand
        {
            get
            {
                return new Command(obj =>
                {
                    using (var db = new SqliteDB())
                    {
                        db.Attach(Leistung);
                        // Copies the kilometres stored on the order into the entry. The command is
                        // bound only for order pages, where Auftrag is set.
                        Leistung.AnfahrtKm = Auftrag.AnfahrtKm;
                        db.SaveChanges();
                    }
                });
            }
        }
        public ICommand ShowAnfahrtKmOverlayCommand
        {
            get
            {
                return new Command(obj =>
                {
                    // The current value is shown with German formatting. The entered text is
                    // parsed with double.TryParse under the current culture, and text that does
                    // not parse leaves AnfahrtKm unchanged.
                    ZulageMengeOverlay.Show(Leistung.AnfahrtKm.ToString("G", CultureInfo.CreateSpecificCulture("de-DE")), "Fahrtstrecke", false, result =>
                    {
                        if (double.TryParse(result, out var result1))
                        {
                            using (var db = new SqliteDB())
                            {
                                db.Attach(Leistung);
                                Leistung.AnfahrtKm = result1;
                                db.SaveChanges();
                            }
                        }
                    });
                });
            }
        }
        public ICommand ChangeZulageMengeCommand
        {
            get
            {
                return new Command(obj =>
                {
                    if (obj == null)
                    {
                        Popup.Show("Fehler beim Ändern der Zulagenmenge: Die Zulage konnte nicht gefunden werden.");
                    }
                    else
                    {
                        // The bound command parameter is cast to ZulageMitMenge. A null parameter
                        // only shows an error message.
                        var zulageMitMenge = (ZulageMitMenge)obj;
                        ZulageMengeOverlay.Show(zulageMitMenge.Menge.ToString(), "Zulage", zulageMitMenge.Zulage.IsStundenzulage, result =>
                        {
                            if (double.TryParse(result, out var result1))
                            {
                                // The element is replaced at its index with a new object instead
                                // of being changed in place. If the Zulage is no longer in the
                                // collection (index −1), nothing is saved.
                                var index = Leistung.ZulagenCollection.IndexOf(zulageMitMenge);
                                if (index >= 0)
                                {
                                    using (var db = new SqliteDB())
                                    {
                                        db.Attach(Leistung);
                                        Leistung.ZulagenCollection[index] = new ZulageMitMenge { Menge = result1, Zulage = zulageMitMenge.Zulage };
                                        db.SaveChanges();
                                    }
                                }
                            }
                        });
                    }


                });
            }
        }

        public ICommand ShowZulagenPickerCommand
        {
            get
            {
                return new Command(obj =>
                {
                    // A Zulage passed as parameter means "replace this Zulage". No parameter means
                    // "add a new one".
                    ZulageMitMenge zulageMitMenge = null;
                    if (obj is ZulageMitMenge f)
                    {
                        zulageMitMenge = f;
                    }

                    List<Zulage> zulagen;
                    using (var db = new SqliteDB())
                    {
                        // Only active, mobile-available Zulagen are offered, ordered by
                        // Reihenfolge. When the entry has a Mandant with a positive Nummer, the
                        // list is limited to that Mandant.
                        if (Leistung.Mandant != null && Leistung.Mandant.Nummer > 0)
                        {
                            zulagen = db.Zulagen.Where(z => z.Mandant == Leistung.Mandant.Nummer && z.Aktiv > 0 && z.MobilVerfuegbar).OrderBy(z => z.Reihenfolge).ToList();
                        }
                        else
                        {
                            zulagen = db.Zulagen.Where(z => z.Aktiv > 0 && z.MobilVerfuegbar).OrderBy(z => z.Reihenfolge).ToList();
                        }
                    }

                    if (zulagen == null || zulagen.Count <= 0)
                    {
                        if (Leistung.Mandant != null)
                        {
                            Popup.Show($"Es konnten auf dem Gerät keine Zulagen zu dem Mandant \"{Leistung.Mandant.Name}\" gefunden werden. Stellen Sie sicher, dass die Übergabe an PrisaRo in den Solrira-Einstellungen aktiviert ist.");
                        }
                        else
                        {
                            Popup.Show($"Es konnten auf dem Gerät keine Zulagen gefunden werden. Stellen Sie sicher, dass die Übergabe an PrisaRo in den Solrira-Einstellungen aktiviert ist.");
                        }
                    }
                    else
                    {
                        Popup.Show(new ZulagenPicker(zulagen, zulageMitMenge?.Zulage.LabelId ?? 0, result =>
                        {
                            // A null result means the picker was closed without a choice.
                            if (result == null)
                            {
                                return;
                            }

                            if (zulageMitMenge == null)
                            {
                                using (var db = new SqliteDB())
                                {
                                    db.Attach(Leistung);
                                    // A new Zulage starts with quantity 1. The Add button's limit
                                    // is re-evaluated, and after 50 ms the view scrolls to the
                                    // bottom, where the new row appears.
                                    Leistung.ZulagenCollection.Add(new ZulageMitMenge { Zulage = result, Menge = 1 });
                                    db.SaveChanges();
                                    NotifyPropertyChanged(nameof(IsAddingZulageAllowed));
                                    Tools.AsyncAfter(50, () => { Scrollable?.ScrollToBottom(); });
                                }
                            }
                            else
                            {
                                var index = Leistung.ZulagenCollection.IndexOf(zulageMitMenge);
                                if (index >= 0)
                                {
                                    using (var db = new SqliteDB())
                                    {
                                        db.Attach(Leistung);
                                        // When replacing, the old quantity is kept and only the
                                        // Zulage type changes.
                                        Leistung.ZulagenCollection[index] = new ZulageMitMenge { Zulage = result, Menge = zulageMitMenge.Menge };
                                        db.SaveChanges();
                                    }
                                }
                            }
                        }));
                    }
                });
            }
        }

        public ICommand DeleteZulageCommand
        {
            get
            {
                return new Command(obj =>
                {
                    if (obj == null)
                    {
                        Popup.Show("Fehler beim Löschen der Zulage: Die Zulage konnte nicht gefunden werden.");
                    }
                    else
                    {
                        var zulageMitMenge = (ZulageMitMenge)obj;
                        Popup.Show("Soll die Zulage " + zulageMitMenge.Zulage.AnzeigeText + " gelöscht werden?", "", false, "Ja", null, () =>
                        {
                            using (var db = new SqliteDB())
                            {
                                db.Attach(Leistung);
                                // Removal happens only after confirmation. It frees a slot under
                                // the limit of four, hence the notification.
                                Leistung.ZulagenCollection.Remove(zulageMitMenge);
                                db.SaveChanges();
                                NotifyPropertyChanged(nameof(IsAddingZulageAllowed));
                            }
                        }, "Abbrechen", null);
                    }


                });
            }
        }

        (DateTime, DateTime) GetMinAndMaxDatum()
        {
            // Booking window for the entry date. The latest date is today plus |TageImVoraus|, or
            // today when the setting is not a number. The earliest date is today minus
            // |TageRueckwirkend|, or unlimited when the setting is not a number. AddDays overflow
            // falls back to MaxValue or MinValue.
            DateTime maximalesDatum;
            if (int.TryParse(Einstellung.Lesen(Einstellung.Keys.TageImVoraus), out var tageImVoraus))
            {
                try
                {
                    maximalesDatum = DateTime.Today.AddDays(Math.Abs(tageImVoraus));
                }
                catch
                {
                    maximalesDatum = DateTime.MaxValue;
                }
            }
            else
            {
                maximalesDatum = DateTime.Today;
            }

            DateTime minimalesDatum;
            if (int.TryParse(Einstellung.Lesen(Einstellung.Keys.TageRueckwirkend), out var tageRueckwirkend))
            {
                try
                {
                    minimalesDatum = DateTime.Today.AddDays(-Math.Abs(tageRueckwirkend));
                }
                catch
                {
                    minimalesDatum = DateTime.MinValue;
                }
            }
            else
            {
                minimalesDatum = DateTime.MinValue;
            }

            // With MaximalBisMonatsanfang set to "1", nothing before the first of the current
            // month can be booked. For example, on the 20th with 30 days back allowed, the lower
            // limit moves up from last month to the 1st.
            if (Einstellung.Lesen(Einstellung.Keys.MaximalBisMonatsanfang).Equals("1"))
            {
                var monatsAnfang = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                if (monatsAnfang > minimalesDatum)
                {
                    minimalesDatum = monatsAnfang;
                }
            }

            return (minimalesDatum, maximalesDatum);
        }

        public enum ZeiterfassungCheckResult
        {
            /// <summary>
            /// ZeitNull means no time entered, ZeitZero an entered zero, ZeitInvalid an incomplete
            /// Von/Bis pair, and ZeitUnplausibel 12 hours or more. The two photo values come from
            /// the documentation setting.
            /// </summary>
            ZeitNull, ZeitValid,
            ZeitZero, ZeitNegative, ZeitInvalid, ZeitUnplausibel,
            FotoMissing, FotoMissingButNotNecessary,
        }

        /// <summary>
        /// The checks run in a fixed order. A mandatory photo on an order entry comes first and
        /// wins over any time problem. Then the active mode's time is checked. The optional photo
        /// warning comes last, so it only shows for otherwise valid input. With no mode ticked, the
        /// time checks are skipped.
        /// </summary>
        ZeiterfassungCheckResult GetZeiterfassungCheckResult()
        {
            if (KdFotodokumentationspflicht == "1" && !Leistung.HasFotos() && Leistung.Auftrag != null)
            {
                return ZeiterfassungCheckResult.FotoMissing;
            }
            if (IsDauerChecked || IsUhrzeitChecked)
            {
                TimeSpan? dauer = new TimeSpan(0, 0, 0);
                if (IsDauerChecked)
                {
                    if (Leistung.Dauer == null)
                    {
                        return ZeiterfassungCheckResult.ZeitNull;
                    }
                    dauer = Leistung.Dauer;
                }
                else if (IsUhrzeitChecked)
                {
                    if (Leistung.BisZeit == null && Leistung.VonZeit == null)
                    {
                        return ZeiterfassungCheckResult.ZeitNull;
                    }
                    else if (Leistung.BisZeit == null || Leistung.VonZeit == null)
                    {
                        return ZeiterfassungCheckResult.ZeitInvalid;
                    }
                    else
                    {

                        // In Von/Bis mode the net time is Bis minus Von minus the pause. For
                        // example, 08:00 to 16:30 with a 0:30 pause is 480 minutes, which is
                        // valid, while 06:00 to 18:30 with no pause is 750 minutes and counts as
                        // unplausibel.
                        dauer = Leistung.BisZeit - Leistung.VonZeit;

                        if (Leistung.Pause != null)
                        {
                            dauer = dauer - Leistung.Pause;
                        }
                    }
                }

                var erf_min = dauer.Value.TotalMinutes;

                if (erf_min <= 0)
                {
                    if (erf_min == 0)
                    {
                        return ZeiterfassungCheckResult.ZeitZero;
                    }
                    else
                    {
                        return ZeiterfassungCheckResult.ZeitNegative;
                    }
                }
                else if (erf_min >= 720) //12h
                {
                    return ZeiterfassungCheckResult.ZeitUnplausibel;
                }

            }
            else if (IsArbeitswertChecked)
            {
                // Arbeitswerte have no upper limit. Only null, zero and negative values are
                // reported.
                if (Leistung.Arbeitswerte == null)
                {
                    return ZeiterfassungCheckResult.ZeitNull;
                }
                else if (Leistung.Arbeitswerte <= 0)
                {
                    if (Leistung.Arbeitswerte == 0)
                    {
                        return ZeiterfassungCheckResult.ZeitZero;
                    }
                    else
                    {
                        return ZeiterfassungCheckResult.ZeitNegative;
                    }
                }
            }

            if (KdFotodokumentationspflicht == "2" && !Leistung.HasFotos() && Leistung.Auftrag != null)
            {
                return ZeiterfassungCheckResult.FotoMissingButNotNecessary;
            }
            return ZeiterfassungCheckResult.ZeitValid;
        }

        /// <summary>
        /// Runs the checks for finishing in order: hour types available, date in the booking
        /// window, Arbeitsbereich, Ort, work text, and finally time and photos. Each of the first
        /// checks stops with a message. The time result then decides between saving at once, saving
        /// after confirmation, or refusing.
        /// </summary>
        async void Fertig()
        {
            // A missing hour type is tolerated as long as the device has hour types at all. The
            // entry can then still be finished without a Stundenart.
            if (Leistung.StundenartLabelId == 0)
            {
                if (Stundenarten == null || Stundenarten.Count <= 0)
                {
                    Popup.Show("Sie können diese Leistung nicht abschließen, da auf diesem Gerät keine Stundenarten gefunden wurden. Prüfen Sie, ob in Solrira Stundenarten eingerichtet sind und diese an PrisaRo übertragen werden.");
                    return;
                }
            }

            (var minimalesDatum, var maximalesDatum) = GetMinAndMaxDatum();

            if (Leistung.Datum < minimalesDatum || Leistung.Datum > maximalesDatum)
            {
                Popup.Show($"Das Leistungsdatum liegt außerhalb des möglichen Buchungszeitraumes \n({minimalesDatum.ToShortDateString()} - {maximalesDatum.ToShortDateString()})");
                return;
            }

            if (IsArbeitsbereicheVisible && GlobalFeatures.ArbeitsbereichPflicht.IsSet())
            {
                // An Arbeitsbereich whose Bereich is "." counts as not chosen.
                if (Leistung.Arbeitsbereich == null || (Leistung.Arbeitsbereich?.Bereich ?? "") == ".")
                {
                    Popup.Show("Sie können diese Leistung nicht abschließen, da noch kein Arbeitsbereich ausgewählt wurde.");
                    Leistung.IsFertig = 0;
                    return;
                }
            }
            if (GlobalFeatures.ShowOrt.IsSet() && !KundendienstFeatures.IsOrtOptional.IsSet())
            {
                if (Leistung.Ort == null || Leistung.Ort == "")
                {
                    Popup.Show("Sie können diese Leistung nicht abschließen, da noch kein Ort erfasst wurde.");
                    Leistung.IsFertig = 0;
                    return;
                }
            }

            if (string.IsNullOrEmpty(Leistung.Arbeitstext) && GlobalFeatures.AusgefuehrteArbeitPflicht.IsSet())
            {
                Popup.Show("Sie können diese Leistung nicht abschließen, da noch keine ausgeführten Arbeiten erfasst wurden.");
                return;
            }

            ZeiterfassungCheckResult zeiterfassung;
            zeiterfassung = GetZeiterfassungCheckResult();

            // A zero time with photos recommended but missing becomes the photo warning. Otherwise
            // ZeitZero falls through to the default case and is saved without a question.
            if (zeiterfassung == ZeiterfassungCheckResult.ZeitZero)
            {
                if (KdFotodokumentationspflicht == "2" && !Leistung.HasFotos())
                {
                    zeiterfassung = ZeiterfassungCheckResult.FotoMissingButNotNecessary;
                }
            }

            switch (zeiterfassung)
            {
                case ZeiterfassungCheckResult.ZeitNull:
                    Popup.Show("Sie haben keine Zeit erfasst. Soll die Leistung trotzdem gespeichert werden?", "", false, "Ja", null, async () =>
                    {
                        await SaveLeistungAndLeave();
                    }, "Abbrechen", null);
                    break;
                case ZeiterfassungCheckResult.ZeitUnplausibel:
                    Popup.Show("Sie haben eine ungewöhnlich große Zeit erfasst. Soll die Leistung trotzdem gespeichert werden?", "", false, "Ja", null, async () =>
                    {
                        await SaveLeistungAndLeave();
                    }, "Abbrechen", null);
                    break;
                case ZeiterfassungCheckResult.ZeitInvalid:
                    Popup.Show("Ihre erfasste Zeit ist unvollständig. Bitte korrigieren Sie ihre Eingabe.");
                    break;
                case ZeiterfassungCheckResult.ZeitNegative:
                    Popup.Show("Die erfasste Arbeitszeit ist negativ. Bitte korrigieren Sie ihre Eingabe.");
                    break;
                case ZeiterfassungCheckResult.FotoMissing:
                    // When a photo is mandatory the user can still save the entry as unfinished
                    // (isFertig 0) or go to the photos. Finishing it is not possible.
                    Popup.Show("Diese Leistung kann erst gespeichert werden, wenn Sie mindestens ein Foto erfasst haben.", "Foto fehlt", false, "Unfertig speichern", null, async () =>
                    {
                        await SaveLeistungAndLeave(0);
                    }, "Foto erfassen", () => ShowFotos(), false);
                    break;
                case ZeiterfassungCheckResult.FotoMissingButNotNecessary:
                    Popup.Show("Es sollte zu jeder Leistung mindestens ein Foto erfasst werden.", "Foto fehlt", false, "Ignorieren", null, async () =>
                    {
                        await SaveLeistungAndLeave();
                    }, "Foto erfassen", () => ShowFotos(), false);
                    break;
                default:
                    await SaveLeistungAndLeave();
                    break;
            }

        }

        /// <summary>
        /// The whole entity is marked Modified instead of attached, so every column is written
        /// together with the new IsFertig. Only after the save are the page popped and the delegate
        /// notified.
        /// </summary>
        async Task SaveLeistungAndLeave(int isFertig = 1)
        {
            using (var db = new SqliteDB())
            {
                db.Entry(Leistung).State = EntityState.Modified;
                Leistung.IsFertig = isFertig;
                db.SaveChanges();
            }

            await ModulePage.PopAsync(true);
            LeistungDelegate?.LeistungFertig(Leistung);
        }

        async void ShowFotos()
        {
            GallerySettings settings;

            if (Auftrag != null)
            {
                // On order pages, uploads from the gallery are allowed in edit mode, or whenever
                // photos are not mandatory.
                var shouldAllowUpload = IsInBearbeitung || KdFotodokumentationspflicht != "1";
                settings = new CustomerOrderServiceGallerySettings(Leistung, shouldAllowUpload);
            }
            else
            {
                settings = new ProjectServiceGallerySettings(Leistung);
            }

            if (IsNewGalleryFeatureSupported)
            {
                // The new gallery opens read-only outside edit mode.
                await CombinedGalleryViewModel.PushGalleryPage(settings, PageTitle, !IsInBearbeitung);
            }
            else
            {
                Expression<Func<LocalFile, bool>> predicate;

                if (Auftrag != null)
                {
                    // The legacy gallery shows this entry's images that are not yet fully
                    // uploaded, filtered by the entity type of the page.
                    predicate = x => x.LeistungId == Leistung.Id &&
                                     x.UploadStatus != FileUploadStatus.Done &&
                                     x.Type == MediaFileType.Image &&
                                     x.EntityTypeSource == FileEntityType.KDLeistung;
                }
                else
                {
                    predicate = x => x.LeistungId == Leistung.Id &&
                                     x.UploadStatus != FileUploadStatus.Done &&
                                     x.Type == MediaFileType.Image &&
                                     x.EntityTypeSource == FileEntityType.Projektleistung;
                }

                await FotosLegacyViewModel.PushFotosLegacyPageForLocalImages(PageTitle, predicate, settings);
            }
        }

        /// <summary>
        /// Used only when no conversion factor exists and one side of the switch is Arbeitswerte,
        /// so nothing can be converted. A switch to Dauer or Uhrzeit is refused with an explanation
        /// when Arbeitswerte display is on. Otherwise values already entered are dropped after
        /// confirmation, and an empty entry switches at once. Any other pair ends with a generic
        /// error.
        /// </summary>
        void ChangeZeiterfassungModusWithoutArbeitswertUmrechnung(Leistung.ZeitModus alterErfassungsmodus, Leistung.ZeitModus neuerErfassungsmodus)
        {
            if (neuerErfassungsmodus == Leistung.ZeitModus.Dauer ||
                neuerErfassungsmodus == Leistung.ZeitModus.VonBisZeit)
            {
                if (GlobalFeatures.ArbeitswerteAnzeigen.IsSet())
                {
                    Popup.Show($"In den PrisaRo-Grundeinstellungen von Solrira ist hinterlegt, dass die erfassten Zeiten in Arbeitswerte angezeigt werden sollen. Dies ist in der Dauer- und Uhrzeit-Erfassung jedoch nur möglich, wenn die Dauer einer Arbeitseinheit bekannt ist. Diese kann in den Solrira-Grundeinstellungen der Zeitwirtschaft hinterlegt werden. Die Übertragung dieser Information an PrisaRo bedarf möglicherweise eine Aktualisierung von Solrira. Die Dauer einer Arbeitseinheit wird von der App angefragt, sobald Sie das nächste Mal das Hauptmenü von PrisaRo besuchen.");
                    return;
                }
            }

            if (alterErfassungsmodus == Leistung.ZeitModus.Arbeitswerte)
            {
                if (neuerErfassungsmodus == Leistung.ZeitModus.Dauer)
                {
                    // && binds tighter than ||, so any positive work or travel Arbeitswert
                    // triggers the confirmation.
                    if (Leistung.Arbeitswerte != null && Leistung.Arbeitswerte > 0 || Leistung.FahrtZeitArbeitswerte != null && Leistung.FahrtZeitArbeitswerte > 0)
                    {
                        Popup.Show("Sie sind dabei die Zeiterfassungsart zu ändern, obwohl Sie bereits Arbeitswerte erfasst haben. Diese konnten nicht in eine Dauer umgerechnet werden, weil PrisaRo der Umrechnungsfaktor nicht bekannt ist. Möchten Sie die derzeitige Zeiterfassung verwerfen und fortfahren?", "", false, "Ja", null, () =>
                        {
                            ActivateDauerErfassung(null, null);
                        }, "Nein", null);
                    }
                    else
                    {
                        TimeSpan? dauer = null;
                        TimeSpan? fahrtzeit = null;
                        ActivateDauerErfassung(dauer, fahrtzeit);
                    }

                    return;
                }
                else if (neuerErfassungsmodus == Leistung.ZeitModus.VonBisZeit)
                {
                    if (Leistung.Arbeitswerte != null && Leistung.Arbeitswerte > 0 || Leistung.FahrtZeitArbeitswerte != null && Leistung.FahrtZeitArbeitswerte > 0)
                    {
                        Popup.Show("Sie sind dabei die Zeiterfassungsart zu ändern, obwohl Sie bereits Arbeitswerte erfasst haben. Diese können nicht umgerechnet werden. Möchten Sie die derzeitige Zeiterfassung verwerfen und fortfahren?", "", false, "Ja", null, () =>
                        {
                            ActivateUhrzeitErfassung(null, null, null, null);
                        }, "Nein", null);
                    }
                    else
                    {
                        TimeSpan? von = null;
                        TimeSpan? bis = null;
                        TimeSpan? fahrtzeit = null;
                        TimeSpan? pause = null;
                        ActivateUhrzeitErfassung(von, bis, pause, fahrtzeit);
                    }

                    return;
                }
            }

            if (neuerErfassungsmodus == Leistung.ZeitModus.Arbeitswerte)
            {
                if (alterErfassungsmodus == Leistung.ZeitModus.Dauer)
                {
                    if (Leistung.Dauer != null && Leistung.Dauer > TimeSpan.Zero || Leistung.FahrtZeit != null && Leistung.FahrtZeit > TimeSpan.Zero)
                    {
                        Popup.Show("Sie sind dabei die Zeiterfassungsart zu ändern, obwohl Sie bereits Zeiten erfasst haben. Diese können nicht in Arbeitswerte umgerechnet werden, weil PrisaRo der Umrechnungsfaktor nicht bekannt ist. Möchten Sie die derzeitige Zeiterfassung verwerfen und fortfahren?", "", false, "Ja", null, () =>
                        {
                            ActivateArbeitswerteErfassung(null, null);
                        }, "Nein", null);
                    }
                    else
                    {
                        double? dauer = null;
                        double? fahrtzeit = null;
                        ActivateArbeitswerteErfassung(dauer, fahrtzeit);
                    }

                    return;
                }
                else if (alterErfassungsmodus == Leistung.ZeitModus.VonBisZeit)
                {
                    // Any Von/Bis field that is set, even a zero pause, counts as data entered and
                    // triggers the confirmation.
                    if (Leistung.VonZeit != null ||
                        Leistung.BisZeit != null ||
                        Leistung.Pause != null ||
                        Leistung.FahrtZeit != null)
                    {
                        Popup.Show("Sie sind dabei die Zeiterfassungsart zu ändern, obwohl Sie bereits Zeiten erfasst haben. Diese können nicht umgerechnet werden. Möchten Sie die derzeitige Zeiterfassung verwerfen und fortfahren?", "", false, "Ja", null, () =>
                        {
                            ActivateArbeitswerteErfassung(null, null);
                        }, "Nein", null);
                    }
                    else
                    {
                        double? arbeitswerte = null;
                        double? fahrtzeit = null;
                        ActivateArbeitswerteErfassung(arbeitswerte, fahrtzeit);
                    }

                    return;
                }
            }

            Popup.Show("Beim Ändern der Zeiterfassungsart ist ein Fehler aufgetreten.");
            return;
        }

        public ICommand ChangeZeiterfassungModusCommand
        {
            get
            {
                // The command parameter is the target ZeitModus. The current mode is read from the
                // ticked flag, and a missing flag is reported as an error. Without a conversion
                // factor, any switch that involves Arbeitswerte goes to
                // ChangeZeiterfassungModusWithoutArbeitswertUmrechnung. Dauer and Uhrzeit can
                // still switch between each other.
                return new Command(obj =>
                {
                    if (!(obj is Leistung.ZeitModus ziel))
                    {
                        Popup.Show("Der Zeiterfassungsmodus ist unbekannt und konnte nicht geändert werden.");
                        return;
                    }

                    var current = Leistung.ZeitModus.None;
                    if (IsDauerChecked)
                    {
                        current = Leistung.ZeitModus.Dauer;
                    }
                    else if (IsUhrzeitChecked)
                    {
                        current = Leistung.ZeitModus.VonBisZeit;
                    }
                    else if (IsArbeitswertChecked)
                    {
                        current = Leistung.ZeitModus.Arbeitswerte;
                    }

                    if (current == Leistung.ZeitModus.None)
                    {
                        Popup.Show("Beim Wechseln des Zeiterfassungsmodus ist ein Fehler aufgetreten: Aktueller Modus unbekannt.");
                        return;
                    }

                    var arbeitswertUmrechnung = ArbeitswertUmrechnung.GetArbeitswertUmrechnung(ArbeitswertUmrechnung.RoundBehavior.Always);
                    if (arbeitswertUmrechnung == null)
                    {
                        if (current == Leistung.ZeitModus.Arbeitswerte || ziel == Leistung.ZeitModus.Arbeitswerte)
                        {
                            ChangeZeiterfassungModusWithoutArbeitswertUmrechnung(current, ziel);
                            return;
                        }
                    }

                    if (current == Leistung.ZeitModus.Dauer)
                    {
                        if (ziel == Leistung.ZeitModus.VonBisZeit)
                        {
                            // A Dauer cannot be turned into start and end times, so a positive
                            // Dauer is discarded only after confirmation. The travel time is kept
                            // in both branches.
                            if (Leistung.Dauer is TimeSpan d && d > TimeSpan.Zero)
                            {
                                Popup.Show("Sie sind dabei die Zeiterfassungsart zu ändern, obwohl Sie bereits eine Dauer erfasst haben. Möchten Sie die erfasste Dauer verwerfen und fortfahren?", "", false, "Ja", null, () =>
                                {
                                    ActivateUhrzeitErfassung(null, null, null, Leistung.FahrtZeit);
                                }, "Nein", null);
                                return;
                            }

                            TimeSpan? von = null;
                            TimeSpan? bis = null;
                            TimeSpan? pause = null;
                            ActivateUhrzeitErfassung(von, bis, pause, Leistung.FahrtZeit);
                            return;
                        }
                        else if (ziel == Leistung.ZeitModus.Arbeitswerte)
                        {
                            // Dauer and travel time are converted with the factor. If there is no
                            // positive TimeSpan travel time, the travel time already stored as
                            // Arbeitswerte is kept.
                            double? dauer = null;
                            if (Leistung.Dauer is TimeSpan d && d > TimeSpan.Zero)
                            {
                                dauer = arbeitswertUmrechnung.GetArbeitswerteFromTimeSpan(d);
                            }

                            double? fahrtzeit = Leistung.FahrtZeitArbeitswerte;
                            if (Leistung.FahrtZeit is TimeSpan fr && fr > TimeSpan.Zero)
                            {
                                fahrtzeit = arbeitswertUmrechnung.GetArbeitswerteFromTimeSpan(fr);
                            }

                            ActivateArbeitswerteErfassung(dauer, fahrtzeit);
                            return;
                        }
                    }
                    else if (current == Leistung.ZeitModus.VonBisZeit)
                    {
                        if (ziel == Leistung.ZeitModus.Dauer)
                        {
                            // Once any Von/Bis field is set, the calculated Dauer is taken over
                            // when it is available and not negative. Otherwise the user must
                            // confirm dropping the incomplete input. Travel time is kept either
                            // way.
                            if (Leistung.VonZeit != null || Leistung.BisZeit != null || Leistung.Pause != null)
                            {
                                var calculatedDauer = Leistung.GetCalculatedDauer();
                                if (calculatedDauer != null && calculatedDauer >= TimeSpan.Zero)
                                {
                                    ActivateDauerErfassung(calculatedDauer, Leistung.FahrtZeit);
                                    return;
                                }
                                else
                                {
                                    Popup.Show("Sie sind dabei die Zeiterfassungsart zu ändern, obwohl Sie bereits mit der Erfassung begonnen haben. Diese ist unvollständig und kann nicht in eine Dauer umgerechnet werden. Wollen Sie die derzeitige Zeiterfassung verwerfen und fortfahren?", "", false, "Ja", null, () =>
                                    {
                                        ActivateDauerErfassung(null, Leistung.FahrtZeit);
                                    }, "Nein", null);
                                    return;
                                }
                            }
                            else
                            {
                                ActivateDauerErfassung(null, Leistung.FahrtZeit);
                                return;
                            }
                        }
                        else if (ziel == Leistung.ZeitModus.Arbeitswerte)
                        {
                            // The travel time is converted before the branches, so both the
                            // converting and the discarding path keep it.
                            double? fahrtzeitInArbeitswerte = null;
                            if (Leistung.FahrtZeit is TimeSpan fr && fr > TimeSpan.Zero)
                            {
                                fahrtzeitInArbeitswerte = arbeitswertUmrechnung.GetArbeitswerteFromTimeSpan(fr);
                            }

                            if (Leistung.VonZeit != null || Leistung.BisZeit != null || Leistung.Pause != null)
                            {
                                var calculatedDauer = Leistung.GetCalculatedDauer();
                                if (calculatedDauer != null && calculatedDauer >= TimeSpan.Zero)
                                {
                                    var arbeitswert = arbeitswertUmrechnung.GetArbeitswerteFromTimeSpan(calculatedDauer.Value);
                                    ActivateArbeitswerteErfassung(arbeitswert, fahrtzeitInArbeitswerte);
                                    return;
                                }
                                else
                                {
                                    Popup.Show("Sie sind dabei die Zeiterfassungsart zu ändern, obwohl Sie bereits mit der Erfassung begonnen haben. Diese ist unvollständig und kann nicht in Arbeitswerte umgerechnet werden. Wollen Sie die derzeitige Zeiterfassung verwerfen und fortfahren?", "", false, "Ja", null, () =>
                                    {
                                        ActivateArbeitswerteErfassung(null, fahrtzeitInArbeitswerte);
                                    }, "Nein", null);
                                    return;
                                }
                            }
                            else
                            {
                                double? arbeitswerte = null;
                                ActivateArbeitswerteErfassung(arbeitswerte, fahrtzeitInArbeitswerte);
                                return;
                            }
                        }
                    }
                    else if (current == Leistung.ZeitModus.Arbeitswerte)
                    {
                        TimeSpan? fahrtzeit = Leistung.FahrtZeit;  // Unabhängig davon, ob die Fahrtzeit schon erfasst ist oder nicht, soll sie im umgerechneten Modus auch umgerechnet sein
                        if (Leistung.FahrtZeitArbeitswerte is double fr && fr > 0)
                        {
                            fahrtzeit = arbeitswertUmrechnung.GetTimeSpanFromArbeitswerte(fr);
                        }

                        // The work Arbeitswerte convert to a Dauer, and travel time converted
                        // above is carried along.
                        if (ziel == Leistung.ZeitModus.Dauer)
                        {
                            TimeSpan? dauer = null;
                            if (Leistung.Arbeitswerte is double d && d > 0)
                            {
                                dauer = arbeitswertUmrechnung.GetTimeSpanFromArbeitswerte(d);
                            }

                            ActivateDauerErfassung(dauer, fahrtzeit);
                            return;
                        }
                        else if (ziel == Leistung.ZeitModus.VonBisZeit)
                        {
                            // Arbeitswerte cannot become start and end times, so positive values
                            // are discarded only after confirmation. The converted travel time is
                            // kept.
                            if (Leistung.Arbeitswerte != null && Leistung.Arbeitswerte > 0)
                            {
                                Popup.Show("Sie sind dabei die Zeiterfassungsart zu ändern, obwohl Sie bereits Arbeitswerte erfasst haben. Wollen Sie die erfassten Arbeitswerte verwerfen und fortfahren?", "", false, "Ja", null, () =>
                                {
                                    ActivateUhrzeitErfassung(null, null, null, fahrtzeit);
                                }, "Nein", null);
                                return;
                            }
                            else
                            {
                                TimeSpan? von = null;
                                TimeSpan? bis = null;
                                TimeSpan? pause = null;
                                ActivateUhrzeitErfassung(von, bis, pause, fahrtzeit);
                                return;
                            }
                        }
                    }

                    Popup.Show("Beim Ändern der Zeiterfassungsart ist ein unbekannter Fehler aufgetreten.");
                });
            }
        }

        /// <summary>
        /// Each Activate method writes all time fields in one save. The fields of the chosen mode
        /// get the given values and those of the other modes are set to null, so only one mode's
        /// data stays stored. The checked flag is set after the save, so the summary rebuilt by its
        /// setter sees the new values.
        /// </summary>
        void ActivateDauerErfassung(TimeSpan? dauer, TimeSpan? fahrtzeit)
        {
            using (var db = new SqliteDB())
            {
                db.Attach(Leistung);
                Leistung.Dauer = dauer;
                Leistung.VonZeit = null;
                Leistung.BisZeit = null;
                Leistung.Arbeitswerte = null;
                Leistung.Pause = null;
                Leistung.ErfasseFahrtzeit(fahrtzeit);
                db.SaveChanges();
            }

            IsDauerChecked = true;
            IsPausePickerShown = false;
        }

        /// <summary>
        /// Von/Bis version of the mode switch: the Dauer and Arbeitswerte fields are cleared, and
        /// the pause picker is shown.
        /// </summary>
        void ActivateUhrzeitErfassung(TimeSpan? vonZeit, TimeSpan? bisZeit, TimeSpan? pause, TimeSpan? fahrtzeit)
        {
            using (var db = new SqliteDB())
            {
                db.Attach(Leistung);
                Leistung.Dauer = null;
                Leistung.VonZeit = vonZeit;
                Leistung.BisZeit = bisZeit;
                Leistung.Arbeitswerte = null;
                Leistung.Pause = pause;
                Leistung.ErfasseFahrtzeit(fahrtzeit);
                db.SaveChanges();
            }

            IsUhrzeitChecked = true;
            IsPausePickerShown = true;
        }

        /// <summary>
        /// Arbeitswerte version of the mode switch. The travel time passed in is in Arbeitswerte
        /// and goes through the double? overload of ErfasseFahrtzeit.
        /// </summary>
        void ActivateArbeitswerteErfassung(double? arbeitswerte, double? fahrtzeitInArbeitswerte)
        {
            using (var db = new SqliteDB())
            {
                db.Attach(Leistung);
                Leistung.Dauer = null;
                Leistung.VonZeit = null;
                Leistung.BisZeit = null;
                Leistung.Arbeitswerte = arbeitswerte;
                Leistung.Pause = null;
                Leistung.ErfasseFahrtzeit(fahrtzeitInArbeitswerte);
                db.SaveChanges();
            }

            IsArbeitswertChecked = true;
            IsPausePickerShown = false;
        }
    }
}
