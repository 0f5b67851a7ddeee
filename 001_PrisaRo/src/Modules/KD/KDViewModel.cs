/*
 * Drives the module's order list page. It holds the filter state (employee, date range or calendar
 * interval, status selection) and rebuilds the order list. When offline it reads from the local
 * database; when connected it fetches online. UpdateKDListe switches between a status-based path
 * and an older open-only path via UseOldSearchCriteria. During a fetch the collection calls back
 * through the delegate methods, which fill two pending lists that are then refreshed one order at
 * a time. IsLoading stops overlapping reloads, and LoadingIndex/LoadingCount report progress.
 * Typed or scanned order numbers are looked up locally first, then online.
 */
using PrisaRo.Modules.ModuleTemplate;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;


namespace PrisaRo.Modules.KD
{
	/// <summary>
	/// Implements the list delegate so that a running fetch can report progress and hand over
	/// orders that need to be refreshed one by one.
	/// </summary>
	internal class KDViewModel : ModulePageViewModel, Models.KDAuftraegeDelegate
	{
		public ICommand ShowKDDetailsCommand { get; protected set; }
		public ICommand ShowMitarbeiterPickerCommand { get; protected set; }
		public ICommand AddAuftragCommand { get; protected set; }
		public ICommand UpdateKDListeCommand { get; set; }

		/// <summary>
		/// A new command is built on each property read. It scans a code, turns it into an order
		/// number and passes it to SearchOrderByOrderNumber. A scanner error shows a popup, and an
		/// empty code is ignored silently.
		/// </summary>
		public ICommand ScanOrderNumberCommand => new Command(async () =>
		{
			var scanner = new Models.Scanner();
			var scanResult = await scanner.ScanAsync("Richten Sie die Kamera auf den QR- oder Barcode");

			if (!string.IsNullOrEmpty(scanResult.ErrorMessage))
			{
				Overlays.Popup.Show(scanResult.ErrorMessage, "", false, "Ok");
				return;
			}

			var code = scanResult.Code;

			if (string.IsNullOrEmpty(code))
			{
				return;
			}

			// A code with leading zeros loses the zeros and gets a dash after the first two
			// remaining digits, e.g. "0012345" becomes "12345" and then "12-345". With two or
			// fewer digits left it cannot be split and is rejected.
			if (code.StartsWith("0"))
			{
				code = code.TrimStart('0');

				if (code.Length > 2)
				{
					code = code.Substring(0, 2) + "-" + code.Substring(2);
				}
				else
				{
					Overlays.Popup.Show(scanResult.Code + " kann nicht interpretiert werden.", "", false, "Ok");
					return;
				}
			}
			else if (code.TrimStart().StartsWith("{"))
			{
				// A code starting with a brace is parsed as JSON. A non-empty kda value replaces
				// the code; otherwise, or when parsing throws, the raw text is searched.
				try
				{
					var codeContent = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.SolriraQRCodeContent>(code);

					if (!string.IsNullOrEmpty(codeContent.kda))
					{
						code = codeContent.kda;
					}
				}
				catch (Exception) { }
			}

			await SearchOrderByOrderNumber(code);
		});

		/// <summary>
		/// Asks for an order number in a popup. An empty entry shows a message instead of starting
		/// a search.
		/// </summary>
		public ICommand SearchKDByKDNumberCommand => new Command(() =>
		{
			Overlays.AuftragsnummerPopup.Show(async orderNumber =>
			{
				if (string.IsNullOrEmpty(orderNumber))
				{
					Overlays.Popup.Show("Sie haben keine Auftragsnummer angegeben.", "", false, "Ok");
					return;
				}

				await SearchOrderByOrderNumber(orderNumber);
			});
		});

		/// <summary>
		/// Looks the number up in the local database first and opens a hit with the default
		/// post-push update. Only when it is absent and the device is connected does it fetch
		/// online. A fetched order opens with updateAfterPush set to false.
		/// </summary>
		private async Task SearchOrderByOrderNumber(string orderNumber)
		{
			Data.KDAuftr order;
			using (var dbContext = new Data.SqliteDB())
			{
				order = await dbContext.KDAuftraege
					.FirstOrDefaultAsync(x => x.Auftrnr == orderNumber);
			}

			if (order != null)
			{
				await ShowKDDetails(order);
				return;
			}

			var connected = Xamarin.Forms.DependencyService.Get<Data.RestClient.ConnectionStatus>().IsConnected();
			if (!connected)
			{
				Overlays.Popup.Show("Der Auftrag wurde auf dem Gerät nicht gefunden. Eine Online-Suche in Solrira ist nicht möglich, da keine Internetverbindung besteht.", "", false, "Ok");
				return;
			}

			var loadingOverlay = new Overlays.LoadingOverlay("", "Auftrag wird gesucht");
			await loadingOverlay.Show();

			// Item1 is the order and Item2 an error text. The overlay is removed before this
			// check, so it also disappears on error, and a non-empty error stops the order from
			// being shown.
			var result = await Data.KDAuftr.GetFromSolrira(0, orderNumber);
			order = result.Item1;
			var errorMessage = result.Item2;

			await loadingOverlay.FadeOutAndPop();

			if (!string.IsNullOrEmpty(errorMessage))
			{
				Overlays.Popup.Show(errorMessage, "", false, "Ok");
				return;
			}

			await ShowKDDetails(order, false);
		}

		/// <summary>
		/// Counted fresh on every read, but the view only re-reads it when NotifyDraftCount raises
		/// the change, which OnListUpdated does after each new-path reload.
		/// </summary>
		public int DraftCount => Models.KdDraft.GetDrafts().Count;

