/*
 * Exposes one appointment (Termin) of a TerminDetailsModel to the details page, covering its date,
 * time span, assigned person, edit and delete rights, and navigation to linked customer-service,
 * task and project pages. The rights are derived from Feature flags and from whether the assigned
 * Personal is the current monteur. Saving and deleting go through the base UpdateModel with a flag
 * in the update parameters. Their callback then pops this page and reloads the calendar model
 * handed in by the page, so the calendar reflects the change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PrisaRo.Models;
using PrisaRo.Interfaces;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using PrisaRo.Modules.Kalender;
using PrisaRo.Data;
using PrisaRo.Modules.Kundendienst.Ansicht;
using PrisaRo.Modules.ProjektDetails;

namespace PrisaRo.Modules.TerminDetails
{
    public class TerminDetailsViewModel : ModulePageViewModel
    {
        public ICommand SwitchToEditModeCommand { get; protected set; }
        public ICommand FinishEditModeCommand { get; protected set; }
        public ICommand ShowPersonalPickerCommand { get; set; }
        public ICommand ShowKDDetailsCommand { get; set; }
        public ICommand ShowAufgabeCommand { get; set; }
        public ICommand ShowProjektCommand { get; set; }
        public ICommand DeleteTerminCommand { get; set; }

        /// <summary>
        /// This is kept only so that save and delete can reload the calendar afterwards.
        /// </summary>
        private KalenderModel KalenderModel { get; set; }

        /// <summary>
        /// Writes straight into the Termin and raises the change notification, so a choice made in
        /// the picker shows up in bound views.
        /// </summary>
        public Personal Personal { get => TerminDetailsModel.Termin.Personal; set { TerminDetailsModel.Termin.Personal = value; NotifyPropertyChanged(nameof(Personal)); } }
        public bool IsDeletable => TerminDetailsModel.Termin.BelegartLabelId == (int)Models.Termin.BelegartLabelIds.Frei;

        /// <summary>
        /// The limit is 100 characters for deletable (Frei) appointments and -1 for all others.
        /// </summary>
        public int TextMaxLength => IsDeletable ? 100 : -1;



        /// <summary>
        /// The assignee can be changed when the appointment already has a LabelId above 0, or when
        /// the user may add appointments for others.
        /// </summary>
        public bool IsMitarbeiterChangeable => 
            TerminDetailsModel.Termin.LabelId > 0
            || Feature.KalenderFeatures.AddTermineForOthers.IsSet();

        /// <summary>
        /// Each read builds a new Command, and the picked date is written directly into
        /// Termin.Datum.
        /// </summary>
        public ICommand ShowDatepickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    Overlays.DatePicker.Show(TerminDetailsModel.Termin.Datum,
                        result =>
                        {
                            TerminDetailsModel.Termin.Datum = result;
                        },
                        "");

                });
            }
        }

        public TerminDetailsModel TerminDetailsModel { get; protected set; }

        public TimeSpan VonZeit { get => TerminDetailsModel.Termin.VonZeit; set { TerminDetailsModel.Termin.VonZeit = value; NotifyPropertyChanged(); } }
        public TimeSpan BisZeit { get => TerminDetailsModel.Termin.BisZeit; set { TerminDetailsModel.Termin.BisZeit = value; NotifyPropertyChanged(); } }
        public string BelegartText
        {
            get
            {
                // A LabelId of 0 marks an appointment that does not exist yet, so a creation
                // caption is shown in place of its Belegart.
                if (TerminDetailsModel.Termin.LabelId == 0)
                    return "Freien Termin erstellen";
                else
                    return TerminDetailsModel.Termin.Belegart;
            }
        }

        public ICommand ShowBisZeitTimepickerCommand
        {
            get
            {
                return new Command(() =>
                {
                    // After the end time is set, an end earlier than the start pulls the start
                    // along. For example, with a start of 10:00, picking an end of 09:00 sets both
                    // times to 09:00.
                    PrisaRo.Overlays.TimePicker.Show(BisZeit,
                        result =>
                        {
                            BisZeit = result;
                            if (BisZeit < VonZeit)
                                VonZeit = result;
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
                    // This mirrors the end-time picker: with an end of 10:00, picking a start of
                    // 11:00 sets both times to 11:00, so the span never becomes negative.
                    PrisaRo.Overlays.TimePicker.Show(VonZeit,
                        result =>
                        {
                            VonZeit = result;
                            if (BisZeit < VonZeit)
                                BisZeit = result;
                        });

                });
            }
        }

        public bool IsKundendienstAvailable => Feature.KundendienstFeatures.AccessKundendienst.IsSet();
        public bool IsProjekteAvailable => Feature.ProjekteFeatures.AccessProjekte.IsSet();
        public bool IsAufgabenAvailable => Feature.AufgabenFeatures.AccessAufgaben.IsSet();

        /// <summary>
        /// The checks run in order. Disabled editing always wins. A task-linked appointment of
        /// another person needs ChangeAufgabenOfOthers. A customer-service appointment needs the
        /// own or foreign edit feature. Anything else is editable for its owner, and for others
        /// only with ChangeTermineOfOthers. For example, with AufgabeLabelId 5, KdLabelId 0 and the
        /// current user as owner, the first branch is skipped and the last branch returns true.
        /// </summary>
        public bool IsEditable
        {
            get
            {
                if (!TerminDetailsModel.AreEditingAndShortcutsEnabled)
                    return false;

                if (TerminDetailsModel.AufgabeLabelId > 0
                    && Personal.LabelId != Personal.AktuelleMonteurIdentNr)
                {
                    return Feature.AufgabenFeatures.ChangeAufgabenOfOthers.IsSet();
				}
                else if (TerminDetailsModel.KdLabelId > 0)
                {
                    if (Personal.LabelId == Personal.AktuelleMonteurIdentNr)
                    {
                        return Feature.KundendienstFeatures.EditEigeneTermine.IsSet();
					}
                    else
                    {
                        return Feature.KundendienstFeatures.EditFremdeTermine.IsSet();
                    }
                }
                else
                {
                    if (Personal.LabelId == Personal.AktuelleMonteurIdentNr)
                    {
                        return true;
					}
                    else
                    {
                        return Feature.KalenderFeatures.ChangeTermineOfOthers.IsSet();
                    }
                }

            }
        }

        public TerminDetailsViewModel(TerminDetailsModel terminDetailsModel, KalenderModel kalenderModel) : 
            base(terminDetailsModel)
        {
            KalenderModel = kalenderModel;

            TerminDetailsModel = terminDetailsModel;

            PageTitle = terminDetailsModel.PageTitle;

            // The commands are created once here, while the picker commands above are rebuilt on
            // every read.
            SwitchToEditModeCommand = new Command(SwitchToEditMode);
            FinishEditModeCommand = new Command(FinishEditMode);

            ShowPersonalPickerCommand = new Command(ShowPersonalPicker);
            ShowKDDetailsCommand = new Command(ShowKDDetails);
            ShowAufgabeCommand = new Command(ShowAufgabe);
            ShowProjektCommand = new Command(ShowProjekt);
            DeleteTerminCommand = new Command(DeleteTermin);
        }

        private async void DeleteTermin()
        {
            // Deleting uses the same update path as saving, with Delete set in place of Speichern.
            var uparam = new TerminDetailsModel.TerminDetailsUpdateParameters() { Delete = true };
            await base.UpdateModel(uparam,
                async () =>
                {
                    // The page is popped before the calendar reload, so the reload runs with the
                    // calendar page back on top.
                    await ModulePage.PopAsync(count: 1);

                    var uparam_kal = new KalenderModel.KalenderUpdateParameters();
                    await UpdateModel(KalenderModel, uparam_kal);

                    return true;
                }
                );
        }


        private async void ShowAufgabe()
        {
            // Tasks of other employees open only with ShowAufgabenOfOthers; otherwise a popup
            // explains the refusal and nothing is pushed.
            if (Personal.LabelId != Personal.AktuelleMonteurIdentNr
                && !Feature.AufgabenFeatures.ShowAufgabenOfOthers.IsSet())
            {
                Popup.Show("Sie haben keine Berechtigung Aufgaben anderer Mitarbeiter zu sehen.");
                return;
            }

            var aufgDetailsPage = new Modules.Aufgaben.AufgabeDetailsPage(TerminDetailsModel.AufgabeLabelId);
            await ModulePage.PushAsync(aufgDetailsPage);
        }

        private async void ShowProjekt()
        {
            var uparam = new ProjektDetailsModel.ProjektDetailsParameters()
            {
                LabelId = TerminDetailsModel.ProjektId
            };

            // A fresh model, titled with this page's title, is loaded with ProjektId, and its page
            // is pushed only inside the update callback.
            var projektDetailsModel = new ProjektDetailsModel(this.Model.PageTitle);

            await UpdateModel(projektDetailsModel, uparam,
                async () =>
                {
                    var projektDetailsPage = new ProjektDetailsPage(projektDetailsModel);

                    await ModulePage.PushAsync(projektDetailsPage);

                    return true;
                });


        }

        public async void ShowKDDetails()
        {
            // Orders of other employees require ShowAuftraegeOfOthers, matching the check in
            // ShowAufgabe.
            if (Personal.LabelId != Personal.AktuelleMonteurIdentNr
                && !Feature.KundendienstFeatures.ShowAuftraegeOfOthers.IsSet())
            {
                Popup.Show("Sie haben keine Berechtigung Aufträge anderer Mitarbeiter zu sehen.");
                return;
            }
            var kdAnsichtPage = new KDAnsichtPage(this.Model.PageTitle, TerminDetailsModel.KdLabelId, TerminDetailsModel.Auftragsnummer);
            await ModulePage.PushAsync(kdAnsichtPage);
        }

        private async void FinishEditMode()
        {
            // Only a start after the end is rejected, and a message box is shown without saving;
            // equal start and end times pass.
            if (TerminDetailsModel.Termin.VonZeit > TerminDetailsModel.Termin.BisZeit)
            {
                MessageBoxText = "Bitte tragen Sie eine gültige Zeitspanne für den Termin ein.";
                ShowMessageBox = true;
                return;
            }

            var uparam = new TerminDetailsModel.TerminDetailsUpdateParameters() { Speichern = true };
            await base.UpdateModel(uparam,
                async () =>
                {
                    await ModulePage.PopAsync(count: 1);

                    var uparam_kal = new KalenderModel.KalenderUpdateParameters();
                    await UpdateModel(KalenderModel, uparam_kal);

                    return true;
                }
                );
        }


        public override bool IsHomebuttonVisible()
        {
            // The home button is hidden while the appointment is being edited.
            return !TerminDetailsModel.EditMode;
        }

        private void SwitchToEditMode()
        {
            ((TerminDetailsModel)base.Model).EditMode = true;
        }

        void ShowPersonalPicker()
        {
            // In customer-service appointments the assignee may be changed only with
            // ChangeMitarbeiter.
            if (TerminDetailsModel.KdLabelId > 0
                && !Feature.KundendienstFeatures.ChangeMitarbeiter.IsSet()
                )
            {
                Popup.Show("Sie haben keine Berechtigung im Rahmen von Kundendienstaufträgen den Mitarbeiter zu ändern.");
                return;
            }

            // The picker gets a new ILabelObject list built from Personalliste with the current
            // person preselected by LabelId. The chosen item is cast back to Personal and assigned
            // through the property, so the change notification fires.
            PickerPage.Show(new System.Collections.Generic.List<Interfaces.ILabelObject>(TerminDetailsModel.Personalliste),
                Personal.LabelId,
                result =>
                {
                    Personal = (Personal)result;
                },
                cancelAction: null,
                title: "Mitarbeiter wählen");
        }
    };
}
