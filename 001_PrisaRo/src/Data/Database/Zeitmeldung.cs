using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Xml;
using PrisaRo.Data.Database;
using PrisaRo.Interfaces;
using Xamarin.Essentials;
using Location = Xamarin.Essentials.Location;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace PrisaRo.Data.Database
{
	/// <summary>
	/// One time stamp, stored locally and uploaded to the Label server. Its kind comes from the
	/// ZeitmeldungNode with ZeitmeldungNodeLabelId, in the graph that ImportZeitmeldungGraph keeps.
	/// </summary>
	public class Zeitmeldung : INotifyPropertyChanged, ILabelObject
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

		[Key]
		public int Id { get; set; }

		public int LabelId { get; set; } // no need for unique index because the Label server ensures that the ids stay the same for each new/updated Zeitmeldung

		public int ZeitmeldungNodeLabelId { get; set; } // is a foreign key on Label.Id database level (Label of the old system, not using LinkedLabelId since different LinkedObjectTypes can share the same LinkedLabelId),

		[NotMapped]
		private int _LinkedLabelId;

		public int LinkedLabelId
		{
			get => _LinkedLabelId;
			set
			{
				_LinkedLabelId = value;
				// Drops the cached object and name so that both are rebuilt lazily for the new id.
				_LinkedObject = null;
				_Name = null;
				NotifyPropertyChanged(nameof(LinkedLabelId));
				NotifyPropertyChanged(nameof(LinkedObject));
				NotifyPropertyChanged(nameof(Name));
			} //can also be Projekt.Lfdnr, but not KDAuftrLabelId
		}

		public int LinkedLabelType { get; set; } // to decide whether LinkedLabelId is KDAuftrLfdNr (1) or Projekt.Lfdnr (2) or none (0)

		public int MonteurLabelId { get; set; } // (Label-Id from Monteur) or (Label-Id from BueroMonteurArtikel for Without Monteur something)

		public int ErfasserLabelId { get; set; } // (Label-Id from Monteur) or (Label-Id from BueroMonteurArtikel for Auto Clock In hat etwas)

		public int StorniertVonLabelId { get; set; } // (Label-Id from BueroMonteurArtikel for Storno)

		public DateTime Stempel { get; set; } // required for correct calculation of hours for each node (will be displayed in all constellations!)

		public double Longitude { get; set; }

		public double Latitude { get; set; }

		public int TimestampGuid { get; set; } // is a foreign key if not 0, but not on database level because new values may not be in the db table already at the beginning
		/// <summary>
		/// Set to true only by CreateTemporaryEndOfWork.
		/// </summary>
		public bool IsHidden { get; private set; } // required by Auto Clock In

		[NotMapped]
		private string _Name;
		public string Name
		{
			get
			{
				// A null or empty name is rebuilt on every read. If the node is missing it stays
				// null, and the database is queried again each time.
				if (string.IsNullOrEmpty(_Name))
					UpdateName();
				return _Name;
			}
			set { _Name = value; NotifyPropertyChanged(nameof(Name)); }
		} // cached

		void UpdateName()
		{
			using var db = new SqliteDB();

			var node = db.ZeitmeldungNodes.FirstOrDefault(n => n.LabelId == ZeitmeldungNodeLabelId);
			if (node is null)
				return;

			// Only work kinds with an order or project get a suffix: "(KD x)" or "(P x)". A linked
			// object not stored locally gives the generic "(Auftrag)" or "(Projekt)".
			if (node.Meldungsart == StampType.ProjektAuftragsarbeit || node.Meldungsart == StampType.RegiezeitProjektAuftragsarbeit || node.Meldungsart == StampType.FahrzeitProjektAuftragsarbeit)
			{
				if (LinkedLabelType == (int)LinkedLabelTypes.Auftrag)
					_Name = LinkedObject is null ? $"{node.Name} (Auftrag)" : $"{node.Name} (KD {LinkedObject})";
				else if (LinkedLabelType == (int)LinkedLabelTypes.Projekt)
					_Name = LinkedObject is null ? $"{node.Name} (Projekt)" : $"{node.Name} (P {LinkedObject})";
				else
					_Name = node.Name;
			}
			else
				_Name = node.Name;
		}

		public DateTime CreatedAt { get; set; }

		public StampType Meldungsart { get; set; } // in database for performance reasons (speed improvement, no need for CPU power to get it) even if redundant

		public bool Manuell { get; set; } // user local time was used for stamping (if Einstellung.Keys.VerwalteManuelleZeiterfassung and maybe wrong)

		[NotMapped]
		public static readonly int UserRemovableTime = 120;
		public bool UserRemovable { get; private set; } // for toggling the IsRemovableByUser property; database has lowercase field "userremovable" because such a field is needed by the Label server

		[NotMapped]
		private bool _IsRemovableByUser;

		[NotMapped]
		public bool IsRemovableByUser { get => _IsRemovableByUser; private set { _IsRemovableByUser = value; UserRemovable = value; NotifyPropertyChanged(); } } // not in database, does not depend on setting because of fail cases, does not have too few minutes to live left

		(bool IsRemovableByUser, string UserRemovableTimeString) GetRemovableStatus()
		{
			if (!UserRemovable) // setting <= 1 minute
				return (false, "");
			if (UploadStatus != UploadStatus.NotTried) // uploaded or failed or parts uploaded to server
				return (false, "");
			TimeSpan elapsed = DateTime.Now - CreatedAt;
			// The window is 120 s minus one second. For example, 45 s after creation the remaining
			// time shows as "01:15". It uses local DateTime.Now.
			if (elapsed.TotalSeconds < UserRemovableTime - 1) // note that a timer will kick in to set user removable to none after UserRemovableTime
			{
				TimeSpan diff = new TimeSpan(0, 0, UserRemovableTime) - elapsed;
				return (true, diff.ToString("mm\\:ss"));
			}
			else
				return (false, "");
		}

		/// <summary>
		/// The IsRemovableByUser setter also writes UserRemovable, so once the window has passed,
		/// UserRemovable turns false for good.
		/// </summary>
		public void UpdateRemovableByUser()
		{
			(bool IsRemovableByUser, string UserRemovableTimeString) val = GetRemovableStatus();
			IsRemovableByUser = val.IsRemovableByUser;
			UserRemovableTimeString = val.UserRemovableTimeString;
		}

		public void SetNotRemovableByUser()
		{
			IsRemovableByUser = false;
			// UserRemovable was just cleared, so the time text becomes "".
			UserRemovableTimeString = GetRemovableStatus().UserRemovableTimeString;
		}

		/// <summary>
		/// Rows are built through the private constructor, which reruns GetRemovableStatus. Rows
		/// whose window has passed already come out with UserRemovable false, and Update writes
		/// that back.
		/// </summary>
		public static void UpdateUserRemovableInDb()
		{
			using var db = new SqliteDB();

			var list = db.Zeitmeldungen.Where(t => t.UserRemovable).ToList();
			if (list.Count() == 0)
				return;

			var toUpdate = list.Where(t => !t.IsRemovableByUser).ToList(); // only ones that have time 0 left according to GetRemovableStatus()
			if (toUpdate.Count() == 0)
				return;

			foreach (var zm in toUpdate)
				db.Update(zm);
			db.SaveChanges();
		}

		[NotMapped]
		private string _UserRemovableTimeString;

		[NotMapped]
		public string UserRemovableTimeString
		{
			get => _UserRemovableTimeString;
			set { _UserRemovableTimeString = value; NotifyPropertyChanged(nameof(UserRemovableTimeString)); }
		} // not in database

		public UploadStatus UploadStatus { get; set; } // "Wartend", "Gesendet", "Fehler", ("Teilweise gesendet") for user info

		[NotMapped]
		public DateTime BisZeit
		{
			get
			{
				using var db = new SqliteDB();

				// The next stamp by time, of any kind or user. Another stamp with the same Stempel
				// gives a duration of 0, and with no later stamp the period runs until now. Each
				// read opens a context, and Dauer reads this too.
				var next = db.Zeitmeldungen.OrderBy(z => z.Stempel).FirstOrDefault(z => z.Stempel >= Stempel && z.Id != Id);
				return next?.Stempel ?? DateTime.Now;
			}
		}

		[NotMapped]
		public TimeSpan Dauer => BisZeit - Stempel; // required to have correct information about worktime in *all* constellations including stornos and timegaps

		public static List<Zeitmeldung> GetZeitmeldungenUntilCurrentArbeitsbeginn()
		{
			var Zeitmeldungen = new List<Zeitmeldung>();

			using var db = new SqliteDB();

			IOrderedQueryable<Zeitmeldung> all = db.Zeitmeldungen.OrderByDescending(z => z.Stempel);
			foreach (var item in all) // all is a sorted list, the newest time is first elem etc., here also storno elems are taken into account
			{
				// Stops at the newest Arbeitsende and excludes it. The result is newest first, and
				// empty if the newest stamp is an Arbeitsende.
				if (item.Meldungsart == StampType.Arbeitsende)
					break;

				Zeitmeldungen.Add(item);
			}

			return Zeitmeldungen;
		}

		public static Zeitmeldung GetCurrentArbeitsbeginn(bool noTimeLimit = false) // if noTimeLimit is false, then limit to 16 h
		{
			using var db = new SqliteDB();

			Zeitmeldung currentBegin = null;

			IOrderedQueryable<Zeitmeldung> all = db.Zeitmeldungen.OrderByDescending(z => z.Stempel);
			foreach (var item in all) // all is a sorted list, the newest time is first elem etc.
			{
				var type = item.Meldungsart;

				if (type == StampType.Arbeitsende)
					break;

				// After the loop this is the oldest stamp since the last Arbeitsende, i.e. the
				// start of the current period. It is null if the newest stamp is an Arbeitsende or
				// if there are no stamps.
				currentBegin = item;
			}

			if (!noTimeLimit)
			{
				// A start older than 16 hours before now counts as none. A null start compares as
				// MinValue and stays null.
				if ((currentBegin?.Stempel ?? DateTime.MinValue) < DateTime.Now.AddHours(-16))
					currentBegin = null;
			}

			return currentBegin;
		}

		public static IReadOnlyList<Zeitmeldung> GetTimeReportsByUserLabelId(int userLabelId)
		{
			using var db = new SqliteDB();
			// Stamps with equal time are ordered by Id, the last inserted first.
			var list = db.Zeitmeldungen.Where(t => t.MonteurLabelId == userLabelId).OrderByDescending(t => t.Stempel).ThenByDescending(t => t.Id).ToList();

			return list;
		}

		[NotMapped]
		public List<ZeitmeldungNode> FolgeNodes => ZeitmeldungNode.GetNodeByLabelId(ZeitmeldungNodeLabelId)?.FolgeNodes ?? new List<ZeitmeldungNode>();

		[NotMapped]
		public List<ZeitmeldungNode> FolgeNodesNotLinked => ZeitmeldungNode.GetNodeByLabelId(ZeitmeldungNodeLabelId)?.FolgeNodesNotLinked ?? new List<ZeitmeldungNode>();

		[NotMapped]
		private ILabelObject _LinkedObject;

		[NotMapped]
		public ILabelObject LinkedObject
		{
			get
			{
				// Cached until LinkedLabelId changes. An id not found locally stays null, and the
				// database is queried again on every read.
				if (_LinkedObject is null)
				{
					using var db = new SqliteDB();

					switch (LinkedLabelType)
					{
						case (int)LinkedLabelTypes.Auftrag:
							_LinkedObject = db.KDAuftraege.FirstOrDefault(a => a.LabelId == LinkedLabelId);
							break;

						case (int)LinkedLabelTypes.Projekt:
							_LinkedObject = db.Projekte.FirstOrDefault(a => a.LabelId == LinkedLabelId);
							break;

						default:
							_LinkedObject = null;
							break;
					}
				}

				return _LinkedObject;
			}
		}

		[NotMapped]
		public string StatusText
		{
			get
			{
				if (StorniertVonLabelId > 0)
				{
					return "Storniert vom Büro";
				}

				return UploadStatus switch
				{
					UploadStatus.Uploaded => "hochgeladen",
					UploadStatus.Failed => "Hochladen fehlgeschlagen",
					UploadStatus.PartsUploaded => "", // just an internal state (Partially Uploaded)
					UploadStatus.NotTried => "", // there are in fact still in the queue but does not matter to the user
					_ => "",
				};
			}
		}

		[NotMapped]
		public ICommand RemoveCommand { get; set; }

		public static void MarkMineNonRemovable()
		{
			using var db = new SqliteDB();

			// Only stamps of the monteur in the Identnr setting. An unparsable setting changes
			// nothing.
			if (int.TryParse(Einstellung.Lesen(Einstellung.Keys.Identnr), out int aktMonteur)) // note that there is GetCurrentMonteur() that deals with different cases, here just want to have all marked as non-removable
			{
				IOrderedQueryable<Zeitmeldung> all = db.Zeitmeldungen.Where(t => t.MonteurLabelId == aktMonteur && t.UserRemovable == true).OrderByDescending(t => t.Stempel).ThenByDescending(t => t.Id);
				foreach (var item in all.ToList()) // not using .ForEach() or .AsParallel() because valid for IEnumerable and not IQueryable
					item.UserRemovable = false;

				db.SaveChanges();
			}
		}

		/// <summary>
		/// This method gets the current location and updates the object. It must be executed *after* the object is added to the database.
		/// </summary>
		/// <param name="lowAccuracy">Whether to use a low accuracy for the location (desckop client currently doesn't support that)</param>
		/// <returns>The error message for the case that getting the current location fails</returns>
		public async Task<string> PopulateLocationAndSaveAsync(bool lowAccuracy = false)
		{
			// Read before the attempt, so each GPS warning below is returned only once; later
			// failures return "".
			bool GPSWarningAlreadyShown = Einstellung.Lesen(Einstellung.Keys.GPSWarningAlreadyShown) == "1";

			try
			{
				_ = lowAccuracy ? new GeolocationRequest(GeolocationAccuracy.Lowest, TimeSpan.FromMilliseconds(50)) : new GeolocationRequest(GeolocationAccuracy.High, TimeSpan.FromSeconds(30));
				var location = await Device.InvokeOnMainThreadAsync(async () => await Geolocation.GetLocationAsync()); // alternatively there is GetLastKnownLocationAsync()
				if (location is null) // actually exception will kick in above if too slow, but let's keep it in case something changes in the framework
					location = await Device.InvokeOnMainThreadAsync(async () => await Geolocation.GetLastKnownLocationAsync());
				if (location is null)
					return "Ihre Position konnte nicht ermittelt werden. Ihre letzte Stempelung enthält daher keinen Standort.";

				Console.WriteLine($"Latitude: {location.Latitude}, Longitude: {location.Longitude}, Altitude: {location.Altitude}");

				using var db = new SqliteDB();
				// Re-reads the row by Id, so this must run after the stamp has been saved. If no
				// row has this Id, nothing is written and "" is returned.
				Zeitmeldung z = db.Zeitmeldungen.FirstOrDefault(z => z.Id == Id);
				if (z is not null)
				{
					z.Longitude = location.Longitude;
					z.Latitude = location.Latitude;

					db.SaveChanges();
				}

				return "";
			}
			catch (FeatureNotSupportedException fnsEx)
			{
				// GPS is not supported: Handle not supported on device exception
				return "";
			}
			catch (FeatureNotEnabledException fneEx)
			{
				// GPS is not enabled: Handle not enabled on device exception
				if (!GPSWarningAlreadyShown)
				{
					Einstellung.Schreiben(Einstellung.Keys.GPSWarningAlreadyShown, "1");
					return "Ihr Unternehmen wünscht, dass die von Ihnen erfassten Stempel Ihren Standort enthalten. Bitte aktivieren Sie daher die GPS-Funktion Ihres Gerätes in den Systemeinstellungen.";
				}
				else
					return "";
			}
			catch (PermissionException pEx)
			{
				// GPS permissions are not granted: Handle permission exception
				if (!GPSWarningAlreadyShown)
				{
					Einstellung.Schreiben(Einstellung.Keys.GPSWarningAlreadyShown, "1");
					return "Ihr Unternehmen wünscht, dass die von Ihnen erfassten Stempel Ihren Standort enthalten. Bitte erteilen Sie daher Label Mobile die Freigabe zur Standorterfassung in den Systemeinstellungen.";
				}
				else
					return "";
			}
			catch (DbUpdateException)
			{
				// Zeitmeldung doesn't exist (most likely wasn't just inserted into database when calling this): Do nothing but knowing that NO location was set
				return "";
			}
			catch (Exception ex)
			{
				// Unable to get location
				return "Bei der Standorterfassung ist ein unerwarteter Fehler aufgetreten. Ihre letzte Stempelung enthält daher keinen Standort. Fehler: " + Environment.NewLine + ex.Message;
			}
		}

		public static Zeitmeldung GetFromDb(int id)
		{
			using var db = new SqliteDB();
			return db.Zeitmeldungen.FirstOrDefault(a => a.Id == id);
		}

		public void SaveToDb()
		{
			using var db = new SqliteDB();

			// if it is already stored (unlikely), just update the one in db
			var item = db.Zeitmeldungen.AsNoTracking().FirstOrDefault(z => z.TimestampGuid == TimestampGuid && z.MonteurLabelId == MonteurLabelId && z.ErfasserLabelId == ErfasserLabelId && z.Meldungsart == Meldungsart
						&& ((z.LinkedLabelType == (int)LinkedLabelTypes.Auftrag && z.LinkedLabelId == LinkedLabelId) || (z.LinkedLabelType == (int)LinkedLabelTypes.Projekt && z.LinkedLabelId == LinkedLabelId)));

			// the general case
			if (item is not null)
				Id = item.Id;
			// Taking over the stored Id updates that row, while Id 0 inserts a new one. Only
			// stamps linked to an Auftrag or Projekt with the same id can match; unlinked stamps
			// never do.
			db.Update(this);

			db.SaveChanges();
		}

		public void DeleteFromDb() // note that this only removes it from the database, not from the app (might be re-added during the 2 min remove possibility)
		{
			using var db = new SqliteDB();
			try
			{
				// Attaches by key. If no row has this Id, SaveChanges throws a DbUpdateException,
				// which is ignored.
				db.Remove(this);
				db.SaveChanges();
			}
			catch (DbUpdateException)
			{
				// was not added at all because not synced yet (seen a couple of times), no need to worry about it as the user should be aware of it (even without text message)
			}
		}

		/// <summary>
		/// Imports the Zeitmeldung Graph.
		/// </summary>
		/// <param name="zeitmeldungenNode">If the whole xml node for Zeitmeldung_Graph does not exist (some very old Label server installations), <c>null</c> should be submitted.</param>
		/// <returns></returns>
		public static List<ZeitmeldungNode> ImportZeitmeldungGraph(XmlNode zeitmeldungenNode)
		{
			// null means the server has no graph. All local nodes and edges are deleted and an
			// empty list is returned, so ImportZeitmeldungenFromXml then imports nothing.
			if (zeitmeldungenNode is null)
			{
				// delete all nodes and edges if graph was removed from database on Label server
				using (var db = new SqliteDB())
				{
					db.ZeitmeldungNodes.RemoveRange(db.ZeitmeldungNodes.AsNoTracking());
					db.ZeitmeldungEdges.RemoveRange(db.ZeitmeldungEdges.AsNoTracking());
					db.SaveChanges();
				}

				return new List<ZeitmeldungNode>();
			}

			string standortaufzeichnung = zeitmeldungenNode.Attributes.GetNamedItem("standortaufzeichnung")?.Value;
			// A missing attribute stores "0".
			Einstellung.Schreiben(new Dictionary<Einstellung.Keys.Key, string>() { { Einstellung.Keys.ZeitmeldungenMitGPS, standortaufzeichnung ?? "0" } });
			List<ZeitmeldungNode> dbZeitmeldungNodes = new List<ZeitmeldungNode>();
			using (var db = new SqliteDB())
			{
				XmlNodeList zeitmeldungenNodes = zeitmeldungenNode.SelectNodes("zeitmeldung");
				if (zeitmeldungenNodes is null) // was not updated for long or graph is empty for other reason, in that case clean up
				{
					db.ZeitmeldungNodes.RemoveRange(db.ZeitmeldungNodes.AsNoTracking());
					db.ZeitmeldungEdges.RemoveRange(db.ZeitmeldungEdges.AsNoTracking());
					db.SaveChanges();

					return new List<ZeitmeldungNode>();
				}

				// Server nodes found here are updated and removed from this list, and kept edges
				// from existingEdges. Whatever remains is absent on the server and is deleted at
				// the end.
				var existingNodesList = db.ZeitmeldungNodes.ToList();
				var existingEdges = db.ZeitmeldungEdges.ToList(); // tracked

				foreach (XmlNode zeitmeldungNode in zeitmeldungenNodes)
				{
					int labelId = int.Parse(zeitmeldungNode.Attributes.GetNamedItem("id").Value);
					string name = zeitmeldungNode.SelectSingleNode("name").InnerText;
					var meldungsart = (StampType)int.Parse(zeitmeldungNode.SelectSingleNode("meldungsart").InnerText);
					int stundenartLabelId = int.Parse(zeitmeldungNode.SelectSingleNode("stundenart").InnerText);
					// Missing or unparsable reihenfolge gives 0. bool.TryParse accepts only "true"
					// or "false", so "0", "1" or a missing node give false.
					_ = int.TryParse(zeitmeldungNode.SelectSingleNode("reihenfolge")?.InnerText ?? "0", out int reihenfolge);
					_ = bool.TryParse(zeitmeldungNode.SelectSingleNode("geloescht")?.InnerText ?? "0", out bool geloescht);
					// A comma list of target node ids; ",12,15," becomes "12" and "15". An empty
					// text gives one empty entry, which is skipped below.
					var folgemeldungenLabelIds = zeitmeldungNode.SelectSingleNode("folgestatus").InnerText.Trim(',').Split(',');

					var index = existingNodesList.FindIndex((ZeitmeldungNode n) => { return n.LabelId == labelId; });
					ZeitmeldungNode dbNode;
					if (index == -1)
					{
						// For a new node every edge is new, so no lookup against existing edges is
						// needed.
						dbNode = new ZeitmeldungNode(labelId, name, meldungsart, stundenartLabelId, reihenfolge, geloescht);

						foreach (var folgemeldungLabelId in folgemeldungenLabelIds)
						{
							if (!string.IsNullOrEmpty(folgemeldungLabelId))
							{
								var edge = new ZeitmeldungEdge(labelId, int.Parse(folgemeldungLabelId));
								db.ZeitmeldungEdges.Add(edge);
							}
						}

						db.ZeitmeldungNodes.Add(dbNode);
						dbZeitmeldungNodes.Add(dbNode);
					}
					else
					{
						dbNode = existingNodesList[index];
						existingNodesList.RemoveAt(index);

						dbNode.Name = name;
						dbNode.Meldungsart = meldungsart;
						dbNode.StundenartLabelId = stundenartLabelId;
						dbNode.Reihenfolge = reihenfolge;
						dbNode.Geloescht = geloescht;

						dbZeitmeldungNodes.Add(dbNode);

						foreach (var folgemeldungLabelId in folgemeldungenLabelIds)
						{
							if (!string.IsNullOrEmpty(folgemeldungLabelId))
							{
								int folgemeldungLabelIdInt = int.Parse(folgemeldungLabelId);
								// A matched edge is taken out of existingEdges so the final loop
								// keeps it.
								var index2 = existingEdges.FindIndex((ZeitmeldungEdge e) => { return e.FromNodeLabelId == labelId && e.ToNodeLabelId == folgemeldungLabelIdInt; });
								if (index2 == -1)
								{
									var edge = new ZeitmeldungEdge(labelId, folgemeldungLabelIdInt);
									db.ZeitmeldungEdges.Add(edge);
								}
								else
									existingEdges.RemoveAt(index2);
							}
						}
					}
				}

				// Edges of new nodes were never in existingEdges, so only stale ones are removed
				// here.
				foreach (var item in existingNodesList)
					db.ZeitmeldungNodes.Remove(item);

				foreach (var item in existingEdges)
					db.ZeitmeldungEdges.Remove(item);

				db.SaveChanges();
			}

			// Holds every node in the XML, including those marked geloescht.
			return dbZeitmeldungNodes;
		}

		public static void ImportZeitmeldungenFromXml(XmlNode zeitstempelHeuteNode, List<ZeitmeldungNode> dbZeitmeldungNodes)
		{
			// Each stamp needs its node from the graph, so nothing is imported without one.
			if ((dbZeitmeldungNodes.Count == 0) || (zeitstempelHeuteNode is null))
				return;

			var zeitmeldungenNodes = zeitstempelHeuteNode.SelectNodes("zeitmeldung");
			if (zeitmeldungenNodes is null)
				return;

			using (var db = new SqliteDB())
			{
				foreach (XmlNode zeitmeldungNode in zeitmeldungenNodes)
				{
					int labelId = int.Parse(zeitmeldungNode.Attributes.GetNamedItem("id").Value);
					// DateTime.Parse uses the current culture.
					DateTime stempel = DateTime.Parse(zeitmeldungNode.SelectSingleNode("stempel").InnerText);
					DateTime createdAt = DateTime.Parse(zeitmeldungNode.SelectSingleNode("created_at").InnerText);
					int meldungsartLabelId = int.Parse(zeitmeldungNode.SelectSingleNode("stempeluhrlfdnr").InnerText);
					int linkedLabelId = 0;
					int linkedLabelType = (int)LinkedLabelTypes.Undefiniert;
					int atkr_lfd = int.TryParse(zeitmeldungNode.SelectSingleNode("kdlfdnr").InnerText, out int lfd) ? lfd : 0;
					string atkr_nr = zeitmeldungNode.SelectSingleNode("auftragsnr").InnerText;
					int pkrt_lfd = int.TryParse(zeitmeldungNode.SelectSingleNode("projektlfdnr").InnerText, out pkrt_lfd) ? pkrt_lfd : 0;
					string pkrt_nr = zeitmeldungNode.SelectSingleNode("projektnr").InnerText;
					// A missing montnr falls back to the current monteur, and a missing erfasser
					// to the monteur. Unparsable values give 0 and are corrected just below.
					int monteurLabelId = int.TryParse(zeitmeldungNode.SelectSingleNode("montnr")?.InnerText ?? Personal.AktuelleMonteurIdentNr.ToString(), out monteurLabelId) ? monteurLabelId : 0;
					int erfasserLabelId = int.TryParse(zeitmeldungNode.SelectSingleNode("erfasser")?.InnerText ?? monteurLabelId.ToString(), out erfasserLabelId) ? erfasserLabelId : 0;
					int storniertVonLabelId = int.TryParse(zeitmeldungNode.SelectSingleNode("storniertvon")?.InnerText ?? "0", out storniertVonLabelId) ? storniertVonLabelId : 0;
					int timestampGuid = int.TryParse(zeitmeldungNode.SelectSingleNode("timestamp_guid")?.InnerText ?? "0", out timestampGuid) ? timestampGuid : 0;

					if (monteurLabelId == 0)
						monteurLabelId = Personal.AktuelleMonteurIdentNr;
					if (erfasserLabelId == 0)
						erfasserLabelId = monteurLabelId;

					var z = db.Zeitmeldungen.FirstOrDefault(z => z.LabelId == labelId);
					// A known stamp with a changed storno gets only StorniertVonLabelId updated;
					// the rest is skipped. With an unchanged storno it goes on and is rewritten
					// below.
					if (z is not null && z.StorniertVonLabelId != storniertVonLabelId) // fix for case that there was some sync problem between mobile and server
					{
						z.StorniertVonLabelId = storniertVonLabelId;
						db.Zeitmeldungen.Update(z);
						continue;
					}

					var node = dbZeitmeldungNodes.FirstOrDefault(n => n.LabelId == meldungsartLabelId);
					// Stamps of node kinds not in the graph are skipped.
					if (node is null)
						continue;

					string name;
					if (node.Meldungsart == StampType.ProjektAuftragsarbeit || node.Meldungsart == StampType.RegiezeitProjektAuftragsarbeit || node.Meldungsart == StampType.FahrzeitProjektAuftragsarbeit)
					{
						// Auftrag wins over Projekt when both numbers are set. The name follows
						// the same format as UpdateName.
						if (atkr_lfd > 0)
						{
							name = !string.IsNullOrEmpty(atkr_nr) ? $"{node.Name} (KD {atkr_nr})" : $"{node.Name} (Auftrag)";

							linkedLabelId = atkr_lfd;
							linkedLabelType = (int)LinkedLabelTypes.Auftrag;
						}
						else if (pkrt_lfd > 0)
						{
							name = !string.IsNullOrEmpty(pkrt_nr) ? $"{node.Name} (P {pkrt_nr})" : $"{node.Name} (Projekt)";

							linkedLabelId = pkrt_lfd;
							linkedLabelType = (int)LinkedLabelTypes.Projekt;
						}
						else
						{
							name = node.Name;
							linkedLabelType = (int)LinkedLabelTypes.Undefiniert;
						}
					}
					else
					{
						name = node.Name;
						linkedLabelType = (int)LinkedLabelTypes.Undefiniert;
					}

					if (z is null)
						z = db.Zeitmeldungen.FirstOrDefault(z => z.TimestampGuid == timestampGuid && z.MonteurLabelId == monteurLabelId && ((z.LinkedLabelType == (int)LinkedLabelTypes.Undefiniert) || (z.LinkedLabelType == (int)LinkedLabelTypes.Auftrag && z.LinkedLabelId == atkr_lfd) || (z.LinkedLabelType == (int)LinkedLabelTypes.Projekt && z.LinkedLabelId == pkrt_lfd)));

					if (z is null)
					{
						// Imported stamps arrive as uploaded and not removable. BitteWaehlen makes
						// CreateZeitmeldung take Meldungsart from the node.
						z = CreateZeitmeldung(meldungsartLabelId, monteurLabelId, linkedLabelId, linkedLabelType, timestampGuid, stempel, createdAt, name, StampType.BitteWaehlen, false, false, UploadStatus.Uploaded);
					}
					else // already stored: mark it as uploaded
					{
						z.UploadStatus = UploadStatus.Uploaded;
						z.SetNotRemovableByUser();
					}

					z.LabelId = labelId;
					z.ErfasserLabelId = erfasserLabelId;
					z.StorniertVonLabelId = storniertVonLabelId;

					db.Zeitmeldungen.Update(z);
				}

				// Saved once for all stamps, so a parse error in any entry discards the whole
				// import.
				db.SaveChanges();
			}
		}

		public static Zeitmeldung CreateTemporaryEndOfWork(DateTime stampTime, int monteurLabelId)
		{
			// Returns null when the graph has no Arbeitsende node.
			var node = ZeitmeldungNode.GetArbeitsendeNode();
			if (node is null)
				return null;

			// Not saved here. IsHidden can only be set inside the class, hence after creation.
			var tempZeitmeldung = CreateZeitmeldung(node.LabelId, monteurLabelId, 0, 0, Tools.GetTimestampGuid(), stampTime, DateTime.Now, "Vorläufiges Arbeitsende", node.Meldungsart, false, false, UploadStatus.Uploaded);
			tempZeitmeldung.IsHidden = true;
			
			return tempZeitmeldung;
		}
		
		public static Zeitmeldung CreateZeitmeldung(int zeitmeldungNodeLabelId, int monteurLabelId, int linkedLabelId, int linkedLabelType, int timestampGuid, DateTime stempel, DateTime createdAt = default, string name = null, StampType meldungsart = StampType.BitteWaehlen, bool manuell = false, bool userRemovable = false, UploadStatus uploadStatus = UploadStatus.NotTried)
		{
			// default(DateTime) stands for now.
			if (createdAt == default)
				createdAt = DateTime.Now;
			
			var zeitmeldung = new Zeitmeldung(userRemovable, createdAt, uploadStatus)
			{
				ZeitmeldungNodeLabelId = zeitmeldungNodeLabelId,
				LinkedLabelId = linkedLabelId,
				LinkedLabelType = linkedLabelType,
				TimestampGuid = timestampGuid,
				Stempel = stempel,
				MonteurLabelId = monteurLabelId,
				ErfasserLabelId = monteurLabelId,
				Manuell = manuell,
			};

			// Without a name, UpdateName builds it, which reads the node and LinkedObject from the
			// database.
			if (!string.IsNullOrEmpty(name))
				zeitmeldung.Name = name;
			else
				zeitmeldung.UpdateName();
			
			// BitteWaehlen means the kind is taken from the node. If the node is missing,
			// Meldungsart keeps the enum default.
			if (meldungsart == StampType.BitteWaehlen && zeitmeldungNodeLabelId > 0)
			{
				using var db = new SqliteDB();
				var node = db.ZeitmeldungNodes.FirstOrDefault(n => n.LabelId == zeitmeldungNodeLabelId);
				if (node is not null)
					zeitmeldung.Meldungsart = node.Meldungsart;
			}
			else
				zeitmeldung.Meldungsart = meldungsart;

			return zeitmeldung;
		}

		/// <summary>
		/// Its parameters are named after mapped properties, so EF Core can build loaded rows
		/// through it as well.
		/// </summary>
		private Zeitmeldung(bool userRemovable, DateTime createdAt, UploadStatus uploadStatus)
		{
			UserRemovable = userRemovable;
			CreatedAt = createdAt;
			UploadStatus = uploadStatus;
			// Must come last, since GetRemovableStatus reads UserRemovable, CreatedAt and
			// UploadStatus.
			UpdateRemovableByUser();
		}
	}
}