		public void NotifyDraftCount()
		{
			NotifyPropertyChanged(nameof(DraftCount));
		}

		/// <summary>
		/// Filled by FoundAuftragToUpdate and FoundMissingAuftrag while the collection fetches,
		/// then refreshed order by order. It is cleared at the start and end of each online reload.
		/// </summary>
		List<Data.KDAuftr> OutdatedKDAuftraege { get; set; }
		/// <summary>
		/// Filled by FoundWeiterenAuftrag. The old path refreshes it after the outdated list; the
		/// new path merges both lists before filtering.
		/// </summary>
		List<Data.KDAuftr> WeitereKDAuftraege { get; set; }


		/// <summary>
		/// Set only in the constructor. It is true when no initial status set could be built or the
		/// version check fails. It then selects UpdateKDListeOld and the open/all toggle in place
		/// of the status picker.
		/// </summary>
		public bool UseOldSearchCriteria { get; private set; }

		private int _LoadingIndex;
		/// <summary>
		/// Position of the single-order refresh, or of the collection fetch through the delegate;
		/// it is reset to 0 together with LoadingCount when loading finishes.
		/// </summary>
		public int LoadingIndex {
			get => _LoadingIndex;
			set { _LoadingIndex = value; NotifyPropertyChanged(nameof(LoadingIndex)); }
		}

		private int _LoadingCount;
		public int LoadingCount {
			get => _LoadingCount;
			set { _LoadingCount = value; NotifyPropertyChanged(nameof(LoadingCount)); }
		}

		/// <summary>
		/// Replaced wholesale on reloads, from the database or as a fresh collection, so bindings
		/// depend on the explicit NotifyPropertyChanged calls.
		/// </summary>
		public Models.KDAuftraege KDAuftraege { get; set; } = new Models.KDAuftraege();

		private DateTime _VonDatum;
		/// <summary>
		/// Used by the old path. Changing the date reloads through UpdateKDListeCommand, while
		/// setting the same value does nothing.
		/// </summary>
		public DateTime VonDatum {
			get => _VonDatum;
			set {
				if (_VonDatum != value)
				{
					_VonDatum = value;
					NotifyPropertyChanged(nameof(VonDatum));

					UpdateKDListeCommand.Execute(null);
				}
			}
		}

		private DateTime _BisDatum;
		public DateTime BisDatum {
			get => _BisDatum;
			set {
				if (_BisDatum != value)
				{
					_BisDatum = value;
					NotifyPropertyChanged(nameof(BisDatum));

					UpdateKDListeCommand.Execute(null);
				}
			}
		}

		private bool _IsCountVisible;
		public bool IsCountVisible {
			get => _IsCountVisible;
			set {
				_IsCountVisible = value;
				NotifyPropertyChanged(nameof(IsCountVisible));
			}
		}

		/// <summary>
		/// With a MaxCount it shows "loaded/max", e.g. 12 loaded of 40 gives "12/40 Aufträge". In
		/// that case the singular depends on the maximum; otherwise it depends on the loaded count.
		/// </summary>
		public string CountText {
			get {

				if (KDAuftraege.MaxCount is int count)
				{
					return KDAuftraege.Count.ToString() + "/" + count + (count == 1 ? " Auftrag" : " Aufträge");
				}
				return KDAuftraege.Count.ToString() + (KDAuftraege.Count == 1 ? " Auftrag" : " Aufträge");
			}
		}

		/// <summary>
		/// Evaluated once per instance. It gates the search group in the sidebar and the sidebar
		/// indicator.
		/// </summary>
		private readonly bool _isSearchByOrderNumberRequirementFulfilled = Models.LabelVersion.IsSolriraVersionRequirementFulfilled(5, 99, new DateTime(2024, 2, 7));

		/// <summary>
		/// Commands are created before the filter state. The employee is the GewerblichPersonal
		/// entry whose LabelId equals the stored Identnr setting; it is null if none matches, which
		/// makes every reload return early.
		/// </summary>
		public KDViewModel(string previousPageTitle) : base(previousPageTitle, "Kundendienst")
		{
			ShowKDDetailsCommand = new AsyncCommand(ShowKDDetails);

			UpdateKDListeCommand = new Command(async () =>
			{
				await UpdateKDListe(true);
			});

			ShowMitarbeiterPickerCommand = new Command(ShowMitarbeiterPicker);

			AddAuftragCommand = new Command(AddCustomerOrder);

			// int.Parse throws if the stored setting is not a number.
			int identnr = int.Parse(Data.Einstellung.Lesen(Data.Einstellung.Keys.Identnr));
			_Personal = Data.Personal.GewerblichPersonal.FirstOrDefault(p => p.LabelId == identnr);

			// The backing fields are written directly so the setters do not start reloads during
			// construction. The default range runs from seven days ago to today, shared by both
			// search modes.
			_BisDatum = DateTime.Today;
			_VonDatum = BisDatum.AddDays(-7);
			Termineingrenzung = new Models.CalendarInterval(new Models.DatetimeInterval(_VonDatum, _BisDatum));
			_NurOffene = true;

			OutdatedKDAuftraege = new List<Data.KDAuftr>();
			WeitereKDAuftraege = new List<Data.KDAuftr>();

			IsSidebarButtonIndicatorVisible = _isSearchByOrderNumberRequirementFulfilled;

			// An empty initial status set forces the old mode even when the version requirement is
			// met.
			SelectedStati = GetInitialSelectedStati();
			if (SelectedStati.Count == 0 || !Models.LabelVersion.IsSolriraVersionRequirementFulfilled(5, 98, new DateTime(2022, 10, 11)))
			{
				UseOldSearchCriteria = true;
			}
		}

