/*
 * Lets the user pick and record clock-in, clock-out and work stamps from a page or popup,
 * optionally tied to a customer order or project. One of three constructors fixes the linked
 * label, then InitializeViewModel stores the popup, swaps in the back command and starts a
 * once-per-second timer. PossibleNodes is built by the linked or unlinked update path, and
 * MarkOrRemovePossibleStampNodes filters both against StampStatus.Current.StampValidation. A stamp
 * command runs StartStampIntention, which may ask the user before StampAndUpdate creates the
 * Zeitmeldung. StampAndUpdate then refreshes the node list, closes the popup and, through
 * AttachGpsIfNeeded, may add a location and upload data.
 */
using PrisaRo.Data;
using PrisaRo.Models;
using PrisaRo.Overlays;
using PrisaRo.Data.RestClient;
using Database = PrisaRo.Data.Database;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Modules.Buchungen;
using PrisaRo.Interfaces;
using System;
using System.Windows.Input;
using System.Linq;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace PrisaRo.Modules.Stempeluhr
{
    public class StempeluhrViewModel : ModulePageViewModel
    {
        public const int TimerSeconds = 10;

        /// <summary>
        /// Stays Undefiniert and 0 unless a constructor finds an order, project or other label
        /// object. UpdatePossibleNodes treats any LinkedLabelId above 0 as linked, so an unknown
        /// label type with a positive id still takes the linked path.
        /// </summary>
        int LinkedLabelArt = (int)Database.LinkedLabelTypes.Undefiniert;
        int LinkedLabelId = 0;
        public string LinkedSummaryName { get; set; }
        /// <summary>
        /// The suppress-popup switch is shown for every Feature.Paket except Grund.
        /// </summary>
        public bool IsSuppressPopupVisible => Feature.Paket != Feature.Pakete.Grund;
        private bool? _IsSuppressPopupEnabled = null;
        /// <summary>
        /// Reads the setting once, on first get, and caches it: "1" gives true, while "0", an empty
        /// string or any other value gives false. The setter writes "1" or "0" back and raises
        /// PropertyChanged only when the value really changes, so setting the same value twice does
        /// not write the setting again.
        /// </summary>
        public bool IsSuppressPopupEnabled
        {
            get
            {
                if (_IsSuppressPopupEnabled == null)
                {
                    string setting = Einstellung.Lesen(Einstellung.Keys.StempeluhrPopupUnterdruecken);
                    if (setting == "1")
                        _IsSuppressPopupEnabled = true;
                    else //Take '0' or '' --> default is switched off
                        _IsSuppressPopupEnabled = false;
                }
                return (bool)_IsSuppressPopupEnabled;
            }
            set
            {
                if (_IsSuppressPopupEnabled == value)
                    return;

                _IsSuppressPopupEnabled = value;
                Einstellung.Schreiben(Einstellung.Keys.StempeluhrPopupUnterdruecken, value ? "1" : "0");
                NotifyPropertyChanged(nameof(IsSuppressPopupEnabled));
            }
        }
        private string _NoPossibleStampNodesHint;
        /// <summary>
        /// Text shown when PossibleNodes is empty. It is set only by the node update methods, which
        /// is why the setter is private.
        /// </summary>
        public string NoPossibleStampNodesHint {
            get => _NoPossibleStampNodesHint;
            private set
            {
                _NoPossibleStampNodesHint = value;
                NotifyPropertyChanged(nameof(NoPossibleStampNodesHint));
            }
        }
        public static LockHelper<bool> IsProcessing = new LockHelper<bool>() { value = false };
        StempeluhrPopup StempeluhrPopup;
        /// <summary>
        /// True when the view model was created for a StempeluhrPopup. StampAndUpdate then fades
        /// the popup out after a successful stamp.
        /// </summary>
        public bool IsPopup { get => StempeluhrPopup != null; }

        /// <summary>
        /// The linked object is chosen in this order: none if noLinkedMeldung is set, then the
        /// current objective, then the linked object of the user's last active report. The last
        /// source is skipped when that report is an Arbeitsende. If nothing is found, the fields
        /// keep their defaults and the unlinked node list is used.
        /// </summary>
        public StempeluhrViewModel(string previousPageTitle, StempeluhrPopup stempeluhrPopup = null, bool noLinkedMeldung=false) : base(previousPageTitle, "Stempeluhr")
        {
            ILabelObject labelObject = null;
            if (noLinkedMeldung)
            { }
            else if (StampStatus.Current.CurrentObjective != null)
            {
                labelObject = StampStatus.Current.CurrentObjective;
            }
            else if (AttendanceRecorder.CurrentUser?.LastActiveTimeReport != null 
                    && AttendanceRecorder.CurrentUser.LastActiveTimeReport.Meldungsart != StampType.Arbeitsende 
                    && AttendanceRecorder.CurrentUser.LastActiveTimeReport.LinkedObject != null)
            {
                labelObject = AttendanceRecorder.CurrentUser.LastActiveTimeReport.LinkedObject;
            }
            if (labelObject != null)
            {
                if (labelObject is KDAuftr)
                {
                    KDAuftr auftrag = (KDAuftr)labelObject;
                    LinkedLabelId = auftrag.LabelId;
                    LinkedLabelArt = (int)Database.LinkedLabelTypes.Auftrag;
                    LinkedSummaryName = auftrag.Auftrnr;
                }
                else if (labelObject is Projekt)
                {
                    Projekt projekt = (Projekt)labelObject;
                    LinkedLabelId = projekt.LabelId;
                    LinkedLabelArt = (int)Database.LinkedLabelTypes.Projekt;
                    LinkedSummaryName = projekt.Projektnr;
                }
                else
                {
                    // An object that is neither KDAuftr nor Projekt keeps its LabelId but gets
                    // type Undefiniert. Its ToString text is used as the summary name.
                    LinkedLabelId = labelObject.LabelId;
                    LinkedLabelArt = (int)Database.LinkedLabelTypes.Undefiniert;
                    LinkedSummaryName = labelObject.ToString();
                }
            }
            InitializeViewModel(stempeluhrPopup);
        }

        /// <summary>
        /// Links directly to the given order and skips the objective and last-report lookup.
        /// </summary>
        public StempeluhrViewModel(string previousPageTitle, KDAuftr auftrag, StempeluhrPopup stempeluhrPopup = null) : base (previousPageTitle, "Stempeluhr")
        {
            LinkedLabelId = auftrag.LabelId;
            LinkedLabelArt = (int)Database.LinkedLabelTypes.Auftrag;
            LinkedSummaryName = auftrag.Auftrnr;
            InitializeViewModel(stempeluhrPopup);
        }
        /// <summary>
        /// Links directly to the given project, in the same way as the order constructor.
        /// </summary>
        public StempeluhrViewModel(string previousPageTitle, Projekt projekt, StempeluhrPopup stempeluhrPopup = null) : base(previousPageTitle, "Stempeluhr")
        {
            LinkedLabelId = projekt.LabelId;
            LinkedLabelArt = (int)Database.LinkedLabelTypes.Projekt;
            LinkedSummaryName = projekt.Projektnr;

            InitializeViewModel(stempeluhrPopup);
        }

        private void InitializeViewModel(StempeluhrPopup stempeluhrPopup = null)
        {
            StempeluhrPopup = stempeluhrPopup;
            NavigateBackCommand = StempeluhrNavigateBackCommand;
            // Device.StartTimer repeats the callback every second for as long as the callback
            // returns true. Each view model instance starts its own timer here.
            Device.StartTimer(TimeSpan.FromSeconds(1), UpdateDeleteButtonTimerCallbackAsync);
        }

        public override bool IsHomebuttonVisible() => true;
        public override bool IsStampButtonVisible() => false;

        /// <summary>
        /// Stops itself by returning false once no Stempeluhr page or popup is on either navigation
        /// stack. Otherwise it asks every active report that is still removable by the user to
        /// refresh that state, so the remove option can change while the page is open.
        /// </summary>
        private bool UpdateDeleteButtonTimerCallbackAsync()
        {
            //Der Timer läuft nach dem Starten der Stempeluhr weiter, auch wenn die Stempeluhr nicht mehr angezeigt wird. Der Timer ist dann überflüssig und stoppt.
            if (!IsStempeluhrPageOrPopupShown())
                return false;

            IReadOnlyList<Database.Zeitmeldung> activeZeitmeldungen = AttendanceRecorder.CurrentUser.ActiveTimeReports.Where(t => t.IsRemovableByUser).ToList();
            if (activeZeitmeldungen.Count == 0)
                return true;

            foreach (Database.Zeitmeldung zeitmeldung in activeZeitmeldungen)
                zeitmeldung.UpdateRemovableByUser();

            return true;
        }

        /// <summary>
        /// Searches the whole modal stack and the whole navigation stack, not just the top entries.
        /// A Stempeluhr page buried under other pages therefore still counts as shown and keeps the
        /// timer alive.
        /// </summary>
        private bool IsStempeluhrPageOrPopupShown()
        {
            IReadOnlyList<Page> modalStack = Application.Current.MainPage.Navigation.ModalStack;
            for (int i = modalStack.Count - 1; i >= 0; i--)
            {
                if (modalStack[i] is StempeluhrPopup)
                    return true;
            }
            IReadOnlyList<Page> screenStack = Application.Current.MainPage.Navigation.NavigationStack;
            for (int i = screenStack.Count - 1; i >= 0; i--)
            {
                if (screenStack[i] is StempeluhrPage)
                    return true;
            }
            return false;
        }

        private ICommand StempeluhrNavigateBackCommand
        {
            get
            {               
                // Each get returns a new Command instance. InitializeViewModel assigns it to
                // NavigateBackCommand once.
                return new Command(async () =>
                {
                    await ModulePage.PopAsync(true, 1, false, false);
                });
            }
        }

        public ICommand ShowZeitbuchungenCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await ModulePage.PushAsync(new BuchungenPage(PageTitle), true);
                });
            }
        }

        ObservableCollection<ZeitmeldungNode> _PossibleNodes;
        /// <summary>
        /// The first read builds the list lazily through UpdatePossibleNodes. Later reads return
        /// the stored collection until an update replaces it through the setter.
        /// </summary>
        public ObservableCollection<ZeitmeldungNode> PossibleNodes
        {
            get
            {
                if (_PossibleNodes == null)
                    UpdatePossibleNodes();
                return _PossibleNodes;
            }
            set
            {
                _PossibleNodes = value;
                NotifyPropertyChanged(nameof(PossibleNodes));
            }
        }


        /// <summary>
        /// Takes one timestamp and passes it on, so the validation update and the range checks in
        /// the chosen path all use the same moment.
        /// </summary>
        public void UpdatePossibleNodes()
        {
            DateTime time = DateTime.Now;
            if (LinkedLabelId > 0)
                UpdatePossibleStampNodesLinked(time);
            else
                UpdatePossibleStampNodesNotLinked(time);
        }

        /// <summary>
        /// When clocked in, the validation is refreshed first. If no normal StampRange exists but
        /// an end-of-work range does, only the Arbeitsende node is offered. In all other clocked-in
        /// cases, the unlinked follow-up nodes of the last active report are used. When clocked
        /// out, the follow-ups of the Arbeitsende node are used, or an empty list if that node is
        /// null.
        /// </summary>
        private void UpdatePossibleStampNodesNotLinked(DateTime t)
        {
            List<ZeitmeldungNode> possibleStampNodes;
            if (AttendanceRecorder.CurrentUser.IsClockedIn)
            {
                StampStatus.Current.StampValidation.Update(t);
                if (StampStatus.Current.StampValidation.StampRange == null)
                {
                    //The user has exceeded the end of his working hours (for today) --> he is allowed to end his shift
                    if (StampStatus.Current.StampValidation.StampRangeEndOfWork != null)
                        possibleStampNodes = new List<ZeitmeldungNode> { ZeitmeldungNode.GetArbeitsendeNode() };
                    else
                        possibleStampNodes = AttendanceRecorder.CurrentUser.LastActiveTimeReport.FolgeNodesNotLinked;
                }
                else
                    possibleStampNodes = AttendanceRecorder.CurrentUser.LastActiveTimeReport.FolgeNodesNotLinked;
            }
            else
                possibleStampNodes = ZeitmeldungNode.GetArbeitsendeNode()?.FolgeNodesNotLinked ?? new List<ZeitmeldungNode>();

            // An empty list skips the filtering step and shows a hint that suggests opening an
            // order or project. That hint differs from the waiting hint that
            // UpdateNoPossibleStampNodesHint sets.
            if (possibleStampNodes.Count == 0)
            {
                PossibleNodes = new ObservableCollection<ZeitmeldungNode>(possibleStampNodes);
                NoPossibleStampNodesHint = "Keine Stempel-Arten vorhanden. Versuchen Sie, einen beliebigen KD-Auftrag oder ein Projekt zu öffnen und dann erneut zu stempeln.";
                return;
            }

            possibleStampNodes = MarkOrRemovePossibleStampNodes(possibleStampNodes, t);
            PossibleNodes = new ObservableCollection<ZeitmeldungNode>(possibleStampNodes);
            UpdateNoPossibleStampNodesHint();
        }

        /// <summary>
        /// Chooses nodes by the same clocked-in rules as the unlinked path but takes FolgeNodes
        /// instead of FolgeNodesNotLinked. After filtering, it labels and reorders the project and
        /// order work nodes.
        /// </summary>
        private void UpdatePossibleStampNodesLinked(DateTime t)
        {
            List<ZeitmeldungNode> possibleStampNodes;
            if(AttendanceRecorder.CurrentUser.IsClockedIn)
            {
                StampStatus.Current.StampValidation.Update(t);
                if (StampStatus.Current.StampValidation.StampRange == null)
                {
                    //The user has exceeded the end of his working hours (for today) --> he is allowed to end his shift
                    if (StampStatus.Current.StampValidation.StampRangeEndOfWork != null)
                        possibleStampNodes = new List<ZeitmeldungNode> { ZeitmeldungNode.GetArbeitsendeNode() };
                    else
                        possibleStampNodes = AttendanceRecorder.CurrentUser.LastActiveTimeReport.FolgeNodes;
                }
                else
                    possibleStampNodes = AttendanceRecorder.CurrentUser.LastActiveTimeReport.FolgeNodes;
            }
            else
                possibleStampNodes = ZeitmeldungNode.GetArbeitsendeNode()?.FolgeNodes ?? new List<ZeitmeldungNode>();

            // An empty list here points the user to the follow-up stamp types configured in the
            // settings, not to opening an order.
            if (possibleStampNodes.Count == 0)
            {
                PossibleNodes = new ObservableCollection<ZeitmeldungNode>(possibleStampNodes);
                NoPossibleStampNodesHint = "Keine Stempel-Arten vorhanden. Kontrollieren Sie die Stempeluhr-Einstellungen in Solrira. Möglicherweise wurden keine Folge-Stempelarten definiert.";
                return;
            }

            possibleStampNodes = MarkOrRemovePossibleStampNodes(possibleStampNodes, t);
            //Mark Projekt/KD-Stempelarten with respect to if they've been clocked before
            var allKdAndProjectNodes = possibleStampNodes.Where(n =>
                                        n.Meldungsart == StampType.ProjektAuftragsarbeit
                                        || n.Meldungsart == StampType.RegiezeitProjektAuftragsarbeit
                                        || n.Meldungsart == StampType.FahrzeitProjektAuftragsarbeit).ToList();
            // Appends " (KD " or " (P " plus the linked number to the Name of each project or
            // order work node. For example, order 4711 turns a node name into "Name (KD 4711)". An
            // Undefiniert link appends nothing.
            if (LinkedLabelArt == (int)Database.LinkedLabelTypes.Auftrag)
                allKdAndProjectNodes.ForEach(n => n.Name += " (KD " + LinkedSummaryName + ")");
            else if (LinkedLabelArt == (int)Database.LinkedLabelTypes.Projekt)
                allKdAndProjectNodes.ForEach(n => n.Name += " (P " + LinkedSummaryName + ")");

            //Move Projektauftragsarbeit to the beginning of the list to make them more accessible for the user
            int movedNodes = 0;
            // offset counts the non-project nodes already passed at the end of the list. The loop
            // always looks at index Count-1-offset, takes a matching node from there and inserts
            // it at index 0. For example, [A,P1,B,P2] becomes [P2,A,P1,B], then B is skipped, then
            // [P1,P2,A,B], then A is skipped. Project nodes end up first in their old order, and
            // the other nodes follow in theirs.
            int offset = 0;
            for (int index = 0; index < possibleStampNodes.Count; index++)
            {
                ZeitmeldungNode node = possibleStampNodes[possibleStampNodes.Count - 1 - offset];
                if (node.Meldungsart == StampType.ProjektAuftragsarbeit
                    || node.Meldungsart == StampType.RegiezeitProjektAuftragsarbeit
                    || node.Meldungsart == StampType.FahrzeitProjektAuftragsarbeit)
                {
                    possibleStampNodes.RemoveAt(possibleStampNodes.Count - 1 - offset);
                    possibleStampNodes.Insert(0, node);
                    movedNodes++;
                }
                else
                    offset++;
                // Ends the pass once every node has been either moved or skipped. Without this
                // check, already moved nodes at the front would be reached again.
                if (movedNodes + offset == possibleStampNodes.Count)
                    break;
            }

            PossibleNodes = new ObservableCollection<ZeitmeldungNode>(possibleStampNodes);
            UpdateNoPossibleStampNodesHint();
        }

        /// <summary>
        /// If a possible stamp-node is only possible in an infile or outfile with time manipulation (= either current or manual time), we have to take care of how to offer this time
        /// manipulation to the user. Changes Node.IsStampingWithManualTimePossible and Node.IsStampingWithCurrentTimePossible properties!
        /// </summary>
        /// <param name="possibleStampNodes">Modified by this function!</param>
        /// <param name="t">"current time"</param>
        /// <returns>The modified 'list of possible stamns'. If only times too early or too late are possible, the node is removed from this array.</returns>
        private List<ZeitmeldungNode> MarkOrRemovePossibleStampNodes(List<ZeitmeldungNode> possibleStampNodes, DateTime t)
        {
            // Checks Arbeitsende nodes against StampRangeEndOfWork and all other nodes against
            // StampRange. A node group is removed only if its time is neither current nor manual.
            // For example, with a range of 07:00 to 18:00 and t at 19:00, current time is not
            // possible, but manual time is, because the range is longer than one minute.
            StampStatus.Current.StampValidation.Update(t);

            //Find EndOfWork-nodes, otherwise all remaining nodes
            List<ZeitmeldungNode> endOfWorkNodes = possibleStampNodes.Where(n => n.Meldungsart == StampType.Arbeitsende).ToList();
            if (endOfWorkNodes.Count > 0)
            {
                bool endOfWorkCurrentlyPossible = false;
                bool endOfWorkManuallyPossible = false;
                StampRange stampRange = StampStatus.Current.StampValidation.StampRangeEndOfWork;
                if (StampStatus.Current.StampValidation.StampRangeEndOfWork != null)
                {
                    endOfWorkCurrentlyPossible = (t >= stampRange.MinDatetime && t <= stampRange.MaxDatetime);
                    // A range of one minute or less leaves no choice, so manual time is offered
                    // only for wider ranges. With Min 08:00:00 and Max 08:00:30, only current-time
                    // stamping at t inside that range stays possible.
                    endOfWorkManuallyPossible = (stampRange.MaxDatetime - stampRange.MinDatetime > new TimeSpan(0, 1, 0));
                }

                if (endOfWorkCurrentlyPossible == false && endOfWorkManuallyPossible == false)//End of Work not possible
                    possibleStampNodes.RemoveAll(n => n.Meldungsart == StampType.Arbeitsende);
                else
                    endOfWorkNodes.ForEach(n =>
                    {
                        n.IsStampingWithManualTimePossible = endOfWorkManuallyPossible;
                        n.IsStampingWithCurrentTimePossible = endOfWorkCurrentlyPossible;
                    });
            }

            // Filters on the list as it is now, so Arbeitsende nodes removed above are not
            // included. A null StampRange leaves both flags false, which removes every
            // non-Arbeitsende node.
            List<ZeitmeldungNode> remainingNodes = possibleStampNodes.Where(n => n.Meldungsart != StampType.Arbeitsende).ToList();
            if (remainingNodes.Count > 0)
            {
                bool areOtherStampsCurrentlyPossible = false;
                bool areOtherStampsManuallyPossible = false;
                StampRange stampRange = StampStatus.Current.StampValidation.StampRange;
                if (stampRange != null)
                {
                    areOtherStampsCurrentlyPossible = (t >= stampRange.MinDatetime && t <= stampRange.MaxDatetime);
                    areOtherStampsManuallyPossible = (stampRange.MaxDatetime - stampRange.MinDatetime > new TimeSpan(0, 1, 0));
                }

                if (areOtherStampsManuallyPossible == false && areOtherStampsCurrentlyPossible == false)//Other not possible
                    possibleStampNodes.RemoveAll(n => n.Meldungsart != StampType.Arbeitsende);
                else
                    remainingNodes.ForEach(n =>
                    {
                        n.IsStampingWithManualTimePossible = areOtherStampsManuallyPossible;
                        n.IsStampingWithCurrentTimePossible = areOtherStampsCurrentlyPossible;
                    });
            }
            return possibleStampNodes;
        }

        /// <summary>
        /// Called only after filtering. An empty list at this point means the ranges exclude every
        /// node for now, so the user is told to wait. Otherwise the hint is cleared.
        /// </summary>
        private void UpdateNoPossibleStampNodesHint()
        {
            if(PossibleNodes.Count == 0)
            {
                NoPossibleStampNodesHint = "Warten Sie einen Moment bis Sie erneut stempeln können.";
            }
            else
            {
                NoPossibleStampNodesHint = "";
            }
        }

        public ICommand RemoveCommand
        {
            get
            {
                // Ignores arguments that are not a Zeitmeldung. A report that is no longer
                // removable gets a message instead of being deleted.
                return new Command((obj) =>
                {
                    Database.Zeitmeldung zeitmeldung = obj as Database.Zeitmeldung;
                    if (zeitmeldung != null)
                    {
                        if (!zeitmeldung.IsRemovableByUser)
                            Popup.Show("Die Stempelung kann nicht mehr gelöscht werden.");
                        else
                            Remove(zeitmeldung);
                    }                   
                });
            }
        }
        /// <summary>
        /// Removes the report from the current user and rebuilds PossibleNodes. The follow-up nodes
        /// depend on the last active report, so the list can change after a removal.
        /// </summary>
        public void Remove(Database.Zeitmeldung zeitmeldung)
        {
            PrisaRo.Models.AttendanceRecorder.CurrentUser.RemoveTimeReport(zeitmeldung);
            UpdatePossibleNodes();
        }
        public ICommand StempelCommand
        {
            get
            {
                // Current time is preferred when the node allows it. If it does not but manual
                // time is possible, a date-time picker opens. If neither is possible, only a
                // message is shown.
                return new Command<object>(async (obj) =>
                {
                    ZeitmeldungNode stampNode = obj as ZeitmeldungNode;
                    if (stampNode != null && stampNode.IsStampingWithCurrentTimePossible)
                    {
                        await StartStampIntention(stampNode);
                    }
                    else if (stampNode != null && stampNode.IsStampingWithManualTimePossible)
                    {
                        StempelDateTimePickerPopup.Show(stampNode, async (datetime) =>
                        {
                            await StartStampIntention(stampNode, datetime);
                        });
                    }
                    else
                    {
                        Popup.Show("Diese Stempelart kann derzeit nicht ausgewählt werden.");
                    }
                });
            }
        }
        public ICommand StampWithManualTimeCommand
        {
            get
            {
                // Opens the picker for any node and does not check the node's time flags. The
                // chosen time is still checked later by the start-of-work comparison and the
                // validation.
                return new Command<object>((obj) =>
                {
                    ZeitmeldungNode stampNode = obj as ZeitmeldungNode;
                    if (stampNode != null)
                    {
                        StempelDateTimePickerPopup.Show(stampNode, async (datetime) =>
                        {
                            await StartStampIntention(stampNode, datetime);
                        });
                    }
                });
            }
        }
        /// <summary>
        /// Without a manual time, the current time is rounded down to the minute, so 07:58:40
        /// becomes 07:58. If the start-of-work rounding gives a different time, for example 08:00,
        /// the user is asked to move the stamp to that time. On yes, it is stored as
        /// time-manipulated and without further validation. The method then returns in either case,
        /// and this check runs for every node type.
        /// </summary>
        public async Task StartStampIntention(ZeitmeldungNode node, DateTime? manualStampDatetime = null)
        {
            DateTime intendedDatetime;
            if (manualStampDatetime.HasValue)
                intendedDatetime = manualStampDatetime.Value;
            else//current datetime
                intendedDatetime = Tools.RoundDown(DateTime.Now, TimeSpan.FromMinutes(1));

            DateTime roundedStampTime = StampStatus.Current.StampValidation.GetRoundedStampTimeForStartOfWork(intendedDatetime);
            if(roundedStampTime != intendedDatetime)//User offers a start-of-work-stamp
            {
                Popup.Show("Ihre reguläre Arbeitszeit beginn um " + roundedStampTime.ToString("HH:mm") + " Uhr. Möchten Sie Ihre Stempelzeit von " 
                    + intendedDatetime.ToString("HH:mm") + " Uhr auf " + roundedStampTime.ToString("HH:mm") + " Uhr vordatieren?", "",
                    false, "Ja", null,
                    async () =>{
                        await StampAndUpdate(node, roundedStampTime, true, validateStamp: false);
                    }, "Abbrechen");
                return;
            }

            // Refreshes the validation with the current time before checking the intended time and
            // stamp type. An invalid stamp shows the validator's message and nothing is stored.
            StampStatus.Current.StampValidation.Update(DateTime.Now);
            (bool valid, string message) = StampStatus.Current.StampValidation.ValidateStamp(intendedDatetime, node.Meldungsart);
            if (!valid)
            {
                Popup.Show(message);
                return;
            }

            if (node.Meldungsart == StampType.Arbeitsende)
            {
                // A non-empty text lists unfinished services. The user must then confirm clocking
                // out, and that confirmed path validates again at the moment of confirming.
                string unfinishedAuftraege = Leistungen.GetUnfinishedServicesMessage(8u);
                if (unfinishedAuftraege != "")
                {
                    Popup.Show(
                        "Um die Arbeit im Büro zu erleichtern, raten wir dringend dazu, alle Leistungen vor Arbeitsende fertigzustellen. Sie haben noch unfertige Leistungen in folgenden Aufträgen/Projekten:"
                        + Environment.NewLine + unfinishedAuftraege, 
                        "Trotz unfertiger Leistungen ausstempeln?", 
                        false, "Ja", null,
                        async () => {
                            await StampAndUpdate(node, intendedDatetime, manualStampDatetime.HasValue, validateStamp: true);
                        }, "Abbrechen");
                    return;
                }
            }
            // This direct path has already been validated above, so StampAndUpdate is told not to
            // validate again.
            await StampAndUpdate(node, intendedDatetime, manualStampDatetime.HasValue, validateStamp: false);
        }

        /// <summary>
        /// When validateStamp is true, it runs the same update-and-validate step as
        /// StartStampIntention and aborts with the message if the stamp is invalid. The report is
        /// first built with no linked label. Only the three project and order work stamp types then
        /// receive this view model's LinkedLabelId and LinkedLabelArt.
        /// </summary>
        private async Task StampAndUpdate(ZeitmeldungNode node, DateTime stampTime, bool isTimeManipulated, bool validateStamp)
        {
            if (validateStamp)
            {
                StampStatus.Current.StampValidation.Update(DateTime.Now);
                (bool valid, string message) = StampStatus.Current.StampValidation.ValidateStamp(stampTime, node.Meldungsart);
                if (!valid)
                {
                    Popup.Show(message);
                    return;
                }
            }

            //Build time report Zeitmeldung from node
            int zeitmeldungNodeLabelId = node.LabelId;
            int monteurIdentNr = Personal.AktuelleMonteurIdentNr;
            int linkedLabelId = 0;
            int linkedLabelType = (int)Database.LinkedLabelTypes.Undefiniert;
            int meldungGuid = Tools.GetTimestampGuid();
            StampType meldungsart = node.Meldungsart;
            Database.Zeitmeldung zeitmeldung = Database.Zeitmeldung.CreateZeitmeldung(zeitmeldungNodeLabelId, monteurIdentNr, linkedLabelId, linkedLabelType, meldungGuid, 
                                                                stampTime, default, null, meldungsart, isTimeManipulated, true, UploadStatus.NotTried);
            if (zeitmeldung.Meldungsart == StampType.ProjektAuftragsarbeit
                || zeitmeldung.Meldungsart == StampType.FahrzeitProjektAuftragsarbeit
                || zeitmeldung.Meldungsart == StampType.RegiezeitProjektAuftragsarbeit)
            {
                zeitmeldung.LinkedLabelId = LinkedLabelId;
                zeitmeldung.LinkedLabelType = LinkedLabelArt;
            }

            // Runs before the new report is passed to Stamp, so the new report itself is not
            // affected by this call.
            Database.Zeitmeldung.MarkMineNonRemovable();

            AttendanceRecorder.CurrentUser.Stamp(zeitmeldung);
            // Rebuilds the node list right after stamping, because the new report becomes the
            // basis for the next follow-up nodes.
            UpdatePossibleNodes();

            if (StempeluhrPopup != null)
                await StempeluhrPopup.FadeOutAndPop();

            // The upload question is asked only for an Arbeitsende stamp and only while a
            // connection is reported. Both answers lead to AttachGpsIfNeeded, with uploadAll true
            // or false.
            if (zeitmeldung.Meldungsart == StampType.Arbeitsende && DependencyService.Get<ConnectionStatus>().IsConnected())
            {
                Popup.Show("Sie haben sich ausgestempelt. Möchten Sie jetzt alle noch nicht hochgeladenen Daten hochladen?",
                    "Alles hochladen?",
                    false, "Ja", async () => await AttachGpsIfNeeded(zeitmeldung, true), null, "Nein",
                    async () => await AttachGpsIfNeeded(zeitmeldung, false));
            }
            else
            {
                await AttachGpsIfNeeded(zeitmeldung, false);
            }
        }
        /// <summary>
        /// Returns at once when GPS is not enabled in the settings and no upload was asked for.
        /// Without an upload, it only attaches the location and shows any error. With an upload, it
        /// shows a loading overlay that cannot be interrupted, attaches GPS first if enabled, then
        /// runs the uploader.
        /// </summary>
        private async Task AttachGpsIfNeeded(Database.Zeitmeldung zeitmeldung, bool uploadAll)
        {
            //Attach device's location if necessary / possible
            bool attachGps = Einstellung.Lesen(Einstellung.Keys.ZeitmeldungenMitGPS) == "1";
            if (!attachGps && !uploadAll)
                return;

            if (uploadAll == false)
            {
                string errorMessage = await zeitmeldung.PopulateLocationAndSaveAsync(false);
                if (!string.IsNullOrEmpty(errorMessage))
                    Popup.Show(errorMessage);
            }
            else//uploadAll
            {
                LoadingOverlay loadingOverlay = new LoadingOverlay("", "Hochladen", isInterruptible: false);
                await loadingOverlay.Show();
                string gpsError = "";
                if (attachGps)
                {
                    loadingOverlay.Message = "Aktueller Standort wird für letzte Stempelung ermittelt...";
                    gpsError = await zeitmeldung.PopulateLocationAndSaveAsync(false);
                }

                List<string> messages;
                // The using block disposes the uploader even if UploadAll throws.
                using (Uploader uploader = new Uploader(loadingOverlay: loadingOverlay))
                {
                    messages = await uploader.UploadAll();
                }

                if (messages.Count == 0 && string.IsNullOrEmpty(gpsError))//Everything was fine
                {
                    Popup.Show("Die Daten wurden erfolgreich hochgeladen.");
                }
                else
                {
                    // Each upload message is followed by two line breaks, and a GPS error is
                    // appended after them. Success is reported only when there are no upload
                    // messages and no GPS error.
                    string message = messages.Aggregate("", (result, entry) => result + entry + Environment.NewLine + Environment.NewLine);
                    if (!string.IsNullOrEmpty(gpsError))
                        message += Environment.NewLine + gpsError;
                    Popup.Show(message);
                }
            }
        }
    }
}
