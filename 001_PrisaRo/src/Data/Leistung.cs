/*
 * Holds one time booking with its date, times, Arbeitswerte, travel time, team and Zulagen, saves
 * it through SqliteDB and derives the totals and texts shown in lists. Setters raise
 * PropertyChanged; related objects are loaded lazily from their ids and cached until the id
 * changes. Team and Zulagen are stored as strings and mirrored by cached lists that are parsed on
 * demand and written back when edited. GetZeiterfassungModus decides which inputs count, and the
 * duration, total and text members build on it, multiplying by team size where asked.
 */
using PrisaRo.Data.Database;
using PrisaRo.Data.FileSystem;
using PrisaRo.Interfaces;
using PrisaRo.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PrisaRo.Data
{
    /// <summary>
    /// Leistung (Zeitbuchung) zu einem Kundendienstauftrag oder Projekt; mit LabelId > 0 eine Buchung aus Solrira
    /// </summary>
    public class Leistung : ILabelObject, INotifyPropertyChanged
    {
        /// <summary>
        /// GetZeiterfassungModus returns only None, VonBisZeit, Dauer and Arbeitswerte; this class
        /// never produces Normal or Fahrtzeit.
        /// </summary>
        public enum ZeitModus
        {
            None,
            Normal,
            VonBisZeit,
            Dauer,
            Arbeitswerte,
            Fahrzeit
        }

        /// <summary>
        /// Backing fields for the notifying properties below; the attribute excludes them from
        /// mapping, and the public properties carry the columns.
        /// </summary>
        [NotMapped] private DateTime? _Datum;
        [NotMapped] private TimeSpan? _VonZeit;
        [NotMapped] private TimeSpan? _BisZeit;
        [NotMapped] private TimeSpan? _Pause;
        [NotMapped] private TimeSpan? _Dauer;
        [NotMapped] private TimeSpan? _FahrtZeit;
        [NotMapped] private double? _Arbeitswerte;
        [NotMapped] private double? _FahrtZeitArbeitswerte;
        [NotMapped] private TimeSpan? _InRechnungZeit;
        [NotMapped] private string _Arbeitstext;
        [NotMapped] private string _Ort;
        [NotMapped] private double _AnfahrtKm;
        [NotMapped] private int _IsFertig;
        [NotMapped] private int _OhneBerechnung = -1;
        [NotMapped] private bool _IsZusatzarbeit;
        [NotMapped] private int _StundenartLabelId;
        [NotMapped] private int _ArbeitsbereichLabelId;
        [NotMapped] private int _MonteurId;
        /// <summary>
        /// Team and Zulagen start as "", so the split-based parsers see a string on a fresh
        /// instance.
        /// </summary>
        [NotMapped] private string _Team = "";
        [NotMapped] private string _Zulagen = "";
        [NotMapped] private Stundenart _Stundenart;
        [NotMapped] private Arbeitsbereich _Arbeitsbereich;
        [NotMapped] private Personal _Monteur;
        [NotMapped] private List<Personal> _TeamListe;
        [NotMapped] private KDAuftr _Auftrag;
        [NotMapped] private Projekt _Projekt;
        /// <summary>
        /// Parsed from _Zulagen on first access; null means it is rebuilt on the next get.
        /// </summary>
        [NotMapped] private ObservableCollection<ZulageMitMenge> _ZulagenCollection;

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Assigns the value and notifies the property and ZeiterfassungText without comparing old
        /// and new values. Every set therefore notifies, including sets of fields such as Ort that
        /// do not affect the text.
        /// </summary>
        private void Setzen<T>(ref T feld, T wert, [CallerMemberName] string propertyName = "")
        {
            feld = wert;
            NotifyPropertyChanged(propertyName);
            NotifyPropertyChanged(nameof(ZeiterfassungText));
        }

        /// <summary>
        /// 0 means the entry is not saved yet; SaveToDb, HasFotos and Delete all branch on this.
        /// </summary>
        [Key]
        public int Id { get; set; }
        public int LabelId { get; set; }
        public int Guid { get; set; }
        public int KdLfdnr { get; set; }
        public string Auftrnr { get; set; }
        public int ProjektLabelId { get; set; }
        public int BuchungArbeitszeitLabelId { get; set; }
        public int BuchungFahrtzeitLabelId { get; set; }
        public UploadStatus UploadStatus { get; set; }
        public TimeSpan? GebuchteZeit { get; set; }
        public string Buchungshinweis { get; set; }

        public DateTime? Datum { get => _Datum; set => Setzen(ref _Datum, value); }
        public TimeSpan? VonZeit { get => _VonZeit; set => Setzen(ref _VonZeit, value); }
        public TimeSpan? BisZeit { get => _BisZeit; set => Setzen(ref _BisZeit, value); }
        public TimeSpan? Pause { get => _Pause; set => Setzen(ref _Pause, value); }
        public TimeSpan? Dauer { get => _Dauer; set => Setzen(ref _Dauer, value); }
        public TimeSpan? FahrtZeit { get => _FahrtZeit; set => Setzen(ref _FahrtZeit, value); }
        public double? Arbeitswerte { get => _Arbeitswerte; set => Setzen(ref _Arbeitswerte, value); }
        public double? FahrtZeitArbeitswerte { get => _FahrtZeitArbeitswerte; set => Setzen(ref _FahrtZeitArbeitswerte, value); }
        public TimeSpan? InRechnungZeit { get => _InRechnungZeit; set => Setzen(ref _InRechnungZeit, value); }
        public string Arbeitstext { get => _Arbeitstext; set => Setzen(ref _Arbeitstext, value); }
        public string Ort { get => _Ort; set => Setzen(ref _Ort, value); }
        public double AnfahrtKm { get => _AnfahrtKm; set => Setzen(ref _AnfahrtKm, value); }
        public int IsFertig { get => _IsFertig; set => Setzen(ref _IsFertig, value); }
        public int OhneBerechnung { get => _OhneBerechnung; set => Setzen(ref _OhneBerechnung, value); }
        public bool IsZusatzarbeit { get => _IsZusatzarbeit; set => Setzen(ref _IsZusatzarbeit, value); }

        public int StundenartLabelId
        {
            get => _StundenartLabelId;
            // Changing the id drops the cached object, so the next Stundenart get loads the
            // matching row.
            set { _StundenartLabelId = value; _Stundenart = null; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(Stundenart)); }
        }

        public int ArbeitsbereichLabelId
        {
            get => _ArbeitsbereichLabelId;
            set { _ArbeitsbereichLabelId = value; _Arbeitsbereich = null; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(Arbeitsbereich)); }
        }

        public int MonteurId
        {
            get => _MonteurId;
            set { _MonteurId = value; _Monteur = null; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(Monteur)); }
        }

        /// <summary>
        /// LabelIds der Team-Monteure, durch Komma getrennt
        /// </summary>
        public string Team
        {
            get => _Team;
            // Null is stored as "", and the cached list is discarded so TeamListe parses the new
            // string on the next get.
            set { _Team = value ?? ""; _TeamListe = null; NotifyPropertyChanged(nameof(TeamListe)); NotifyPropertyChanged(nameof(TeamNamenString)); }
        }

        /// <summary>
        /// Zulagen als "LabelId;Menge" durch "|" getrennt (Menge invariant)
        /// </summary>
        public string Zulagen
        {
            get => _Zulagen;
            // Drops the cached collection so ZulagenCollection parses the new string on the next
            // access; this setter raises no notification.
            set { _Zulagen = value ?? ""; _ZulagenCollection = null; }
        }

        [NotMapped]
        public Stundenart Stundenart
        {
            get
            {
                // The lookup runs only when nothing is cached and the id is positive; id 0 gives
                // null without a database call. If the lookup finds nothing the cache stays null,
                // so the next get queries again.
                if (_Stundenart == null && _StundenartLabelId > 0)
                    _Stundenart = Stundenart.GetFromDbByLabelId(_StundenartLabelId);
                return _Stundenart;
            }
            set
            {
                _Stundenart = value;
                // Assigning null sets the id to 0, which the getter treats as none.
                _StundenartLabelId = value?.LabelId ?? 0;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(StundenartLabelId));
            }
        }

        [NotMapped]
        public Arbeitsbereich Arbeitsbereich
        {
            get
            {
                if (_Arbeitsbereich == null && _ArbeitsbereichLabelId > 0)
                    _Arbeitsbereich = Arbeitsbereich.GetFromDbByLabelId(_ArbeitsbereichLabelId);
                return _Arbeitsbereich;
            }
            set
            {
                _Arbeitsbereich = value;
                _ArbeitsbereichLabelId = value?.LabelId ?? 0;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(ArbeitsbereichLabelId));
            }
        }

        [NotMapped]
        public Personal Monteur
        {
            get
            {
                // Same lazy pattern as Stundenart, using Personal.GetPersonalByLabelId.
                if (_Monteur == null && _MonteurId > 0)
                    _Monteur = Personal.GetPersonalByLabelId(_MonteurId);
                return _Monteur;
            }
            set
            {
                _Monteur = value;
                _MonteurId = value?.LabelId ?? 0;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(MonteurId));
                NotifyPropertyChanged(nameof(TeamNamenString));
            }
        }

        /// <summary>
        /// Parses Team on every access: "12,,7" gives [12, 7]. Empty parts are dropped, and parts
        /// that Tools.Obj2Int turns into 0 or less are discarded.
        /// </summary>
        [NotMapped]
        public List<int> TeamLabelIds => (_Team ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => Tools.Obj2Int(t)).Where(t => t > 0).ToList();

        /// <summary>
        /// Monteure einer Teamleistung; leer, wenn die Leistung keine Teamleistung ist
        /// </summary>
        [NotMapped]
        public List<Personal> TeamListe
        {
            get
            {
                if (_TeamListe == null)
                    _TeamListe = TeamLabelIds.Select(id => Personal.GetPersonalByLabelId(id) ?? new Personal { LabelId = id }).ToList();
                return _TeamListe;
            }
            set
            {
                _TeamListe = value ?? new List<Personal>();
                // Writes _Team directly because the Team setter would discard the list just
                // assigned. Null becomes an empty team and Team "".
                _Team = string.Join(",", _TeamListe.Select(p => p.LabelId));
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(Team));
                NotifyPropertyChanged(nameof(TeamNamenString));
            }
        }

        [NotMapped]
        public string TeamNamenString => string.Join(", ", TeamListe.Select(p => p.Name));

        [NotMapped]
        public ObservableCollection<ZulageMitMenge> ZulagenCollection
        {
            get
            {
                // Built once per cache lifetime; the Zulagen setter and Copy reset it to null.
                if (_ZulagenCollection == null)
                {
                    _ZulagenCollection = new ObservableCollection<ZulageMitMenge>();
                    // Each "|" part is "LabelId;Menge": "5;2.5|8" gives Zulage 5 with Menge 2.5
                    // and Zulage 8 with Menge 1. Menge is read with the invariant culture, the
                    // same culture the handler below uses to write it.
                    foreach (var teil in (_Zulagen ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var werte = teil.Split(';');
                        var zulage = Zulage.GetFromDb(Tools.Obj2Int(werte[0]));
                        // Parts whose Zulage is not found are skipped, and they are dropped from
                        // _Zulagen the next time the collection changes and the string is
                        // rewritten.
                        if (zulage != null)
                            _ZulagenCollection.Add(new ZulageMitMenge { Zulage = zulage, Menge = werte.Length > 1 ? double.Parse(werte[1], CultureInfo.InvariantCulture) : 1 });
                    }
                    // Attached after the initial fill, so loading does not rewrite _Zulagen. After
                    // that, every add, remove, replace, move or reset regenerates the string;
                    // editing Menge on an item already in the list raises no collection event.
                    _ZulagenCollection.CollectionChanged += (s, e) =>
                    {
                        // Writes _Zulagen directly because the Zulagen setter would null the
                        // collection being edited.
                        _Zulagen = string.Join("|", _ZulagenCollection.Where(z => z.Zulage != null)
                            .Select(z => z.Zulage.LabelId + ";" + z.Menge.ToString(CultureInfo.InvariantCulture)));
                        NotifyPropertyChanged(nameof(ZulagenCollection));
                    };
                }
                return _ZulagenCollection;
            }
        }

        [NotMapped]
        public KDAuftr Auftrag
        {
            get
            {
                // Lazy load keyed by KdLfdnr, following the same rules as the other lookups.
                if (_Auftrag == null && KdLfdnr > 0)
                    _Auftrag = KDAuftr.GetFromDb(KdLfdnr);
                return _Auftrag;
            }
            set
            {
                _Auftrag = value;
                // The Auftrag's LabelId becomes KdLfdnr. Auftrnr is copied only for a non-null
                // value, so clearing the Auftrag keeps the previous Auftrnr.
                KdLfdnr = value?.LabelId ?? 0;
                if (value != null)
                    Auftrnr = value.Auftrnr;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Mandant des Auftrags bzw. Projekts der Leistung
        /// </summary>
        [NotMapped]
        public Mandant Mandant => Auftrag?.Mandant ?? Projekt?.Mandant;

        [NotMapped]
        public Projekt Projekt
        {
            get
            {
                // Lazy load keyed by ProjektLabelId; the setter keeps the id in step with the
                // object.
                if (_Projekt == null && ProjektLabelId > 0)
                    _Projekt = Projekt.GetFromDb(ProjektLabelId);
                return _Projekt;
            }
            set
            {
                _Projekt = value;
                ProjektLabelId = value?.LabelId ?? 0;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Kurztext der erfassten Zeit für Listen
        /// </summary>
        [NotMapped]
        public string ZeiterfassungText
        {
            get
            {
                // Formats according to the mode: VonZeit 07:30, BisZeit 16:00 and Pause 0:30 give
                // "07:30 - 16:00" followed by the Pause part formatted by Tools. A missing end
                // shows as an empty side.
                switch (GetZeiterfassungModus())
                {
                    case ZeitModus.VonBisZeit:
                        return (VonZeit?.ToString(@"hh\:mm") ?? "") + " - " + (BisZeit?.ToString(@"hh\:mm") ?? "")
                            + (Pause > TimeSpan.Zero ? " (Pause " + Tools.ToStundenMinutenString(Pause.Value) + ")" : "");
                    case ZeitModus.Dauer:
                        return Tools.ToStundenMinutenString(Dauer ?? TimeSpan.Zero);
                    case ZeitModus.Arbeitswerte:
                        return Tools.ZeitToString(TimeSpan.Zero, Arbeitswerte ?? 0, true);
                    // Mode None falls back to GebuchteZeit, or "" when that is null as well.
                    default:
                        return GebuchteZeit != null ? Tools.ToStundenMinutenString(GebuchteZeit.Value) : "";
                }
            }
        }

        public ZeitModus GetZeiterfassungModus()
        {
            // Checks in a fixed priority: any Arbeitswerte value beats Von/Bis/Pause, which beat
            // Dauer/FahrtZeit. VonZeit together with FahrtZeitArbeitswerte yields Arbeitswerte, so
            // the Von/Bis times are ignored for the text and the duration.
            if (Arbeitswerte != null || FahrtZeitArbeitswerte != null)
                return ZeitModus.Arbeitswerte;
            // Pause alone is enough to select this mode.
            if (VonZeit != null || BisZeit != null || Pause != null)
                return ZeitModus.VonBisZeit;
            // FahrtZeit alone selects Dauer mode, in which GetCalculatedDauer returns Dauer even
            // if Dauer is null.
            if (Dauer != null || FahrtZeit != null)
                return ZeitModus.Dauer;
            return ZeitModus.None;
        }

        /// <summary>
        /// Arbeitszeit ohne Fahrtzeit: Von-Bis abzüglich Pause, die Dauer oder die umgerechneten Arbeitswerte
        /// </summary>
        public TimeSpan? GetCalculatedDauer()
        {
            switch (GetZeiterfassungModus())
            {
                case ZeitModus.VonBisZeit:
                    // The mode can be VonBisZeit with only one end or only Pause set; the work
                    // time is then unknown.
                    if (VonZeit == null || BisZeit == null)
                        return null;
                    var dauer = BisZeit.Value - VonZeit.Value;
                    // Bis before Von counts as crossing midnight: Von 22:00 and Bis 06:00 give
                    // -16h + 24h = 8h, and Pause 0:30 leaves 7:30.
                    if (dauer < TimeSpan.Zero)
                        dauer += TimeSpan.FromDays(1);
                    return dauer - (Pause ?? TimeSpan.Zero);
                case ZeitModus.Dauer:
                    return Dauer;
                case ZeitModus.Arbeitswerte:
                    // This mode can come from FahrtZeitArbeitswerte alone; Arbeitswerte is then
                    // null and so is the result. The result is also null when no conversion is
                    // available.
                    var umrechnung = ArbeitswertUmrechnung.GetArbeitswertUmrechnung();
                    return Arbeitswerte != null && umrechnung != null ? umrechnung.GetTimeSpanFromArbeitswerte(Arbeitswerte.Value) : (TimeSpan?)null;
                default:
                    return null;
            }
        }

        private TimeSpan GetFahrtzeit()
        {
            // FahrtZeit takes precedence over FahrtZeitArbeitswerte. The ErfasseFahrtzeit
            // overloads keep only one of the two set, and no travel time counts as zero.
            if (FahrtZeit != null)
                return FahrtZeit.Value;
            var umrechnung = ArbeitswertUmrechnung.GetArbeitswertUmrechnung();
            return FahrtZeitArbeitswerte != null && umrechnung != null ? umrechnung.GetTimeSpanFromArbeitswerte(FahrtZeitArbeitswerte.Value) : TimeSpan.Zero;
        }

        /// <summary>
        /// At least 1, so an entry without a team counts its single Monteur. The first access loads
        /// TeamListe from the database.
        /// </summary>
        private int AnzahlMonteure => Math.Max(1, TeamListe.Count);

        /// <summary>
        /// Multiplies by head count: 2:00 with a team of three gives 6:00.
        /// </summary>
        private TimeSpan FuerTeam(TimeSpan zeit) => TimeSpan.FromTicks(zeit.Ticks * AnzahlMonteure);

        /// <summary>
        /// Erfasste Zeit je Monteur oder (fuerTeam) des ganzen Teams
        /// </summary>
        public TimeSpan GetEffektiveLeistungszeit(bool fuerTeam, bool includeFahrtzeit, bool includeArbeitszeit)
        {
            var zeit = TimeSpan.Zero;
            // A missing work time counts as zero, so the flags only choose which parts are added
            // before the optional team multiplication.
            if (includeArbeitszeit)
                zeit += GetCalculatedDauer() ?? TimeSpan.Zero;
            if (includeFahrtzeit)
                zeit += GetFahrtzeit();
            return fuerTeam ? FuerTeam(zeit) : zeit;
        }

        /// <summary>
        /// Erfasste Zeit und Arbeitswerte je Monteur oder des Teams; Arbeitswerte werden aus Zeiten umgerechnet, wenn die Dauer einer Arbeitseinheit bekannt ist
        /// </summary>
        public (TimeSpan zeit, double arbeitswerte) GetEffektiveLeistungszeiten(bool fuerTeam, bool includeFahrtzeit, bool includeArbeitszeit, bool arbeitswerteRunden)
        {
            // The rounding choice affects only Arbeitswerte that are converted from times;
            // recorded values are used unchanged.
            var umrechnung = ArbeitswertUmrechnung.GetArbeitswertUmrechnung(arbeitswerteRunden ? ArbeitswertUmrechnung.RoundBehavior.Always : ArbeitswertUmrechnung.RoundBehavior.Never);
            double arbeitswerte = 0;
            if (includeArbeitszeit)
                arbeitswerte += Arbeitswerte ?? (umrechnung != null ? umrechnung.GetArbeitswerteFromTimeSpan(GetCalculatedDauer() ?? TimeSpan.Zero) : 0);
            if (includeFahrtzeit)
                arbeitswerte += FahrtZeitArbeitswerte ?? (umrechnung != null ? umrechnung.GetArbeitswerteFromTimeSpan(FahrtZeit ?? TimeSpan.Zero) : 0);
            // The time comes from GetEffektiveLeistungszeit with the same flags; Arbeitswerte are
            // multiplied by AnzahlMonteure only for fuerTeam.
            return (GetEffektiveLeistungszeit(fuerTeam, includeFahrtzeit, includeArbeitszeit), fuerTeam ? arbeitswerte * AnzahlMonteure : arbeitswerte);
        }

        public string ErfassteDauerToString(TimeSpan dauer, double arbeitswerte)
        {
            // Arbeitswerte are shown when the global feature is set or when this entry itself was
            // recorded in Arbeitswerte.
            return Tools.ZeitToString(dauer, arbeitswerte, Feature.GlobalFeatures.ArbeitswerteAnzeigen.IsSet() || GetZeiterfassungModus() == ZeitModus.Arbeitswerte);
        }

        /// <summary>
        /// Arbeitszeit, Fahrtzeit und Zulagen aller Monteure der Leistung für Listen; leer, wenn nichts erfasst ist
        /// </summary>
        [NotMapped]
        public string ArbeitszeitAllerMonteureText => ShowInRechnungZeit ? ErfassteDauerToString(FuerTeam(InRechnungZeit.Value), 0) : ZeitAllerMonteureText(false, true);

        /// <summary>
        /// Travel time only, totalled over the whole team.
        /// </summary>
        [NotMapped]
        public string FahrtzeitAllerMonteureText => ZeitAllerMonteureText(true, false);

        /// <summary>
        /// One line per Zulage, with Menge multiplied by team size (Menge 2 with three Monteure
        /// shows 6), then the unit and the text. Zulagen that are not on the invoice are included.
        /// </summary>
        [NotMapped]
        public string ZulagenAllerMonteureText => string.Join(Environment.NewLine, GetZulagenMitMengen(false).Select(z => z.Item2 * AnzahlMonteure + " " + z.Item1.LME + " " + z.Item1.AnzeigeText));

        private string ZeitAllerMonteureText(bool includeFahrtzeit, bool includeArbeitszeit)
        {
            // Team totals without rounding of converted Arbeitswerte.
            var (zeit, arbeitswerte) = GetEffektiveLeistungszeiten(true, includeFahrtzeit, includeArbeitszeit, false);
            // Empty when both time and Arbeitswerte are zero, so rows with nothing recorded show
            // nothing.
            return zeit > TimeSpan.Zero || arbeitswerte > 0 ? ErfassteDauerToString(zeit, arbeitswerte) : "";
        }

        /// <summary>
        /// Die Liste zeigt statt der Arbeitszeit die Stunden für den Kunden, wenn Solrira sie erfassen lässt und sie erfasst sind
        /// </summary>
        [NotMapped]
        public bool ShowInRechnungZeit => InRechnungZeit != null && Tools.Obj2Int(Einstellung.Lesen(Einstellung.Keys.LeistungShowInRechnungZeit)) > 0;

        /// <summary>
        /// Any status other than Uploaded or Failed gives "".
        /// </summary>
        [NotMapped]
        public string StatusText => UploadStatus == UploadStatus.Uploaded ? "hochgeladen" : UploadStatus == UploadStatus.Failed ? "Hochladen fehlgeschlagen" : "";

        /// <summary>
        /// Reads the colour by key from the running application's resources, so Application.Current
        /// must exist and define both keys.
        /// </summary>
        [NotMapped]
        public Xamarin.Forms.Color StatusTextColor => (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources[UploadStatus == UploadStatus.Failed ? "TextColorRed" : "TextColorDefault"];

        /// <summary>
        /// Each overload sets one form of the travel time and clears the other, so GetFahrtzeit and
        /// the Arbeitswerte totals never see both.
        /// </summary>
        public void ErfasseFahrtzeit(TimeSpan? fahrtzeit)
        {
            FahrtZeit = fahrtzeit;
            FahrtZeitArbeitswerte = null;
        }

        public void ErfasseFahrtzeit(double? fahrtzeitArbeitswerte)
        {
            FahrtZeitArbeitswerte = fahrtzeitArbeitswerte;
            FahrtZeit = null;
        }

        /// <summary>
        /// Zulagen mit Mengen; nurInRechnung lässt Zulagen weg, die nicht in die Rechnung gehen
        /// </summary>
        public List<(Zulage, double)> GetZulagenMitMengen(bool nurInRechnung)
        {
            // nurInRechnung keeps only Zulagen whose InRechnung is not 0; items without a Zulage
            // are always skipped.
            return ZulagenCollection.Where(z => z.Zulage != null && (!nurInRechnung || z.Zulage.InRechnung != 0))
                .Select(z => (z.Zulage, z.Menge)).ToList();
        }

        public bool HasFotos()
        {
            // An unsaved entry cannot be referenced by LeistungId, so no query is made.
            if (Id == 0)
                return false;
            using (var db = new SqliteDB())
            {
                return db.LocalFiles.Any(f => f.LeistungId == Id && f.Type == Enums.MediaFileType.Image);
            }
        }

        public Leistung Copy()
        {
            // Shallow copy: lazily loaded objects are shared, and Id is kept, so saving the copy
            // updates the same row. Removing the subscribers keeps them from hearing the copy's
            // changes.
            var kopie = (Leistung)MemberwiseClone();
            kopie.PropertyChanged = null;
            // The original collection's handler writes into the original's _Zulagen. Resetting
            // makes the copy parse its own collection from the copied string, and the team list is
            // reset the same way.
            kopie._ZulagenCollection = null;
            kopie._TeamListe = null;
            return kopie;
        }

        public void SaveToDb()
        {
            using (var db = new SqliteDB())
            {
                // Opens and disposes a context around the overload below.
                SaveToDb(db);
            }
        }

        public void SaveToDb(SqliteDB db)
        {
            // Id 0 adds a new row. Otherwise Update marks the whole entity modified, so every
            // mapped column is written.
            if (Id == 0)
                db.Leistungen.Add(this);
            else
                db.Leistungen.Update(this);
            db.SaveChanges();
        }

        /// <summary>
        /// Löscht die Leistung und ihre Fotos
        /// </summary>
        public void Delete()
        {
            using (var db = new SqliteDB())
            {
                // An unsaved entry removes nothing, and SaveChanges then has nothing to commit.
                if (Id > 0)
                {
                    // Each photo file is deleted from the file system before its row is removed;
                    // all row removals are committed together.
                    foreach (var foto in db.LocalFiles.Where(f => f.LeistungId == Id).ToList())
                    {
                        foto.DeleteFileFromFileSystem();
                        db.LocalFiles.Remove(foto);
                    }
                    // Removes the instance loaded by Id in this context rather than this object.
                    var vorhanden = db.Leistungen.FirstOrDefault(l => l.Id == Id);
                    if (vorhanden != null)
                        db.Leistungen.Remove(vorhanden);
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Entfernt hochgeladene Projektleistungen von vor heute samt Fotos
        /// </summary>
        public static void RemoveOldUploadedProjectServices()
        {
            // The cutoff is midnight today, so entries dated today remain.
            var heute = DateTime.Today;
            List<Leistung> alte;
            using (var db = new SqliteDB())
            {
                // LabelId 0 and KdLfdnr 0 with a positive ProjektLabelId select entries with a
                // Projekt but no Solrira LabelId and no Auftrag. Only uploaded entries dated
                // before today qualify, so pending and failed uploads stay.
                alte = db.Leistungen.Where(l => l.LabelId == 0 && l.KdLfdnr == 0 && l.ProjektLabelId > 0
                    && l.UploadStatus == UploadStatus.Uploaded && l.Datum < heute).ToList();
            }
            // The list is loaded and the context closed first; each Delete opens its own context
            // and also removes the entry's photos.
            foreach (var leistung in alte)
                leistung.Delete();
        }

        /// <summary>
        /// The values Equals compares, in the same order on both sides. Auftrnr, GebuchteZeit and
        /// the two Buchung label ids are not included, so differences in them do not count as a
        /// change.
        /// </summary>
        private object[] Werte() => new object[]
        {
            Id, LabelId, Guid, KdLfdnr, ProjektLabelId, Datum, VonZeit, BisZeit, Pause, Dauer, FahrtZeit, Arbeitswerte,
            FahrtZeitArbeitswerte, InRechnungZeit, Arbeitstext, Ort, AnfahrtKm, IsFertig, OhneBerechnung, IsZusatzarbeit,
            StundenartLabelId, ArbeitsbereichLabelId, MonteurId, Team, Zulagen, UploadStatus, Buchungshinweis
        };

        /// <summary>
        /// Gleich, wenn alle gespeicherten Werte gleich sind (zum Erkennen von Änderungen)
        /// </summary>
        public override bool Equals(object obj)
        {
            // SequenceEqual compares the boxed values one by one with Equals, so two nulls match
            // and equal numbers of the same type match.
            return obj is Leistung andere && Werte().SequenceEqual(andere.Werte());
        }

        public override int GetHashCode()
        {
            // Uses only Id, which equal entries always share because Id is part of Werte.
            return Id.GetHashCode();
        }
    }
}