		public ICommand ShowUnuploadedOrdersAndChangesCommand => new Command(async () =>
		{
			await ModulePage.PushAsync(new Kundendienst.KdEntwuerfePage());
		});

		/// <summary>
		/// Returns an empty list when the version requirement is not met, so only the base sidebar
		/// content appears.
		/// </summary>
		public override List<Models.SidebarContentGroup> GetAdditionalSidebarContent()
		{
			var items = new List<Models.SidebarContentGroup>()
			{

			};

			if (_isSearchByOrderNumberRequirementFulfilled)
			{
				var suchen = new Models.SidebarContentGroup("Suchen")
				{
					new Models.SidebarContent()
					{
						Command = SearchKDByKDNumberCommand,
						Source = "search.png",
						Text = "Auftragsnummer eingeben",
					},
					new Models.SidebarContent()
					{
						Command = ScanOrderNumberCommand,
						Source = "scan.png",
						Text = "Auftragsnummer scannen",
					},
				};

				items.Add(suchen);
			}

			return items;
		}

		public override bool IsHomebuttonVisible()
		{
			return true;
		}

		/// <summary>
		/// Needs the open, in-progress and goods-ordered statuses all present among the statuses
		/// below done. If any is missing it returns an empty list, which the constructor turns into
		/// old search mode. Otherwise it selects every such status whose MobilUnsichtbar is 0.
		/// </summary>
		private List<Data.KDStatus> GetInitialSelectedStati()
		{
			var stati = Data.KDStatus.GetStatiBelowErledigt();
			var statusOffen = stati.FirstOrDefault(s => s.Statusnummer == Data.Statusnummern.Offen);
			if (statusOffen == null)
			{
				return new List<Data.KDStatus>();
			}

			var statusInArbeit = stati.FirstOrDefault(s => s.Statusnummer == Data.Statusnummern.InArbeit);
			if (statusInArbeit == null)
			{
				return new List<Data.KDStatus>();
			}


			var statusWareBestellt = stati.FirstOrDefault(s => s.Statusnummer == Data.Statusnummern.WareBestellt);
			if (statusWareBestellt == null)
			{
				return new List<Data.KDStatus>();
			}

			return stati.Where(s => s.MobilUnsichtbar == 0).ToList();
		}

		/// <summary>
		/// Old mode yields an open-only or all label. New mode joins status texts with commas and
		/// cuts the trailing separator, e.g. two statuses A and B give "A, B". No selection yields
		/// an empty string.
		/// </summary>
		private string GetStatuseingrenzungstext()
		{
			if (UseOldSearchCriteria)
			{
				if (_NurOffene)
				{
					return "Nur offene";
				}
				return "Alle";
			}

			var result = "";
			if (SelectedStati.Count > 0)
			{
				foreach (var status in SelectedStati)
				{
					result += status.Statustext + ", ";
				}

				result = result.Substring(0, result.Length - 2);
			}

			return result;
		}

		/// <summary>
		/// The feature check runs first, so a user without the AddAuftrag feature only sees a popup
		/// and never reaches the edit page.
		/// </summary>
		private async void AddCustomerOrder()
		{
			if (!Models.Feature.KundendienstFeatures.AddAuftrag.IsSet())
			{
				Overlays.Popup.Show("Sie sind nicht berechtigt einen neuen Auftrag anzulegen.", "", false, "Ok");
				return;
			}

			await ModulePage.PushAsync(KDEdit.KDEditPage.CreateEditPageFromNewOrder(PageTitle));
		}

		public ICommand CreateDummyOrderAndPushViewCommand => new AsyncCommand(async () =>
		{
			var kdAuftrag = await DummyKdAnlegen();

			if (kdAuftrag != null)
			{
				await ModulePage.PushAsync(new Kundendienst.Ansicht.KDAnsichtPage(PageTitle, kdAuftrag));
			}
		});

