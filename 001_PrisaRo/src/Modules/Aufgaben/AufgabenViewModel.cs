/*
 * Loads the task list for one person, team or address from the server, filters it locally by a
 * search word, and lets the user change the request through pickers. The pickers and the
 * StatusErledigt setter update their criterion and then call GetAufgaben. GetAufgaben builds the
 * request parameters with PrepareRequest, sends them through the shared RequestHandler.Instance,
 * parses the XML reply into Aufgaben and finally calls Filtern. Filtern derives FilteredAufgaben,
 * which is the list the view shows. Changing FilterSuchwort or IsFilterOffeneAufgaben reruns only
 * Filtern on the tasks already loaded and sends no new request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml;
using PrisaRo.Data;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using Farbe = PrisaRo.Models.Farbe;
using static PrisaRo.Models.Feature;
using PrisaRo.Modules.Aufgaben.Liste;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Overlays;
using Xamarin.Forms;
using DatePicker = PrisaRo.Overlays.DatePicker;

namespace PrisaRo.Modules.Aufgaben
{
    public class AufgabenViewModel : ModulePageViewModel
    {
        private string? _FilterSuchwort = null;

        public string? Subtitle { get; set; }


        public int AdresseId { get; set; }

        /// <summary>
        /// The person/team picker is enabled only when no address restricts the list and the
        /// feature to see other people's tasks is set.
        /// </summary>
        public bool IsMitarbeiterPickerEnabled => AdresseId <= 0 && AufgabenFeatures.ShowAufgabenOfOthers.IsSet();

        private bool _StatusErledigt { get; set; }


        /// <summary>
        /// Notifies and reloads only when the value actually changes, so setting the current value
        /// again sends no request. The reload task is discarded, so the setter returns before the
        /// data arrives.
        /// </summary>
        public bool StatusErledigt
        {
            get { return _StatusErledigt; }
            set
            {
                if (_StatusErledigt != value)
                {
                    _StatusErledigt = value;
                    NotifyPropertyChanged(nameof(StatusErledigt));
                    _ = this.GetAufgaben();
                }
            }

        }

        /// <summary>
        /// Filters only the tasks already loaded, so typing never triggers a server request.
        /// </summary>
        public string FilterSuchwort
        {
            get { return this._FilterSuchwort; }
            set
            {
                this._FilterSuchwort = value;
                this.Filtern();
                this.NotifyPropertyChanged(nameof(FilterSuchwort));
            }
        }

        /// <summary>
        /// Holds the raw result of the last successful request. The setter raises no change
        /// notification, because the view binds to FilteredAufgaben instead.
        /// </summary>
        private List<Aufgabe> _Aufgaben;
        public List<Aufgabe> Aufgaben
        {
            get { return _Aufgaben; }
            set { _Aufgaben = value; }
        }

        private IEnumerable<Aufgabe> _FilteredAufgaben;
        public IEnumerable<Aufgabe> FilteredAufgaben
        {
            get { return _FilteredAufgaben; }
            set
            {
                _FilteredAufgaben = value;
                NotifyPropertyChanged(nameof(FilteredAufgaben));
            }

        }

        private bool _IsDatePickkerEnabled;
        public bool IsDatePickkerEnabled
        {
            get { return _IsDatePickkerEnabled; }
            set
            {
                _IsDatePickkerEnabled = value;
                NotifyPropertyChanged(nameof(IsDatePickkerEnabled));
            }

        }

        /// <summary>
        /// Taken from the "count" attribute of the reply's aufgn node on every successful load.
        /// </summary>
        private int _Count;
        public int Count
        {
            get { return _Count; }
            set
            {
                _Count = value;
                NotifyPropertyChanged(nameof(Count));
            }
        }

        /// <summary>
        /// Taken from the "sent" attribute of the same aufgn node as Count.
        /// </summary>
        private int _Sent;
        public int Sent
        {
            get { return _Sent; }
            set
            {
                _Sent = value;
                NotifyPropertyChanged(nameof(Sent));
            }
        }


        private bool _IsFilterOffeneAufgaben;
        /// <summary>
        /// The setter reruns Filtern against the loaded tasks and sends no request.
        /// </summary>
        public bool IsFilterOffeneAufgaben
        {
            get { return _IsFilterOffeneAufgaben; }
            set
            {
                {
                    _IsFilterOffeneAufgaben = value;
                    Filtern();
                    NotifyPropertyChanged(nameof(IsFilterOffeneAufgaben));
                }
            }
        }


        IPersonalOrTeam? _CurrentPersonOrTeam;
        public IPersonalOrTeam? CurrentPersonOrTeam
        {
            get { return _CurrentPersonOrTeam; }
            set
            {
                this._CurrentPersonOrTeam = value;
                NotifyPropertyChanged(nameof(CurrentPersonOrTeam));
            }
        }

        AufgabenDateStatus _CurrentTerminSetting;
        /// <summary>
        /// Keeps DateRange consistent with the chosen mode, so that PrepareRequest and the date
        /// picker can rely on it. Keine clears the range. BisTermin needs a single-day range. Every
        /// other mode needs some range and keeps any existing one. The setter itself does not
        /// reload; each caller calls GetAufgaben afterwards.
        /// </summary>
        public AufgabenDateStatus CurrentTerminSetting
        {
            get { return _CurrentTerminSetting; }
            set
            {
                this._CurrentTerminSetting = value;
                if (_CurrentTerminSetting.ApiId == AufgabenDateStatus.ApiIdNothing)
                {
                    this.DateRange = null;
                }
                else if (_CurrentTerminSetting.ApiId == AufgabenDateStatus.ApiIdBisTermin)
                {
                    // An existing date-term range whose start equals its end is kept. Anything
                    // else, such as a seven-day interval left over from Anlagedatum, is replaced
                    // by today to today.
                    if (this.DateRange == null || !this.DateRange.IsDatumtermin || this.DateRange.DatetimeInterval!.Value.Start != this.DateRange.DatetimeInterval!.Value.Ende)
                    {
                        this.DateRange = new CalendarInterval(new DatetimeInterval(DateTime.Today, DateTime.Today));
                    }
                }
                else if (this.DateRange == null)
                {
                    // Uses DateTime.Now rather than Today, so the default range runs from this
                    // time of day seven days ago up to now.
                    this.DateRange = new CalendarInterval(new DatetimeInterval(DateTime.Now.AddDays(-7), DateTime.Now));
                }
                this.NotifyPropertyChanged(nameof(CurrentTerminSetting));
            }
        }

        private CalendarInterval? _DateRange = null;
        public CalendarInterval? DateRange
        {
            get { return _DateRange; }
            set
            {
                this._DateRange = value;
                this.NotifyPropertyChanged(nameof(DateRange));
            }
        }

        private bool _IsDatePickerEnabled;
        public bool IsDatePickerEnabled
        {
            get { return _IsDatePickerEnabled; }
            set
            {
                _IsDatePickerEnabled = value;
                NotifyPropertyChanged(nameof(IsDatePickerEnabled));
            }
        }

        public List<Taetigkeit> Taetigkeiten { get; set; }
        AufgabenTaetigkeit _CurrentTaetigkeit;
        public AufgabenTaetigkeit CurrentTaetigkeit
        {
            get { return _CurrentTaetigkeit; }
            set
            {
                this._CurrentTaetigkeit = value;
                this.NotifyPropertyChanged(nameof(CurrentTaetigkeit));
            }
        }

        /// <summary>
        /// A positive adresseLabelId switches the page to tasks of that address. PrepareRequest
        /// then sends only adnr, and the "Alle" entry is a display placeholder. Otherwise the page
        /// starts with the current user. None of these assignments sends a request. StatusErledigt
        /// is set to false, which equals the field's default, so its setter skips the reload.
        /// Setting BisTermin while DateRange is still null creates a today-to-today range.
        /// </summary>
        public AufgabenViewModel(string? subTitle, string previousPageTitle, int adresseLabelId)
            : base(previousPageTitle, nameof(Aufgaben))
        {
            this.PageTitle = nameof(Aufgaben);
            this.Subtitle = subTitle;
            this.AdresseId = adresseLabelId;
            if (adresseLabelId > 0)
            {
                this.CurrentPersonOrTeam = new Personal() { Name = "Alle" };
            }
            else
            {
                this.CurrentPersonOrTeam = Personal.GetPersonalByLabelId(Personal.AktuelleMonteurIdentNr);
            }
            this.StatusErledigt = false;
            this.CurrentTerminSetting = AufgabenDateStatus.BisTermin;
            this.IsDatePickerEnabled = true;
            this.CurrentTaetigkeit = AufgabenTaetigkeit.All;
        }

        /// <summary>
        /// Looks up the current selection again in the freshly built list by LabelId, so that the
        /// picker can preselect the matching entry even though it is a different object. If no
        /// entry matches, nothing is preselected.
        /// </summary>
        public ICommand ShowPersonalPickerCommand => new Command(() =>
        {
            var listItems = this.GetPersAndTeams();
            IPersonalOrTeam? currentPersOrTeam = null;
            if (this.CurrentPersonOrTeam is Personal currentPersonal)
            {
                currentPersOrTeam = listItems.FirstOrDefault(p => p.LabelId == currentPersonal.LabelId);
            }
            if (this.CurrentPersonOrTeam is Team currentTeam)
            {
                currentPersOrTeam = listItems.FirstOrDefault(t => t.LabelId == currentTeam.LabelId);
            }
            PickerPage.Show(listItems, currentPersOrTeam,
                result =>
                {
                    this.CurrentPersonOrTeam = (IPersonalOrTeam)result;
                    _ = this.GetAufgaben();
                }, null, 
                "Mitarbeiter wählen"
                );
        });

        public ICommand ShowDateIntervalPickerCommand => new Command(() =>
        {
            // Keine has no date to pick. BisTermin uses a single-date picker. The other modes use
            // the interval popup.
            if (this.CurrentTerminSetting == AufgabenDateStatus.Keine) return;

            if (this.CurrentTerminSetting == AufgabenDateStatus.BisTermin)
            {
                // DateRange cannot be null here, because the CurrentTerminSetting setter always
                // assigns a range for BisTermin. Without a date interval the picker falls back to
                // today.
                var date = this.DateRange!.DatetimeInterval?.Ende.Date ?? DateTime.Today;
                DatePicker.Show(date, returnedDatetime =>
                    {
                        // The picked day becomes both start and end of the range, which keeps the
                        // single-day form that BisTermin requires.
                        this.DateRange = new CalendarInterval(new DatetimeInterval(returnedDatetime, returnedDatetime));
                        _ = this.GetAufgaben();
                    });
                return;
            }

            CalendarIntervalPickerPopup.Show(DateRange, true, result =>
            {
                this.DateRange = result;
                _ = this.GetAufgaben();
            }, false);
        });

        public ICommand ShowTermineingrenzungPickerCommand => new Command(() =>
        {
            PickerPage.Show(AufgabenDateStatus.AufgabenDateStatusList, this.CurrentTerminSetting.ApiId,
                result =>
                {
                    // The assignment runs the CurrentTerminSetting setter first, so DateRange is
                    // already adjusted when GetAufgaben builds the request.
                    this.CurrentTerminSetting = (AufgabenDateStatus)result!;
                    // The date field stays enabled for every mode except Keine.
                    this.IsDatePickerEnabled = this.CurrentTerminSetting.ApiId != AufgabenDateStatus.ApiIdNothing;
                    _ = this.GetAufgaben();
                }, null, "Eingrenzung wählen"
            );
        });


        public ICommand ShowAufgabeDetailsCommand => new Command(async obj =>
        {
            int aufgabeLabelId = 0;
            // Any parameter that is not an int opens the details page with id 0.
            if (obj is int)
            {
                aufgabeLabelId = (int)obj;
            }
            await ModulePage.PushAsync(new AufgabeDetailsPage(aufgabeLabelId), true);
        });

        public ICommand OffeneAufgabenToggleOnCommand => new Command(() =>
        {
            this.IsFilterOffeneAufgaben = true;
        });
        public ICommand OffeneAufgabenToggleOffCommand => new Command(() =>
        {
            this.IsFilterOffeneAufgaben = false;
        });


        public ICommand ShowTaetigkeitenPickerCommand => new Command(() =>
        {
            PickerPage.Show(AufgabenTaetigkeit.AufgabenTaetigkeitList, this.CurrentTaetigkeit.ApiId,
                result =>
                {
                    this.CurrentTaetigkeit = (AufgabenTaetigkeit)result!;
                    _ = this.GetAufgaben();
                }, null, "Tätigkeit wählen"
            );
        });

        /// <summary>
        /// Runs on a thread-pool thread and sets IsLoading for the whole request. On an error
        /// string the loaded lists stay unchanged, and the message is shown on the main thread,
        /// because popups need the UI thread.
        /// </summary>
        public Task GetAufgaben()
        {
            return Task.Run(async () =>
            {
                this.IsLoading = true;
                var prepareRequest = this.PrepareRequest();
                RequestHandler.Instance.PrepareRequestXml(HttpHandler.Request.Aufgaben, prepareRequest);
                XmlNode? aufgabenNode;
                String error = await RequestHandler.Instance.SendRequestAndValidateResponse(true);
                if (!String.IsNullOrEmpty(error))
                {
                    this.IsLoading = false;
                    Tools.RunOnMainThread(() =>
                    {
                        Popup.Show(error, "", false, "Ok");
                    });
                    return;
                }
                // Count and Sent are parsed with int.Parse, so a missing or non-numeric attribute
                // throws inside the task.
                aufgabenNode = RequestHandler.Instance.ResponseXml.SelectSingleNode("labelmobile/content/aufgn");
                this.Count = int.Parse(aufgabenNode.Attributes.GetNamedItem("count").InnerText);
                this.Sent = int.Parse(aufgabenNode.Attributes.GetNamedItem("sent").InnerText);
                XmlNodeList aufgabenAnzeigenNode = RequestHandler.Instance.ResponseXml.SelectNodes("labelmobile/content/aufgn/aufg")!;
                this.Aufgaben = new List<Aufgabe>();
                foreach (XmlNode item in aufgabenAnzeigenNode)
                {
                    // DatumBezeichnung becomes "fällig " when tdatum has text, "angelegt " when
                    // tdatum is empty, and stays "" when tdatum is missing. The trailing space
                    // separates it from the following text.
                    var prepDate = "";
                    var prepStatus = "";
                    DateTime? prepFaelligDatum;
                    prepFaelligDatum = null;
                    XmlNode? faelligDatum = item!.SelectSingleNode("tdatum");
                    if (faelligDatum != null)
                    {
                        if (faelligDatum.InnerText != "")
                        {
                            // Due dates are parsed with German culture, meaning day.month.year
                            // order, the same format PrepareRequest sends.
                            prepFaelligDatum = DateTime.Parse(faelligDatum.InnerText, new CultureInfo("de-DE"));
                            prepDate = "fällig ";
                        }
                        else
                        {
                            prepDate = "angelegt ";
                        }
                    }
                    XmlNode? status = item.SelectSingleNode("statuszahl");
                    if (status != null)
                    {
                        // A statuszahl of "1" counts as done and any other text counts as open.
                        // The Erledigt flag below parses the text with int.Parse, so a non-numeric
                        // statuszahl throws.
                        if (status.InnerText == "1")
                        {
                            prepStatus = "erledigt";
                        }
                        else
                        {
                            prepStatus = "offen";
                        }
                    }
                    Aufgabe aufgabe = new Aufgabe()
                    {
                        LabelId = int.Parse(item.Attributes.GetNamedItem("id")!.InnerText),
                        Thema = item.SelectSingleNode("thema")!.InnerText,
                        Suchwort = item.SelectSingleNode("sw")!.InnerText,
                        Farbe = new Farbe() { Wert = Color.FromHex(item.SelectSingleNode("farbe")!.InnerText) },
                        Taetigkeit = new Taetigkeit() { Name = item.SelectSingleNode("taetigkeit")!.InnerText },
                        AnlageDatum = DateTime.Parse(item.SelectSingleNode("adatum")!.InnerText, new CultureInfo("de-DE")),
                        Erledigt = status != null && int.Parse(status.InnerText) == 1,
                        FaelligDatum = prepFaelligDatum,
                        DatumBezeichnung = prepDate,
                        StatusBezeichnung = prepStatus,
                    };
                    //Ich habe eine Person oder ein Team als Empfänger.
                    var persId = int.Parse(item.SelectSingleNode("pers")!.Attributes.GetNamedItem("id")!.InnerText);
                    // A task goes either to one person or to one team. A positive pers id wins;
                    // otherwise the teamid is used. For example, id 0 with teamid 12 calls
                    // SetTeam(12).
                    var teamId = int.Parse(item.SelectSingleNode("pers")!.Attributes.GetNamedItem("teamid")!.InnerText);

                    if (persId > 0)
                    {
                        aufgabe.SetPersonal(persId);
                    }
                    else
                    {
                        aufgabe.SetTeam(teamId);
                    }
                    this.Aufgaben.Add(aufgabe);
                }
                // Runs the current search filter again over the new list, so FilteredAufgaben is
                // refreshed with the loaded data.
                this.Filtern();
                IsLoading = false;

            });
        }

        /// <summary>
        /// Translates the view model state into request fields. An address id replaces any person
        /// or team key. If CurrentPersonOrTeam is neither a Personal nor a Team, no person key is
        /// sent. BisTermin sends only bisdatum and no datumseingrenzungsart. The other modes send
        /// their ApiId, and every mode except Keine also sends vondatum and bisdatum as dd.MM.yyyy.
        /// The activity key is left out for "Alle" (ApiId -1).
        /// </summary>
        private IDictionary<string, string> PrepareRequest()
        {
            IDictionary<string, string> prepareRequest = new Dictionary<string, string>();
            if (AdresseId > 0)
            {
                prepareRequest.Add("adnr", AdresseId!.ToString());
            }
            else
            {
                if (this.CurrentPersonOrTeam is Personal currentPersonal)
                {
                    prepareRequest.Add("persnr", currentPersonal.LabelId.ToString());
                }
                else if (this.CurrentPersonOrTeam is Team currentTeam)
                {
                    prepareRequest.Add("teamnr", currentTeam.LabelId.ToString());
                }
            }
            prepareRequest.Add("statuszahl", this.StatusErledigt ? "1" : "0");
            if (this.CurrentTerminSetting.ApiId == AufgabenDateStatus.ApiIdBisTermin)
            {
                // DateRange is non-null here, because the CurrentTerminSetting setter always
                // creates a range for BisTermin.
                prepareRequest.Add("bisdatum", this.DateRange!.DatetimeInterval!.Value.Ende.ToString("dd.MM.yyyy"));
            }
            else
            {
                prepareRequest.Add("datumseingrenzungsart", CurrentTerminSetting.ApiId.ToString());
                if (CurrentTerminSetting.ApiId != AufgabenDateStatus.ApiIdNothing)
                {
                    prepareRequest.Add("vondatum", this.DateRange!.DatetimeInterval!.Value.Start.ToString("dd.MM.yyyy"));
                    prepareRequest.Add("bisdatum", this.DateRange!.DatetimeInterval!.Value.Ende.ToString("dd.MM.yyyy"));
                }
            }
            if (CurrentTaetigkeit.ApiId != AufgabenTaetigkeit.ApiIdAll)
            {
                prepareRequest.Add("taetigkeitlfdnr", CurrentTaetigkeit.ApiId.ToString());
            }
            return prepareRequest;
        }

        /// <summary>
        /// Returns no result; it assigns FilteredAufgaben, as a lazy query over the current
        /// Aufgaben list. The query is evaluated again each time the view enumerates it. A null
        /// list yields an empty sequence.
        /// </summary>
        private void Filtern()
        {
            var tmpAufgaben = this.Aufgaben?.AsEnumerable() ?? Enumerable.Empty<Aufgabe>();
            // An empty or null search word applies no filter. A word made only of spaces trims to
            // an empty string, and since every task has an AnlageDatum text, that word matches
            // every task.
            if (!String.IsNullOrEmpty(this._FilterSuchwort))
            {
                // The match is a case-insensitive substring test over status, date label, due
                // date, search word, activity name, creation date and topic; one hit keeps the
                // task.
                String filterSuchwort = this._FilterSuchwort!.ToLower().Trim();
                tmpAufgaben = tmpAufgaben.Where(a =>
                {
                    if (a.StatusBezeichnung != null && a.StatusBezeichnung.Trim().ToLower().Contains(filterSuchwort!)) { return true; }
                    if (a.DatumBezeichnung != null && a.DatumBezeichnung.Trim().ToLower().Contains(filterSuchwort!)) { return true; }
                    // Dates are compared through their ToString output in the current culture, so
                    // the search text must follow that culture's date format.
                    if (a.FaelligDatum.HasValue && a.FaelligDatum.ToString().Trim().ToLower().Contains(filterSuchwort!)) { return true; }
                    if (a.Suchwort != null && a.Suchwort.Trim().ToLower().Contains(filterSuchwort!)) { return true; }
                    if (a.Taetigkeit != null && a.Taetigkeit.Name != null && a.Taetigkeit.Name.Trim().ToLower().Contains(filterSuchwort!)) { return true; }
                    if (a.AnlageDatum.ToString().Trim().ToLower().Contains(filterSuchwort!)) { return true; }
                    if (a.Thema != null && a.Thema.Trim().ToLower().Contains(filterSuchwort!)) { return true; }
                    return false;
                });
            }
            this.FilteredAufgaben = tmpAufgaben;
        }

        public override bool IsHomebuttonVisible()
        {
            return true;
        }

        /// <summary>
        /// With the feature set, the list holds all task personnel followed by all teams. Without
        /// it, the list holds only the current user followed by that user's teams, sorted by name
        /// with case ignored.
        /// </summary>
        private List<IPersonalOrTeam> GetPersAndTeams()
        {
            List<IPersonalOrTeam> listItems = new List<IPersonalOrTeam>();
            if (AufgabenFeatures.ShowAufgabenOfOthers.IsSet())
            {
                foreach (var item in Personal.GetAufgabenPersonal())
                {
                    listItems.Add(item);
                }
                foreach (var item in Team.GetAll())
                {
                    listItems.Add(item);
                }
            }
            else //Nur Aufgaben für mich und Teams in denen ich bin
            {
                listItems.Add(Personal.GetPersonalByLabelId(Personal.AktuelleMonteurIdentNr));
                var teamIds = PersTeam.GetTeamIdsByMontNr(Personal.AktuelleMonteurIdentNr);
                listItems.AddRange(Team.GetTeamsByLabelIds(teamIds).OrderBy(t => t.Name.ToLower()));
            }
            return listItems;
        }
    }
}