		/// <summary>
		/// Creates a test order. It uploads a new order, pulls it back to fill its data and saves
		/// it. Then it adds three services of 1, 2 and 3 hours and five articles "1000-1" to
		/// "1000-5" to the order's material document. A failed upload or pull shows a popup and
		/// returns null.
		/// </summary>
		public static async Task<Data.KDAuftr> DummyKdAnlegen()
		{
			using (var dbContext = new Data.SqliteDB())
			{
				var aktuelleMonteurIdentNr = Data.Personal.AktuelleMonteurIdentNr;
				var aufnahmeText = "Anrufer"; //anrufer
				var typ = 0;
				var bemT = "Test-Auftrag " + DateTime.Now.ToString("dd.MM.yy HH:mm:ss"); //test-kd + datum + zeit
				
				// Fails on a non-empty result text or a non-positive id. The popup shows both
				// values.
				var(kDAuftragId, result) = await Data.KDAuftr.SaveAndUploadNeuerAuftrag(aktuelleMonteurIdentNr, aufnahmeText, typ, bemT, "", 3, 2, 1, DateTime.Now);
				if (!string.IsNullOrEmpty(result) || kDAuftragId <= 0)
				{
					Overlays.Popup.Show(result + "KdLfdnr: " + kDAuftragId.ToString(), "Fehler bei Dummy-KD-Anlage (KD-Anlage)", false, "Ok");
					return null;
				}

				var auftrag = new Data.KDAuftr(kDAuftragId);
				var errorMessage = await auftrag.UpdateFromSolrira(false);
				if (!string.IsNullOrEmpty(errorMessage))
				{
					Overlays.Popup.Show(errorMessage, "Fehler bei Dummy-KD-Anlage (KD-Abgleich)", false, "Ok");
					return null;
				}

				dbContext.Update(auftrag);
				dbContext.SaveChanges();

				// Leistungen anlegen
				var dauern = Enumerable.Range(1, 3);
				foreach (int dauer in dauern)
				{
					// Adding dauer to the timestamp-based Guid keeps the three Guids of one run
					// distinct.
					var leistung = new Data.Leistung()
					{
						MonteurId = Data.Personal.AktuelleMonteurIdentNr,
						Datum = DateTime.Today,
						Dauer = new TimeSpan(dauer, 0, 0),
						Auftrag = auftrag,
						Arbeitstext = "Leistung " + dauer,
						IsFertig = 1,

						Guid = Tools.GetTimestampGuid() + dauer,
					};

					dbContext.Update(leistung);
					dbContext.SaveChanges();
				}

				// Artikel anlegen
				var doku = Data.MatDokument.GetOrCreateDokumentForAuftrag(auftrag);
				dbContext.Update(doku);
				dbContext.SaveChanges();

				var artikelnummern = Enumerable.Range(1, 5);
				foreach (int artikelnummer in artikelnummern)
				{
					var artikel = new Data.MatArt()
					{
						Menge = 1,
						Lme = "Stck",
						Artnr = "1000-" + artikelnummer,
						Posnr = artikelnummer.ToString(),
						Kurztext = "Artikel " + artikelnummer,
						Reihenfolge = artikelnummer,
						DokId = doku.Id,
					};

					dbContext.Update(artikel);
					dbContext.SaveChanges();
				}

				return auftrag;
			}
		}

		/// <summary>
		/// Any parameter that is not an order shows an internal-error popup. The linked order is
		/// the first local order whose MainOrderLabelId equals this order's LabelId, whose upload
		/// is not done and whose entry is complete. It may be null, and it is passed to
		/// OrderUploader together with this view model.
		/// </summary>
		public ICommand UploadOrderCommand => new Command(async obj =>
			{
				if (!(obj is Data.KDAuftr))
				{
					Overlays.Popup.Show("Interner Fehler beim Hochladen eines Auftrages.", "", false, "Ok");
					return;
				}


				var order = (Data.KDAuftr)obj;

				//Linked order, if order is linked to another one
				Data.KDAuftr linkedOrder;
				using (var dbContext = new Data.SqliteDB())
				{
					linkedOrder = dbContext.KDAuftraege
						.FirstOrDefault(o => o.MainOrderLabelId == order.LabelId && o.UploadStatus != Data.OrderUploadStatus.Done && !o.IsOrderEntryIncomplete);
				}
				var uploader = new Data.OrderUploader(order, linkedOrder, this);

				var result = await uploader.Upload();
				if (!string.IsNullOrEmpty(result))
				{
					Overlays.Popup.Show(result, "", false, "Ok");
				}
			});

		/// <summary>
		/// Without the future-orders feature, an interval reaching past now is rejected. That
		/// covers a later month, a later ISO week, or a date range whose start or end lies after
		/// the current time. Accepted intervals replace Termineingrenzung and force a cleared
		/// reload.
		/// </summary>
		public ICommand ShowTermineingrenzungOverlay => new Command(() =>
		{
			var showUnterminierteAuftraege = Models.Feature.KundendienstFeatures.ShowUnterminierteAuftraege.IsSet();

			Overlays.CalendarIntervalPickerPopup.Show(Termineingrenzung, showUnterminierteAuftraege, async result =>
			{
				if (result == null)
				{
					Overlays.Popup.Show("Fehler bei der Termineingrenzung.", "", false, "Ok");
					return;
				}

				if (!Models.Feature.KundendienstFeatures.ShowAuftraegeInTheFuture.IsSet())
				{
					var jetzt = DateTime.Now;
					if (result.IsMonatstermin)
					{
						// E.g. in March, picking April of the same year or any month of a later
						// year is rejected.
						if (result.Jahr > jetzt.Year || (result.Jahr == jetzt.Year && result.Monatszahl > jetzt.Month))
						{
							Overlays.Popup.Show("Sie haben nicht das Recht Aufträge der Zukunft zu sehen.", "", false, "Ok");
							return;
						}
					}
					else if (result.IsWochentermin)
					{
						if (result.Jahr > jetzt.Year || (result.Jahr == jetzt.Year && result.Woche > Models.Kalenderwoche.GetWeekOfYearIso8601(jetzt)))
						{
							Overlays.Popup.Show("Sie haben nicht das Recht Aufträge der Zukunft zu sehen.", "", false, "Ok");
							return;
						}
					}
					else if (result.IsDatumtermin)
					{
						var datumInterval = result.DatetimeInterval.Value;
						if (datumInterval.Start > jetzt || datumInterval.Ende > jetzt)
						{
							Overlays.Popup.Show("Sie haben nicht das Recht Aufträge der Zukunft zu sehen.", "", false, "Ok");
							return;
						}
					}
				}

				Termineingrenzung = result;
				await UpdateKDListe(true);
			});
		});

		private Models.CalendarInterval _Termineingrenzung;
		/// <summary>
		/// Used only by the new path. The constructor seeds it with the same seven-day range as
		/// VonDatum and BisDatum.
		/// </summary>
		public Models.CalendarInterval Termineingrenzung {
			get => _Termineingrenzung;
			set {
				_Termineingrenzung = value;
				NotifyPropertyChanged(nameof(Termineingrenzung));
			}
		}

		/// <summary>
		/// In old mode each tap toggles between open-only and all without a picker. Writing the
		/// field avoids the NurOffene setter's extra reload. In new mode the multi-select picker
		/// starts from the current status numbers.
		/// </summary>
		public ICommand OpenStatusPickerCommand => new Command(async () => {
			if (UseOldSearchCriteria)
			{
				_NurOffene = !_NurOffene;

				StatuseingrenzungText = GetStatuseingrenzungstext();
				await UpdateKDListe(true);
			}
			else
			{
				Overlays.StatusPickerPopup.ShowMultiSelection(SelectedStati.Select(s => s.Statusnummer).ToList(), async (statusliste) =>
				{
					SelectedStati = statusliste;
					StatuseingrenzungText = GetStatuseingrenzungstext();
					await UpdateKDListe(true);
				});
			}
		});

		/// <summary>
		/// After construction it is a list, but possibly an empty one.
		/// </summary>
		private List<Data.KDStatus> SelectedStati { get; set; }

		private string _StatuseingrenzungText;
		public string StatuseingrenzungText {
			// Built on the first read; afterwards it changes only through the status command.
			get {
				if (_StatuseingrenzungText == null)
				{
					_StatuseingrenzungText = GetStatuseingrenzungstext();
				}
				return _StatuseingrenzungText;
			}
			set {
				_StatuseingrenzungText = value;
				NotifyPropertyChanged(nameof(StatuseingrenzungText));
			}
		}

		/// <summary>
		/// The picker callback assigns through the property, so only a changed date triggers a
		/// reload.
		/// </summary>
		public ICommand ShowVonDatepickerCommand => new Command(() =>
		{
			Overlays.DatePicker.Show(VonDatum, result => VonDatum = result);
		});

		public ICommand ShowBisDatepickerCommand => new Command(() =>
		{
			Overlays.DatePicker.Show(BisDatum, result => BisDatum = result);
		});


		/// <summary>
		/// Reloads without clearing, so the current list stays visible while new data arrives.
		/// </summary>
		public ICommand RefreshKDListeCommand => new Command(async () =>
		{
			await UpdateKDListe();
		});

		private bool _NurOffene;
		/// <summary>
		/// Used by the old path. The setter reloads on change, whereas the status toggle writes the
		/// field directly.
		/// </summary>
		public bool NurOffene {
			get => _NurOffene;
			set {
				if (_NurOffene != value)
				{
					_NurOffene = value;
					NotifyPropertyChanged(nameof(NurOffene));

					UpdateKDListeCommand.Execute(null);
				}
			}
		}

		private Data.Personal _Personal;
		/// <summary>
		/// When it is null, both reload methods return before setting IsLoading.
		/// </summary>
		public Data.Personal Personal {
			get => _Personal;
			set {
				if (_Personal != value)
				{
					_Personal = value;
					NotifyPropertyChanged(nameof(Personal));

					UpdateKDListeCommand.Execute(null);
				}
			}
		}

		/// <summary>
		/// Requires the feature and no running load, so the employee cannot be switched mid-reload.
		/// </summary>
		public bool IsMitarbeiterPickerEnabled => Models.Feature.KundendienstFeatures.ShowAuftraegeOfOthers.IsSet() && !IsLoading;

		public bool IsStatusPickerEnabled => !IsLoading;

		/// <summary>
		/// Only the old mode's default view shows the last sync time from settings, formatted as
		/// weekday abbreviation plus "dd.MM.yy HH:mm". An unparsable setting or any other view
		/// yields an empty string.
		/// </summary>
		public string AbgleichText {
			get {
				if (UseOldSearchCriteria)
				{
					if (MeineOffenenHeute && DateTime.TryParse(Data.Einstellung.Lesen(Data.Einstellung.Keys.KdsAbgleichDatetime), out var abgleich))
					{
						return "Abgleich: " + Tools.DateTimeToGermanWeekAbbreviation(abgleich) + ", " + abgleich.ToString("dd.MM.yy HH:mm");
					}

					return "";
				}
				else
				{
					return "";
				}
			}
		}

		/// <summary>
		/// Offers the GewerblichPersonal list with the current employee preselected. The pick goes
		/// through the Personal setter, which reloads when the employee changes.
		/// </summary>
		private void ShowMitarbeiterPicker()
		{
			if (Personal == null)
			{
				return;
			}

			Overlays.PickerPage.Show(new List<Interfaces.ILabelObject>(Data.Personal.GewerblichPersonal), Personal.LabelId, result =>
			{
				Personal = (Data.Personal)result;
			}, null, "Mitarbeiter wählen", false);
		}


		/// <summary>
		/// True only for the device user's own open orders from exactly seven days ago up to today,
		/// which are the constructor defaults. Moving VonDatum by one day makes it false.
		/// </summary>
		public bool MeineOffenenHeute {
			get {
				// Diese Sichten der heute vom Mitoarbeiter offenen Aufträge besitzen ein spezielles, schnelleres Einlesen:
				// 1) Für sich selbst
				// 2) Für einen anderen Mitarbeiter
				// Dies macht jedoch nur Sinn, wenn alle Aufträge nicht vor &heute liegen
				if (Personal.LabelId == int.Parse(Data.Einstellung.Lesen(Data.Einstellung.Keys.Identnr)) && NurOffene && BisDatum == DateTime.Today)
				{
					//Wenn Start der Wunschtermine
					if (VonDatum == DateTime.Today.AddDays(-7))
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Common finish of the new path. It resets progress, clears IsLoading so later reloads are
		/// accepted, and notifies the list, the draft count and the count text.
		/// </summary>
		private void OnListUpdated()
		{
			LoadingIndex = 0;
			LoadingCount = 0;
			IsLoading = false;

			NotifyPropertyChanged(nameof(KDAuftraege));
			NotifyDraftCount();
			ShowCountAndOrMaxCount();
		}

		/// <summary>
		/// Runs on a thread-pool task, and a call made while IsLoading is set returns at once.
		/// Offline it reads from the database and stops. Online it fetches the collection and falls
		/// back to the database on error. It then refreshes, one by one, the collected orders that
		/// pass the filter below.
		/// </summary>
		public Task UpdateKDListe(bool clearListBeforeUpdate = false)
		{
			// Old search criteria are still used when
			// - no order status has been selected (from too old solrira version or from unexpected error)
			// - ATTENTION: solrira Version has been rolled back (probably because the call to UpdateKDListe has occurred after select status save and before the solrira rollback)
			if (UseOldSearchCriteria)
			{
				return UpdateKDListeOld(clearListBeforeUpdate);
			}

			return Task.Run(async () =>
			{
				if (IsLoading)
				{
					return;
				}

				if (Personal == null)
				{
					return;
				}

				IsLoading = true;

				IsCountVisible = false;

				// Cleared before the fetch because the delegate callbacks append to these lists
				// during UpdateFromSolrira.
				OutdatedKDAuftraege.Clear();
				WeitereKDAuftraege.Clear();

				var selectedStatusnumbers = new List<int>();

				foreach (var status in SelectedStati)
				{
					selectedStatusnumbers.Add(status.Statusnummer);
				}

				if (!Xamarin.Forms.DependencyService.Get<Data.RestClient.ConnectionStatus>().IsConnected())
				{
					KDAuftraege = Models.KDAuftraege.GetFromDb(Personal.LabelId, Termineingrenzung, selectedStatusnumbers);

					OnListUpdated();
					return;
				}

				if (clearListBeforeUpdate)
				{
					KDAuftraege = new Models.KDAuftraege();
					NotifyPropertyChanged(nameof(KDAuftraege));
				}

				// Set before the fetch so that the collection reports progress and pending orders
				// back to this view model.
				KDAuftraege.KDAuftraegeDelegate = this;

				//Von Solrira updaten
				var errorMessage = await KDAuftraege.UpdateFromSolrira(Personal.LabelId, Termineingrenzung, selectedStatusnumbers);
				// Only an empty string counts as success here.
				if (errorMessage != "")
				{
					KDAuftraege = Models.KDAuftraege.GetFromDb(Personal.LabelId, Termineingrenzung, selectedStatusnumbers);

					OnListUpdated();

					Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
					{
						Overlays.Popup.Show(errorMessage, "", false, "Ok");
					});
					return;
				}

				NotifyPropertyChanged(nameof(KDAuftraege));
				ShowCountAndOrMaxCount();

				var identnr = Data.Personal.AktuelleMonteurIdentNr;

				var list = new List<Data.KDAuftr>(OutdatedKDAuftraege);
				list.AddRange(WeitereKDAuftraege);
				var today = DateTime.Today.Date;
				var lastWeek = today.AddDays(-7);
				// Keeps own, not-done orders with a date range that ends by today and starts
				// within the last seven days. E.g. a range from three days ago to yesterday is
				// kept. A range ending tomorrow, one starting eight days ago, or a month or week
				// interval is dropped.
				list = list.Where(o =>
					o.MonteurLabelId == identnr
					&& o.Statusnummer < Data.Statusnummern.Erledigt
					&& (o.Termineingrenzung != null && o.Termineingrenzung.IsDatumtermin && o.Termineingrenzung.DatetimeInterval is Models.DatetimeInterval di && di.Ende.Date <= today && di.Start >= lastWeek))
					.ToList();

				if (list.Count == 0)
				{
					OnListUpdated();
					return;
				}
				else
				{
					LoadingIndex = 0;
					LoadingCount = list.Count;

					var errorMessages = new List<string>();

					// An order reported as no longer existing is deleted locally and skipped.
					// Other errors are collected, and the order is still saved. Orders not yet in
					// the list that match the filter are appended.
					foreach (var order in list)
					{
						LoadingIndex++;

						errorMessage = await order.UpdateFromSolrira(true);
						if (errorMessage != "")
						{
							if (errorMessage.Contains("Der KD-Auftrag existiert nicht mehr (38)"))
							{
								errorMessages.Add("Der Auftrag " + order.Auftrnr + " wurde im Büro und daher auch von diesem Gerät gelöscht. Falls nicht hochgeladene Leistungen, Fotos usw. zu diesem Auftrag existierten, wurden auch diese gelöscht.");
								Data.KDAuftr.DeleteAuftrag(order.Id);
								continue;
							}

							errorMessages.Add(errorMessage);
						}

						order.SaveToDb();

						if (!KDAuftraege.Auftraege.Contains(order) && order.Matches(Personal.LabelId, Termineingrenzung, selectedStatusnumbers))
						{
							KDAuftraege.Add(order);
							NotifyPropertyChanged(nameof(KDAuftraege));
						}
					}

					// Errors are shown once, one per line, marshalled to the main thread because
					// this code runs on a background task.
					if (errorMessages.Count > 0)
					{
						Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
						{
							Overlays.Popup.Show(
								errorMessages.Aggregate("", (result, entry) => result + entry + Environment.NewLine), "Fehler beim Synchronisieren der Aufträge", false, "Ok"
							);
						});
					}

					OutdatedKDAuftraege.Clear();
					WeitereKDAuftraege.Clear();
				}

				OnListUpdated();
			});
		}

		/// <summary>
		/// Same flow as UpdateKDListe, but filtered by VonDatum, BisDatum and NurOffene. It resets
		/// IsLoading itself instead of calling OnListUpdated, so the draft count is not notified.
		/// The one-by-one refresh runs only in the MeineOffenenHeute view, first for outdated
		/// orders and then for further ones.
		/// </summary>
		public Task UpdateKDListeOld(bool clearListBeforeUpdate = false)
		{
			return Task.Run(async () =>
			{
				if (IsLoading)
				{
					return;
				}

				if (Personal == null)
				{
					return;
				}

				IsLoading = true;

				IsCountVisible = false;

				OutdatedKDAuftraege.Clear();
				WeitereKDAuftraege.Clear();

				if (!Xamarin.Forms.DependencyService.Get<Data.RestClient.ConnectionStatus>().IsConnected())
				{
					KDAuftraege = Models.KDAuftraege.GetFromDb(Personal.LabelId, VonDatum, BisDatum, NurOffene);

					NotifyPropertyChanged(nameof(KDAuftraege));
					ShowCountAndOrMaxCount();

					IsLoading = false;
					return;
				}

				if (clearListBeforeUpdate)
				{
					KDAuftraege = new Models.KDAuftraege();
					NotifyPropertyChanged(nameof(KDAuftraege));
				}

				KDAuftraege.KDAuftraegeDelegate = this;

				//Von Solrira updaten
				var errorMessage = await KDAuftraege.UpdateFromSolrira(Personal.LabelId, VonDatum, BisDatum, NurOffene);
				if (errorMessage != "")
				{
					KDAuftraege = Models.KDAuftraege.GetFromDb(Personal.LabelId, VonDatum, BisDatum, NurOffene);

					NotifyPropertyChanged(nameof(KDAuftraege));
					ShowCountAndOrMaxCount();

					Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
					{
						Overlays.Popup.Show(errorMessage, "", false, "Ok");
					});

					IsLoading = false;
					return;
				}

				NotifyPropertyChanged(nameof(KDAuftraege));
				NotifyPropertyChanged(nameof(AbgleichText));
				ShowCountAndOrMaxCount();

				var identnr = int.Parse(Data.Einstellung.Lesen(Data.Einstellung.Keys.Identnr));

				if (MeineOffenenHeute)
				{
					LoadingIndex = 0;
					LoadingCount = OutdatedKDAuftraege.Count + WeitereKDAuftraege.Count;

					var errorMessages = new List<string>();

					foreach (var auftrag in OutdatedKDAuftraege)
					{
						LoadingIndex++;

						errorMessage = await auftrag.UpdateFromSolrira(true);
						if (errorMessage != "")
						{
							if (errorMessage.Contains("Der KD-Auftrag existiert nicht mehr (38)"))
							{
								errorMessages.Add("Der Auftrag " + auftrag.Auftrnr + " wurde im Büro und daher auch von diesem Gerät gelöscht. Falls nicht hochgeladene Leistungen, Fotos usw. zu diesem Auftrag existierten, wurden auch diese gelöscht.");
								Data.KDAuftr.DeleteAuftrag(auftrag.Id);
								continue;
							}

							errorMessages.Add(errorMessage);
						}

						auftrag.SaveToDb();

						if (!KDAuftraege.Auftraege.Contains(auftrag) && auftrag.Matches(Personal.LabelId, VonDatum, BisDatum, NurOffene))
						{
							KDAuftraege.Add(auftrag);
							NotifyPropertyChanged(nameof(KDAuftraege));
						}
					}

					// For further orders every error is only collected; the deletion handling of
					// the outdated loop is not used here.
					if (WeitereKDAuftraege.Count > 0)
					{
						foreach (var auftrag in WeitereKDAuftraege)
						{
							LoadingIndex++;

							errorMessage = await auftrag.UpdateFromSolrira(true);
							if (errorMessage != "")
							{
								errorMessages.Add(errorMessage);
							}

							auftrag.SaveToDb();

							if (!KDAuftraege.Auftraege.Contains(auftrag) && auftrag.Matches(Personal.LabelId, VonDatum, BisDatum, NurOffene))
							{
								KDAuftraege.Add(auftrag);
								NotifyPropertyChanged(nameof(KDAuftraege));
							}
						}
					}

					if (errorMessages.Count > 0)
					{
						Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
						{
							Overlays.Popup.Show(
								errorMessages.Aggregate("", (result, entry) => result + entry + Environment.NewLine), "Fehler beim Synchronisieren der Aufträge", false, "Ok"
							);
						});
					}
				}

				// Reached by every online outcome except a fetch error, so the next reload starts
				// with empty pending lists.
				OutdatedKDAuftraege.Clear();
				WeitereKDAuftraege.Clear();

				IsLoading = false;
				LoadingIndex = 0;
				LoadingCount = 0;
			});
		}

		/// <summary>
		/// Raised after each list change so that CountText is read again; the count label is then
		/// shown.
		/// </summary>
		void ShowCountAndOrMaxCount()
		{
			NotifyPropertyChanged(nameof(CountText));
			IsCountVisible = true;
		}

		/// <summary>
		/// Called by the collection during UpdateFromSolrira. Both outdated and missing orders go
		/// into the same list for refreshing.
		/// </summary>
		public void FoundAuftragToUpdate(Data.KDAuftr auftr)
		{
			OutdatedKDAuftraege.Add(auftr);
		}
		//Für offene Aufträge von sich selbst
		public void FoundMissingAuftrag(Data.KDAuftr auftr)
		{
			OutdatedKDAuftraege.Add(auftr);
		}
		//Für offene Aufträge von anderen Mitarbeitern
		public void FoundWeiterenAuftrag(Data.KDAuftr auftrag)
		{
			WeitereKDAuftraege.Add(auftrag);
		}

		/// <summary>
		/// Matches by LabelId, so a different instance of the same order is found. With no match
		/// nothing changes.
		/// </summary>
		public void AuftragDeleted(Data.KDAuftr auftr)
		{
			var auftragToDelete = KDAuftraege.Auftraege.FirstOrDefault(a => a.LabelId == auftr.LabelId);
			if (auftragToDelete != null)
			{
				KDAuftraege.Auftraege.Remove(auftragToDelete);
				// Thank you for that, xamarin - now for winning updates of the monteur's auftrag list the auftrag needs to be inserted in the list
				// again in order to let the page update properly.
				KDAuftraege.Auftraege = new List<Data.KDAuftr>(KDAuftraege.Auftraege);
				KDAuftraege.NotifyAuftraege();
			}
		}

		/// <summary>
		/// Opens a QR page for the order's Anlage SchluesselNr.
		/// </summary>
		public ICommand ShowSchluesselQrCommand => new Command(async (obj) =>
		{
			var kda = (Data.KDAuftr)obj;
			var rows = new List<Modules.QrCode.QrTextRow>() { new Modules.QrCode.QrTextRow("Schlüssel-Nr.", kda.Anlage.SchluesselNr) };
			await ModulePage.PushAsync(new Modules.QrCode.QrCodePage(PageTitle, "Schlüssel-Nr.", kda.Anlage.SchluesselNr, rows));
		});



		/// <summary>
		/// Object overload used by ShowKDDetailsCommand; the argument is cast to an order.
		/// </summary>
		public async Task ShowKDDetails(object obj)
		{
			var kda = (Data.KDAuftr)obj;

			await ShowKDDetails(kda);
		}

		/// <summary>
		/// Instance wrapper that passes this page's title and this view model as the delegate.
		/// </summary>
		public async Task ShowKDDetails(Data.KDAuftr auftrag, bool updateAfterPush = true)
		{
			await ShowKdDetails(auftrag, PageTitle, this, updateAfterPush);
		}

		/// <summary>
		/// Refuses while the order is updating. An order with LabelId &lt;= 0 opens in the edit
		/// page, which is built lazily. Otherwise, with an undefined or Grund package, the order
		/// opens only through the time clock popup, or a not-available message appears when there
		/// is no time clock. Other packages push the detail page.
		/// </summary>
		public static async Task ShowKdDetails(Data.KDAuftr auftrag, string previousPageTitle, Models.KDAuftraegeDelegate kdAuftraegeDelegate, bool updateAfterPush = true)
		{
			var sw = System.Diagnostics.Stopwatch.StartNew();

			if (auftrag.IsUpdating)
			{
				Overlays.Popup.Show("Warten Sie bis dieser Auftrag aktualisiert ist.", "", false, "Ok");
				return;
			}

			if (auftrag.LabelId <= 0)//Für diesen Auftrag wurde noch kein Auftrag vom Büro angelegt
			{
				await ModulePage.PushAsync(() =>
				{
					return KDEdit.KDEditPage.CreateEditPageFromExistingOrder(previousPageTitle, auftrag);
				});
			}
			else
			{
				// Für manche Pakete ist die Stempeluhr notwendig zum Öffnen der Ansicht
				if ((Models.Feature.Paket == Models.Feature.Pakete.Undefiniert) || (Models.Feature.Paket == Models.Feature.Pakete.Grund))
				{
					if (Models.Feature.Stempeluhr)
					{
						Models.StampStatus.Current.SetCurrentObjective(auftrag); // either Start will be set immediateley or an further action is displayed immediately
						await Overlays.StempeluhrPopup.Show(auftrag);
					}
					else
					{
						string paketHinweis = Models.Feature.Paket == Models.Feature.Pakete.Grund ? "im Grund-Paket" : "in Ihrem Paket";
						Overlays.Popup.Show($"Der Kundendienst ist {paketHinweis} nur in Verbindung mit der Stempeluhr verfügbar.", "Nicht verfügbar", false, "Ok");
					}
					return; // Do not forward if current paket is not sufficiant
				}
				await ModulePage.PushAsync(new Kundendienst.Ansicht.KDAnsichtPage(previousPageTitle, auftrag, false, kdAuftraegeDelegate, updateAfterPush));

				sw.Stop();
				// Prints the elapsed milliseconds to the console; this is reached only when the
				// detail page was pushed.
				Console.WriteLine(sw.ElapsedMilliseconds);
			}
		}

		#region KDAuftraegeDelegate
		/// <summary>
		/// Progress from the collection's own fetch drives the same LoadingIndex and LoadingCount
		/// as the one-by-one refresh.
		/// </summary>
		void Models.KDAuftraegeDelegate.OnUpdateAuftrag(int index, int count)
		{
			LoadingIndex = index;
			LoadingCount = count;
		}

		/// <summary>
		/// Resets progress after the collection fetch, before any one-by-one refresh sets new
		/// values.
		/// </summary>
		void Models.KDAuftraegeDelegate.UpdateFinished()
		{
			LoadingIndex = 0;
			LoadingCount = 0;
		}
		#endregion
	}
}
