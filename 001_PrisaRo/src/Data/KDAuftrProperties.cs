/*
 * Holds the bindable state of one customer order that EF Core stores in SQLite through SqliteDB's
 * KDAuftraege set. Each setter raises PropertyChanged so Xamarin.Forms bindings refresh. Linked
 * records such as addresses, staff, project, status and signatures are kept as an integer key
 * column plus a cached object; the getter loads that object through a static lookup when nothing
 * is cached, and the setter writes the key from the object. Derived values such as IsSealed,
 * Einsatzort and Terminanzeige are recomputed on each read, and the setters of their inputs raise
 * extra notifications by name. The appointment window is stored as separate year, month, week,
 * from, to and duration fields, which are assembled into or split out of a CalendarInterval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json;
using System.Reflection;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PrisaRo.Interfaces;
using Xamarin.Forms;
using PrisaRo.Models;
using PrisaRo.Data.Database;
using PrisaRo.Enums;
using Xamarin.Essentials;

namespace PrisaRo.Data
{
    /// <summary>
    /// This class is an MVVM ViewModel. 
    /// It uses Entity Framework Core (EF Core) for database communication and supports DataBinding to property changes (thanks to INotifyPropertyChanged).
    /// Properties of this class are data binding safe (database communication optimized).
    /// </summary>
    public class KDAuftrProperties : INotifyPropertyChanged, ILabelObject
    {
        /// <summary>
        /// Bindings subscribe here; every setter in this class raises it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// When a setter calls this with no argument, CallerMemberName fills in that setter's
        /// property name. Callers pass a name explicitly only for dependent computed properties.
        /// Without subscribers the null-conditional call does nothing.
        /// </summary>
        public virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Reflects over every public property of the runtime type, including those of derived
        /// classes, and raises a change for each. Bound views then re-read everything, which can
        /// run the lazy database lookups in the getters below.
        /// </summary>
        private void NotifyAll()
        {
            var type = this.GetType();
            var properties = type.GetProperties();
            foreach (var prop in properties)
            {
                NotifyPropertyChanged(prop.Name);
            }
        }


        [NotMapped]
        int _Id; //be named Id for referential integrity with the database
        /// <summary>
        /// EF Core primary key. The setter notifies even when the value is unchanged.
        /// </summary>
        [Key]
        public int Id
        {
            get { return _Id; }
            set
            {
                _Id = value;
                NotifyPropertyChanged();
            }
        }


        /// <summary>
        /// LabelId is the identifier the static helpers and derived values work with: GetFromDb and
        /// MigrateUploadStatus filter on it, IsFollowUpOrder compares against it, and Leistungen
        /// passes it to its query.
        /// </summary>
        [NotMapped]
        int _LabelId;
        //Do not use a database foreign key on _LabelId; labelId exists as an informative data field only and allows us to directly finish the payload XML processing in order to identify this database entity's designated LabelId.
        public int LabelId
        {
            get { return _LabelId; }
            set
            {
                _LabelId = value;
                NotifyPropertyChanged();
            }
        }


        /// <summary>
        /// Key of the linked EntityBackup; 0 means none. It is a plain auto-property, so changing
        /// it directly raises no notification and does not refresh the cached object below.
        /// </summary>
        public int EntityBackupId { get; set; }

        [NotMapped]
        EntityBackup _EntityBackup;
        [NotMapped]
        public EntityBackup EntityBackup
        {
            // Loads at most once while a value is cached, and only for a nonzero key. The lookup
            // is given this object rather than the key. If it returns null, every later read tries
            // again.
            get
            {
                if (_EntityBackup == null && EntityBackupId != 0)
                {
                    //no need to use NotifyPropertyChanged here, as the underlying property of EntityBackupId hasn't changed
                    _EntityBackup = EntityBackup.GetEntityBackupByLabelObject(this);
                }

                return _EntityBackup;
            }
            // Keeps key and cache in step: null clears EntityBackupId to 0, otherwise the object's
            // Id is stored.
            protected set
            {
                EntityBackupId = value != null ? value.Id : 0;
                _EntityBackup = value;
                NotifyPropertyChanged();
            }
        }



        /// <summary>
        /// Not a column. Only this class or a derived class can change it.
        /// </summary>
        [NotMapped]
        public bool IsUpdating
        {
            get;
            protected set;
        }

        [NotMapped]
        int _Aktiv;
        public int Aktiv
        {
            get { return _Aktiv; }
            set
            {
                _Aktiv = value;
                NotifyPropertyChanged();
            }
        }



        /// <summary>
        /// Plain auto-property: changing it raises no PropertyChanged, so bound views do not
        /// refresh on their own.
        /// </summary>
        public bool IsOrderEntryIncomplete { get; set; }//Will be true for orders, which will not be completed by the sender, but rather by an app-user. Thus, the upload status of such an order needs to be set to Done when the user completes the order on this device.


        [NotMapped]
        OrderUploadStatus _OrderUploadStatus;
        /// <summary>
        /// Use to control display of upload icon 
        /// </summary>
        public OrderUploadStatus UploadStatus
        {
            get { return _OrderUploadStatus; }
            // IsUploadStatusOutstanding is computed from this value, so it must be announced as
            // well or a bound upload icon would keep its old state.
            set
            {
                _OrderUploadStatus = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged("IsUploadStatusOutstanding");
            }
        }

        /// <summary>
        /// True only for Outstanding; any other status gives false.
        /// </summary>
        [NotMapped]
        public bool IsUploadStatusOutstanding
        {
            get
            {
                return UploadStatus == OrderUploadStatus.Outstanding;
            }
        }



        /// <summary>
        /// An order counts as sealed when any of three conditions holds: a customer signature
        /// exists, the status number is at or above Statusnummern.Erledigt, or IsHochladbar is
        /// exactly 1. Example: no signature, status below Erledigt and IsHochladbar 0 gives false;
        /// changing only IsHochladbar to 1 gives true. Reading UnterschriftKunde can trigger a
        /// database lookup. The setters of Statusnummer, IsHochladbar and UnterschriftKunde
        /// announce "IsSealed" for this reason.
        /// </summary>
        [NotMapped]
        public bool IsSealed
        {
            get
            {
                return UnterschriftKunde != null || Statusnummer >= Statusnummern.Erledigt || IsHochladbar == 1;
            }
        }


        [NotMapped]
        string _Auftrnr;
        public string Auftrnr
        {
            get { return _Auftrnr; }
            set
            {
                _Auftrnr = value;
                NotifyPropertyChanged();
            }
        }




        /// <summary>
        /// Key of the linked Mandant; 0 when none is set. Plain auto-property without notification.
        /// </summary>
        public int MandantNummer { get; set; } //foreign key (Mandant)

        [NotMapped]
        Mandant _Mandant;
        [NotMapped]
        public Mandant Mandant
        {
            get
            {
                // Unlike most lazy getters here, this one loads only for a positive number. Once
                // cached, the object is returned as is. Assigning MandantNummer directly does not
                // reload it, so assign Mandant to change both.
                if (_Mandant == null && MandantNummer > 0)
                {
                    //no need to use NotifyPropertyChanged here, as the underlying property of MandantNummer hasn't changed
                    _Mandant = Mandant.GetFromDbByNummer(MandantNummer);
                }
                return _Mandant;
            }
            set
            {
                // A null Mandant stores 0 as the number; otherwise the object's Nummer is stored.
                MandantNummer = value != null ? value.Nummer : 0;
                _Mandant = value;
                NotifyPropertyChanged();
            }
        }



        [NotMapped]
        DateTime _Auftragsdatum;
        public DateTime Auftragsdatum
        {
            get { return _Auftragsdatum; }
            set
            {
                _Auftragsdatum = value;
                NotifyPropertyChanged();
            }
        }




        [NotMapped]
        string _Hauptauftrag;
        public string Hauptauftrag
        {
            get { return _Hauptauftrag; }
            set
            {
                _Hauptauftrag = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        string _Folgeauftrag;
        public string Folgeauftrag
        {
            get { return _Folgeauftrag; }
            set
            {
                _Folgeauftrag = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// LabelId of the main order; 0 means this order has no main order.
        /// </summary>
        public int MainOrderLabelId { get; set; }

        public string MainOrderNumber { get; set; }

        /// <summary>
        /// Returns false when there is no main order (0) or when the main order is this order
        /// itself. Example: MainOrderLabelId 17 with LabelId 17 gives false, and 17 with LabelId 42
        /// gives true.
        /// </summary>
        [NotMapped]
        public bool IsFollowUpOrder
        {
            get
            {
                if (MainOrderLabelId == 0)
                {
                    return false;
                }
                if (MainOrderLabelId == this.LabelId)
                {
                    return false;
                }
                return true;
            }
        }


        /// <summary>
        /// Key of the linked Projekt; 0 means none.
        /// </summary>
        public int ProjektLabelId { get; set; }

        [NotMapped]
        Projekt _Projekt;
        [NotMapped]
        public Projekt Projekt
        {
            get
            {
                // Loads once for a nonzero key and keeps the object. Changing ProjektLabelId
                // directly does not replace the cached object.
                if (_Projekt == null && ProjektLabelId != 0)
                {
                    //no need to use NotifyPropertyChanged here, as the underlying property of ProjektLabelId hasn't changed
                    _Projekt = Projekt.GetFromDb(ProjektLabelId);
                }
                return _Projekt;
            }
            set
            {
                // Stores the project's LabelId, not its Id, as the key; null stores 0.
                ProjektLabelId = value != null ? value.LabelId : 0;
                _Projekt = value;
                NotifyPropertyChanged();
            }
        }




        /// <summary>
        /// Key of the main technician; 0 means none.
        /// </summary>
        public int MonteurLabelId { get; set; }

        [NotMapped]
        Personal _Monteur;
        [NotMapped]
        public Personal Monteur
        {
            get
            {
                // Loads the technician once for a nonzero key. A null result is not cached, so the
                // lookup repeats on each read.
                if (_Monteur == null && MonteurLabelId != 0)
                {
                    //no need to use NotifyPropertyChanged here, as the underlying property of MonteurLabelId hasn't changed
                    _Monteur = Personal.GetPersonalByLabelId(MonteurLabelId);
                }
                return _Monteur;
            }
            set
            {
                MonteurLabelId = value != null ? value.LabelId : 0;
                _Monteur = value;
                NotifyPropertyChanged();
            }
        }




        /// <summary>
        /// Comma-separated LabelIds of further technicians. The protected setter is the only route
        /// that refreshes the parsed list and the name string.
        /// </summary>
        [NotMapped]
        string _WeitereMonteureLabelIdsString;
        public string WeitereMonteureLabelIdsString
        {
            get { return _WeitereMonteureLabelIdsString; }
            protected set
            {
                // The backing field must be assigned before parsing, because
                // GetWeitereMonteureLabelIds reads this property. Reversing the two lines would
                // parse the previous value.
                _WeitereMonteureLabelIdsString = value;
                WeitereMonteureLabelIds = GetWeitereMonteureLabelIds();
                // Two notifications are raised: one for this string and one for
                // WeitereMonteureString, which derives its text from it. The list notifies itself
                // through its own setter.
                NotifyPropertyChanged();
                NotifyPropertyChanged("WeitereMonteureString");
            }
        }


        [NotMapped]
        List<int> _WeitereMonteureLabelIds;
        [NotMapped]
        public List<int> WeitereMonteureLabelIds
        {
            get
            {
                // Parsed on first read and cached. Afterwards only the string setter replaces it.
                if (_WeitereMonteureLabelIds == null)
                {
                    _WeitereMonteureLabelIds = GetWeitereMonteureLabelIds();
                }
                return _WeitereMonteureLabelIds;
            }
            private set
            {
                _WeitereMonteureLabelIds = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Splits the string on commas and keeps each part that Int32.TryParse accepts; other parts
        /// are skipped silently. Default integer parsing allows surrounding spaces, so "12,
        /// 7,x,,30" yields 12, 7 and 30. A null or empty string yields an empty list, never null.
        /// </summary>
        List<int> GetWeitereMonteureLabelIds()
        {
            List<int> returnlist = new List<int>();
            if (String.IsNullOrEmpty(WeitereMonteureLabelIdsString)) return returnlist;
            string[] monteurelabelids = WeitereMonteureLabelIdsString.Split(',');
            if (monteurelabelids.Length == 0) return returnlist;

            foreach (string monteurelabelid in monteurelabelids)
            {
                int intlabelid;
                if (Int32.TryParse(monteurelabelid, out intlabelid))
                {
                    returnlist.Add(intlabelid);
                }
            }
            return returnlist;
        }

        [NotMapped]
        string _Beteiligte;
        public string Beteiligte
        {
            get { return _Beteiligte; }
            set
            {
                _Beteiligte = value;
                NotifyPropertyChanged();
            }
        }


        /// <summary>
        /// Builds a display string of the further technicians' names joined by ", ". It uses the
        /// same parsing rules as GetWeitereMonteureLabelIds. Unparsable IDs and IDs with no
        /// matching Personal are left out, so "3,9" with no person 9 gives only person 3's name.
        /// </summary>
        [NotMapped]
        public string WeitereMonteureString
        {
            get
            {
                string returnstring = "";
                if (String.IsNullOrEmpty(WeitereMonteureLabelIdsString)) return returnstring;
                string[] monteurelabelids = WeitereMonteureLabelIdsString.Split(',');
                if (monteurelabelids.Length == 0) return returnstring;

                foreach (string monteurelabelid in monteurelabelids)
                {
                    int intlabelid;
                    if (!Int32.TryParse(monteurelabelid, out intlabelid)) continue;

                    // Nothing is cached here: every read runs one lookup per listed ID.
                    Personal helpperso = Personal.GetPersonalByLabelId(intlabelid);
                    if (helpperso == null) continue;

                    returnstring += helpperso.Name + ", ";
                }

                //remove the trailing ", "
                if (returnstring.Length >= 2) returnstring = returnstring.Substring(0, returnstring.Length - 2);

                return returnstring;
            }
        }





        int _AdrBauLabelId;
        /// <summary>
        /// The setter does not clear the cached AdrBau or announce Einsatzort. Assign AdrBau
        /// instead when the displayed address must follow.
        /// </summary>
        public int AdrBauLabelId
        {
            get { return _AdrBauLabelId; }
            set
            {
                _AdrBauLabelId = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        Adresse _AdrBau;
        [NotMapped]
        public Adresse AdrBau
        {
            get
            {
                if (_AdrBau == null && AdrBauLabelId != 0)
                {
                    //no need to use NotifyPropertyChanged here, as the underlying property of AdrBauLabelId hasn't changed
                    _AdrBau = Adresse.GetFromDb(AdrBauLabelId);
                }
                return _AdrBau;
            }
            set
            {
                // Stores the address's LabelId as the key, or 0 for null. The extra notification
                // refreshes Einsatzort, which is built from this address.
                AdrBauLabelId = value != null ? value.LabelId : 0;
                _AdrBau = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged("Einsatzort");
            }
        }

        /// <summary>
        /// Mapped string column stored exactly as given. Changing it raises no notification.
        /// </summary>
        public string CallOutAddressJsonString { get; set; }

        /// <summary>
        /// Joins the trimmed building-address parts in this order: Anrede, Name, Name2, Strasse,
        /// PlzOrt. Empty or null parts are skipped. A space separates Anrede from Name; ", " goes
        /// before every later part once text exists. Example: Anrede "A", Name "N", empty Name2,
        /// Strasse "S", PlzOrt "P" gives "A N, S, P". With only Anrede "A" and Name2 "X" the result
        /// is "A, X". Without an address the result is "".
        /// </summary>
        [NotMapped]
        public string Einsatzort
        {
            get
            {
                //special function for constructing a string with a header of the building address, to display it to the user

                if (AdrBau == null) return "";

                string retval = "";
                // Holds the separator for the next part. It stays empty until some text has been
                // written, so the result never starts with a separator.
                string konjunktion = "";//first ', ', then ' '

                string helperstring = AdrBau.Anrede != null ? AdrBau.Anrede.Trim() : ""; ;
                if (!String.IsNullOrEmpty(helperstring))
                {
                    retval = helperstring;
                    konjunktion = " ";
                }

                helperstring = AdrBau.Name != null ? AdrBau.Name.Trim() : "";
                if (!String.IsNullOrEmpty(helperstring))
                {
                    retval += konjunktion + helperstring;
                    konjunktion = ", ";
                }
                // Once anything has been written, the separator becomes ", ". This stops a lone
                // Anrede from being followed by a plain space.
                if (!String.IsNullOrEmpty(retval)) konjunktion = ", ";

                helperstring = AdrBau.Name2 != null ? AdrBau.Name2.Trim() : "";
                if (!String.IsNullOrEmpty(helperstring))
                {
                    retval += konjunktion + helperstring;
                }
                if (!String.IsNullOrEmpty(retval)) konjunktion = ", ";

                helperstring = AdrBau.Strasse != null ? AdrBau.Strasse.Trim() : "";
                if (!String.IsNullOrEmpty(helperstring))
                {
                    retval += konjunktion + helperstring;
                    konjunktion = ", ";
                }

                helperstring = AdrBau.PlzOrt != null ? AdrBau.PlzOrt.Trim() : "";
                if (!String.IsNullOrEmpty(helperstring))
                {
                    retval += konjunktion + helperstring;
                }

                return retval;
            }
        }




        /// <summary>
        /// Key of the billing address; 0 means none.
        /// </summary>
        public int AdrRgLabelId { get; set; } //foreign key

        [NotMapped]
        Adresse _AdrRg;
        [NotMapped]
        public Adresse AdrRg
        {
            get
            {
                // Loads once for a nonzero key. Assigning AdrRgLabelId directly keeps any cached
                // address.
                if (_AdrRg == null && AdrRgLabelId != 0)
                {
                    //no need to use NotifyPropertyChanged here, as the underlying property of AdrRgLabelId hasn't changed
                    _AdrRg = Adresse.GetFromDb(AdrRgLabelId);
                }
                return _AdrRg;
            }
            set
            {
                AdrRgLabelId = value != null ? value.LabelId : 0;
                _AdrRg = value;
                NotifyPropertyChanged();
            }
        }




        int _Statusnummer;
        public int Statusnummer
        {
            get { return _Statusnummer; }
            set
            {
                // Setting the number does not clear the cached Status object. Assign Status when
                // both must change together.
                _Statusnummer = value;
                NotifyPropertyChanged();
                // IsSealed compares this number with Statusnummern.Erledigt, so bindings on it
                // must be told as well.
                NotifyPropertyChanged("IsSealed");
            }
        }

        [NotMapped]
        KDStatus _Status;
        /// <summary>
        /// Warning: This field will be null, if the resource files used for offline are not up-to-date with the Statusnummer used in this KDAuftr.
        /// </summary>
        [NotMapped]
        public KDStatus Status
        {
            get
            {
                // There is no nonzero check here: any number, including 0, is looked up. When the
                // lookup yields null, every read queries again.
                if (_Status == null)
                {
                    //no need to use NotifyPropertyChanged here, as the underlying property of Statusnummer hasn't changed
                    _Status = KDStatus.GetFromDbByStatusnummer(Statusnummer);
                }
                return _Status;
            }
            set
            {
                // A null status stores Statusnummern.Unknown instead of 0. Because this goes
                // through the Statusnummer setter, IsSealed is announced too.
                Statusnummer = value != null ? value.Statusnummer : Statusnummern.Unknown;
                _Status = value;
                NotifyPropertyChanged();
            }
        }



        [NotMapped]
        int _AbschlussStatus;
        public int AbschlussStatus
        {
            get { return _AbschlussStatus; }
            set
            {
                _AbschlussStatus = value;
                NotifyPropertyChanged();
            }
        }




        /// <summary>
        /// Key of the linked Prioritaet; 0 means none.
        /// </summary>
        public int PrioritaetNummer { get; set; } //foreign key

        [NotMapped]
        Prioritaet _Prioritaet;
        [NotMapped]
        public Prioritaet Prioritaet
        {
            get
            {
                // Loads once for a nonzero number. A null result is retried on each read.
                if (_Prioritaet == null && PrioritaetNummer != 0)
                {
                    //no need to use NotifyPropertyChanged here, as the underlying property of PrioritaetNummer hasn't changed
                    _Prioritaet = Prioritaet.GetFromDbByNummer(PrioritaetNummer);
                }
                return _Prioritaet;
            }
            set
            {
                PrioritaetNummer = value != null ? value.Nummer : 0;
                _Prioritaet = value;
                NotifyPropertyChanged();
            }
        }




        /// <summary>
        /// Key of the linked Anlage; 0 means none.
        /// </summary>
        public int AnlageLabelId { get; set; }

        [NotMapped]
        Anlage _Anlage;
        [NotMapped]
        public Anlage Anlage
        {
            get
            {
                // Loads once for a nonzero key and returns the cached object afterwards.
                if (_Anlage == null && AnlageLabelId != 0)
                {
                    //no need to use NotifyPropertyChanged here, as the underlying property of AnlageLabelId hasn't changed
                    _Anlage = Anlage.GetFromDb(AnlageLabelId);
                }
                return _Anlage;
            }
            set
            {
                AnlageLabelId = value != null ? value.LabelId : 0;
                _Anlage = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// True only if three conditions hold: the version check with its fixed arguments passes,
        /// an Anlage loads, and that Anlage has a non-empty Anzeigename. The &amp;&amp; chain stops
        /// early, so the Anlage is not loaded when the version check fails.
        /// </summary>
        [NotMapped]
        public bool ShowAnlageInKdListe
        {
            get
            {
                return LabelVersion.IsSolriraVersionRequirementFulfilled
                       (
                            5, 96,
                            new DateTime(2021, 8, 11)
                       )
                       && Anlage != null
                       && !String.IsNullOrEmpty(Anlage.Anzeigename);
            }
        }


        /// <summary>
        /// Runs a fresh query on every read, passing terminId 0, two nulls and this order's
        /// LabelId. Nothing is cached, so bindings re-query each time they read.
        /// </summary>
        [NotMapped]
        public Leistungen Leistungen
        {
            get
            {
                int terminId = 0;
                int kdauftrLabelId = this.LabelId;
                return Leistungen.GetLeistungenFromDb(terminId, null, null, kdauftrLabelId);
            }
        }



        [NotMapped]
        int _WartterminId;
        public int WartterminId //the value of @kdauftr.wartterminid
        {
            get { return _WartterminId; }
            set
            {
                _WartterminId = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        int _RechnungId;
        public int RechnungId //the value of @kdauftr.rechnungid
        {
            get { return _RechnungId; }
            set
            {
                _RechnungId = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        string _Mattext;
        public string Mattext
        {
            get { return _Mattext; }
            set
            {
                _Mattext = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        KDAnfahrtArt _AnfahrtArt;
        public KDAnfahrtArt AnfahrtArt
        {
            get { return _AnfahrtArt; }
            set
            {
                _AnfahrtArt = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        double _AnfahrtKm;
        public double AnfahrtKm
        {
            get { return _AnfahrtKm; }
            set
            {
                _AnfahrtKm = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        string _Anfahrt;
        public string Anfahrt
        {
            get { return _Anfahrt; }
            set
            {
                _Anfahrt = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        bool _FahrtzeitenAnzeigen;
        public bool FahrtzeitenAnzeigen
        {
            get { return _FahrtzeitenAnzeigen; }
            set
            {
                _FahrtzeitenAnzeigen = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        bool _AnfahrtVorgabeAnzeigen;
        public bool AnfahrtVorgabeAnzeigen
        {
            get { return _AnfahrtVorgabeAnzeigen; }
            set
            {
                _AnfahrtVorgabeAnzeigen = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        string _Qualifikation;
        public string Qualifikation
        {
            get { return _Qualifikation; }
            set
            {
                _Qualifikation = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        int _Auslagernr;
        public int Auslagernr
        {
            get { return _Auslagernr; }
            set
            {
                _Auslagernr = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        string _BezeichnerAnrufer;
        public string BezeichnerAnrufer
        {
            get { return _BezeichnerAnrufer; }
            set
            {
                _BezeichnerAnrufer = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        string _BezeichnerFremdnummer1;
        public string BezeichnerFremdnummer1
        {
            get { return _BezeichnerFremdnummer1; }
            set
            {
                _BezeichnerFremdnummer1 = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        string _BezeichnerFremdnummer2;
        public string BezeichnerFremdnummer2
        {
            get { return _BezeichnerFremdnummer2; }
            set
            {
                _BezeichnerFremdnummer2 = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        string _BezeichnerFremdnummer3;
        public string BezeichnerFremdnummer3
        {
            get { return _BezeichnerFremdnummer3; }
            set
            {
                _BezeichnerFremdnummer3 = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        string _BezeichnerZusatzcombo;
        public string BezeichnerZusatzcombo
        {
            get { return _BezeichnerZusatzcombo; }
            set
            {
                _BezeichnerZusatzcombo = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        string _Anrufer;
        public string Anrufer
        {
            get { return _Anrufer; }
            set
            {
                _Anrufer = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        int _VerantwortlicherLabelId;
        public int VerantwortlicherLabelId
        {
            get { return _VerantwortlicherLabelId; }
            set
            {
                // Unlike most setters here, this one ignores unchanged values. It also announces
                // Verantwortlicher, whose getter depends on this ID.
                if (_VerantwortlicherLabelId != value)
                {
                    _VerantwortlicherLabelId = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged("Verantwortlicher");
                }
            }
        }

        [NotMapped]
        Personal _Verantwortlicher;
        [NotMapped]
        public Personal Verantwortlicher
        {
            get
            {
                // Reloads the person whenever the cached person's LabelId differs from the stored
                // ID. Setting VerantwortlicherLabelId alone is therefore enough for the next read
                // to return the new person.
                if (_VerantwortlicherLabelId > 0)
                {
                    if (_Verantwortlicher == null || _Verantwortlicher.LabelId != _VerantwortlicherLabelId)
                    {
                        _Verantwortlicher = Personal.GetPersonalByLabelId(_VerantwortlicherLabelId);
                    }
                }
                return _Verantwortlicher;
            }
            //will compute a new VerantwortlicherLabelId, if the entity changes
            protected set
            {
                // Compares LabelIds null-safely, so assigning the same person again, or null
                // twice, does nothing. The backing field is written directly to skip the ID
                // setter's own check, and both names are then announced.
                if (value?.LabelId != _Verantwortlicher?.LabelId)
                {
                    _Verantwortlicher = value;
                    _VerantwortlicherLabelId = _Verantwortlicher != null ? _Verantwortlicher.LabelId : 0;

                    NotifyPropertyChanged();
                    NotifyPropertyChanged("VerantwortlicherLabelId");
                }
            }
        }


        [NotMapped]
        string _Fremdnummer1;
        public string Fremdnummer1
        {
            get { return _Fremdnummer1; }
            set
            {
                _Fremdnummer1 = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        string _Fremdnummer2;
        public string Fremdnummer2
        {
            get { return _Fremdnummer2; }
            set
            {
                _Fremdnummer2 = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        string _Fremdnummer3;
        public string Fremdnummer3
        {
            get { return _Fremdnummer3; }
            set
            {
                _Fremdnummer3 = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        string _Zusatzcombo;
        public string Zusatzcombo
        {
            get { return _Zusatzcombo; }
            set
            {
                _Zusatzcombo = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        string _Auftragtext;
        public string Auftragtext
        {
            get { return _Auftragtext; }
            set
            {
                _Auftragtext = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        string _AusgefArbeiten;
        public string AusgefArbeiten
        {
            get { return _AusgefArbeiten; }
            set
            {
                _AusgefArbeiten = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        string _Anmerkung;
        public string Anmerkung
        {
            get { return _Anmerkung; }
            set
            {
                _Anmerkung = value;
                NotifyPropertyChanged();
            }
        }



        [NotMapped]
        string _Scann;
        public string Scann
        {
            get { return _Scann; }
            set
            {
                _Scann = value;
                NotifyPropertyChanged();
            }
        }



        [NotMapped]
        int _MatLabelId;
        public int MatLabelId
        {
            get { return _MatLabelId; }
            set
            {
                _MatLabelId = value;
                NotifyPropertyChanged();
            }
        }



        [NotMapped]
        string _Zusatz;
        public string Zusatz
        {
            get { return _Zusatz; }
            set
            {
                _Zusatz = value;
                NotifyPropertyChanged();
            }
        }



        [NotMapped]
        string _Bueroinfo;
        public string Bueroinfo
        {
            get { return _Bueroinfo; }
            set
            {
                _Bueroinfo = value;
                NotifyPropertyChanged();
            }
        }




        [NotMapped]
        int _Arbeitsbereich;
        public int Arbeitsbereich
        {
            get { return _Arbeitsbereich; }
            set
            {
                _Arbeitsbereich = value;
                NotifyPropertyChanged();
            }
        }




        [NotMapped]
        string _Termin;
        public string Termin
        {
            get { return _Termin; }
            set
            {
                _Termin = value;
                NotifyPropertyChanged();
            }
        }


        /// <summary>
        /// From/to of an exact-date appointment; stays null for month or week appointments. It is
        /// only set through Termineingrenzung or by derived classes.
        /// </summary>
        [NotMapped]
        DateTime? _TerminVon;
        public DateTime? TerminVon
        {
            get { return _TerminVon; }
            protected set
            {
                _TerminVon = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        DateTime? _TerminBis;
        public DateTime? TerminBis
        {
            get { return _TerminBis; }
            protected set
            {
                _TerminBis = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        int _TerminJahr;
        /// <summary>
        /// TerminJahr, TerminMonat and TerminWoche use 0 for "not set". GetTermineingrenzung treats
        /// only values above 0 as present.
        /// </summary>
        public int TerminJahr //the year of the appointment
        {
            get { return _TerminJahr; }
            protected set
            {
                _TerminJahr = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        int _TerminMonat;
        public int TerminMonat //a combination of int Jahr and Monat is from a db-source-kdauftr-field named "termmon"
        {
            get { return _TerminMonat; }
            protected set
            {
                _TerminMonat = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        int _TerminWoche;
        public int TerminWoche //a combination of int Jahr and Woche is from a db-source-kdauftr-field named "termwoch"
        {
            get { return _TerminWoche; }
            protected set
            {
                _TerminWoche = value;
                NotifyPropertyChanged();
            }
        }


        /// <summary>
        /// Mapped column holding the appointment duration in whole minutes; TerminDauer converts to
        /// and from it.
        /// </summary>
        public int TerminDauerMinutes
        {
            get;
            protected set;
        }

        [NotMapped]
        public TimeSpan TerminDauer
        {
            get
            {
                return TimeSpan.FromMinutes(TerminDauerMinutes);
            }
            protected set
            {
                // The cast truncates toward zero, so 90.7 minutes are stored as 90 and any seconds
                // are lost.
                TerminDauerMinutes = (int)value.TotalMinutes;
            }
        }




        [NotMapped]
        protected CalendarInterval _Termineingrenzung;
        [NotMapped]
        public CalendarInterval Termineingrenzung
        {
            get
            {
                // Rebuilds the interval from the stored fields on first read. If
                // GetTermineingrenzung returns null, it is called again on every read.
                if (_Termineingrenzung == null)
                {
                    _Termineingrenzung = GetTermineingrenzung();
                }
                return _Termineingrenzung;
            }
            //will compute a new TerminJahr, TerminMonat, TerminWoche, TerminDauer, TerminVon, TerminBis 
            set
            {
                // Exactly one kind of appointment is kept. A month clears week and dates, a week
                // clears month and dates, and a date range clears year, month and week. Null
                // clears all fields and sets the duration to zero. For an interval that is none of
                // the three kinds, only the duration is updated and the other fields keep their
                // values. Each field setter raises its own notification.
                _Termineingrenzung = value;

                //break each of the property's subcoordinates down into its own properties: TerminJahr, TerminMonat, TerminWoche, TerminDauer
                if (_Termineingrenzung == null)
                {
                    TerminJahr = 0;
                    TerminMonat = 0;
                    TerminWoche = 0;
                    TerminDauer = TimeSpan.Zero;
                    TerminVon = null;
                    TerminBis = null;
                }
                else if (_Termineingrenzung != null)
                {
                    if (_Termineingrenzung.IsMonatstermin) //establish month
                    {
                        TerminJahr = _Termineingrenzung.Jahr;
                        TerminMonat = _Termineingrenzung.Monatszahl;
                        TerminWoche = 0;
                        TerminVon = null;
                        TerminBis = null;
                    }
                    else if (_Termineingrenzung.IsWochentermin) //establish week
                    {
                        TerminJahr = _Termineingrenzung.Jahr;
                        TerminMonat = 0;
                        TerminWoche = _Termineingrenzung.Woche;
                        TerminVon = null;
                        TerminBis = null;
                    }
                    else if (_Termineingrenzung.IsDatumtermin) //establish exact date
                    {
                        // Relies on DatetimeInterval having a value whenever IsDatumtermin is
                        // true; otherwise .Value throws InvalidOperationException.
                        DatetimeInterval dateInterval = _Termineingrenzung.DatetimeInterval.Value;
                        TerminJahr = 0;
                        TerminMonat = 0;
                        TerminWoche = 0;
                        TerminVon = dateInterval.Start;
                        TerminBis = dateInterval.Ende;
                    }
                    TerminDauer = _Termineingrenzung.Dauer;
                }

                NotifyPropertyChanged();
                // Terminanzeige is computed from the interval, so it is announced too.
                NotifyPropertyChanged("Terminanzeige");
            }
        }

        /// <summary>
        /// Rebuilds the interval from stored fields in priority order. First comes a from/to pair,
        /// used only when start is not after end and built without TerminDauer. Next is year plus
        /// month, then year plus week. Example: from/to null, year set, month 3 and week 10 gives a
        /// month interval, because month is checked first. A start later than the end falls through
        /// to the month and week checks.
        /// </summary>
        public CalendarInterval GetTermineingrenzung()
        {
            if (TerminVon != null && TerminBis != null)
            {
                var start = (DateTime)TerminVon; var ende = (DateTime)TerminBis;
                if (start <= ende)
                {
                    return new CalendarInterval(new DatetimeInterval(start, ende));
                }
            }
            if (TerminJahr > 0 && TerminMonat > 0)
            {
                return new CalendarInterval(CalendarMonth.GetFromMonatszahl(TerminJahr, TerminMonat), TerminDauer);
            }
            if (TerminJahr > 0 && TerminWoche > 0)
            {
                return new CalendarInterval(new Kalenderwoche(TerminJahr, TerminWoche), TerminDauer);
            }
            //if nothing fit so far, there is no appointment/termin range to set
            return null;
        }



        [NotMapped]
        string _Terminanmerkung;
        public string Terminanmerkung
        {
            get { return _Terminanmerkung; }
            set
            {
                _Terminanmerkung = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        public string Terminanzeige
        {
            get
            {
                // Returns an empty string when no appointment window exists; otherwise the text
                // comes from CalendarInterval.ToString.
                if (this.Termineingrenzung == null) return "";

                return this.Termineingrenzung.ToString();
            }
        }




        [NotMapped]
        DateTime _Erledigtdatum;
        public DateTime Erledigtdatum
        {
            get { return _Erledigtdatum; }
            set
            {
                _Erledigtdatum = value;
                NotifyPropertyChanged();
            }
        }




        [NotMapped]
        DateTime _Endedatum;
        public DateTime Endedatum
        {
            get { return _Endedatum; }
            set
            {
                _Endedatum = value;
                NotifyPropertyChanged();
            }
        }




        [NotMapped]
        string _Zeitvorgabe;
        public string Zeitvorgabe
        {
            get { return _Zeitvorgabe; }
            set
            {
                _Zeitvorgabe = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        string _KundenEmail;
        public string KundenEmail
        {
            get { return _KundenEmail; }
            set
            {
                _KundenEmail = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        int _KundenEmailSenden;
        public int KundenEmailSenden
        {
            get { return _KundenEmailSenden; }
            set
            {
                _KundenEmailSenden = value;
                NotifyPropertyChanged();
            }
        }



        [NotMapped]
        int _FarbeId;
        public int FarbeId
        {
            get { return _FarbeId; }
            set
            {
                _FarbeId = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        int _adtelId;
        public int AdTelId
        {
            get { return _adtelId; }
            set
            {
                _adtelId = value;
                NotifyPropertyChanged();
            }
        }

        [NotMapped]
        Adtel _Ansprechpartner;
        [NotMapped]
        public Adtel Ansprechpartner
        {
            // Loads only for a positive AdTelId, and only while nothing is cached.
            get
            {
                if (AdTelId > 0 && _Ansprechpartner == null)
                {
                    _Ansprechpartner = Adtel.GetFromDb(AdTelId);
                }
                return _Ansprechpartner;
            }
            //will compute a new AdTelId, if the entity changes
            set
            {
                // Uses the contact's Id rather than a LabelId as the key, unlike the address links
                // above; null stores 0.
                AdTelId = value != null ? value.Id : 0;
                _Ansprechpartner = value;
                NotifyPropertyChanged();
            }
        }





        [NotMapped]
        int _AnzDoks;
        public int AnzDoks
        {
            get { return _AnzDoks; }
            set
            {
                _AnzDoks = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        int _AnzBilder;
        public int AnzBilder
        {
            get { return _AnzBilder; }
            set
            {
                _AnzBilder = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        int _AnzAufgaben;
        public int AnzAufgaben
        {
            get { return _AnzAufgaben; }
            set
            {
                _AnzAufgaben = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        int _AnzAufgabenOffen;
        public int AnzAufgabenOffen
        {
            get { return _AnzAufgabenOffen; }
            set
            {
                _AnzAufgabenOffen = value;
                NotifyPropertyChanged();
            }
        }


        [NotMapped]
        int _AnzChecklisten;
        public int AnzChecklisten
        {
            get { return _AnzChecklisten; }
            set
            {
                _AnzChecklisten = value;
                NotifyPropertyChanged();
            }
        }



        [NotMapped]
        double _AnzStunden;
        public double AnzStunden
        {
            get { return _AnzStunden; }
            set
            {
                _AnzStunden = value;
                NotifyPropertyChanged();
            }
        }



        [NotMapped]
        DateTime _Zeitstempel;
        public DateTime Zeitstempel
        {
            get { return _Zeitstempel; }
            set
            {
                _Zeitstempel = value;
                NotifyPropertyChanged();
            }
        }




        /// <summary>
        /// Only the exact value 1 makes IsSealed true.
        /// </summary>
        [NotMapped]
        int _IsHochladbar;
        /// <summary>
        /// kdauftr.hochladbar
        /// </summary>
        public int IsHochladbar
        {
            get { return _IsHochladbar; }
            set
            {
                _IsHochladbar = value;
                NotifyPropertyChanged();
                // IsSealed reads this value, so it must be announced too.
                NotifyPropertyChanged("IsSealed");
            }
        }




        int _LMOptionLabelId;
        public int LMOptionLabelId
        {
            get { return _LMOptionLabelId; }
            set
            {
                // The cache is cleared so the next LMOption read loads the entry for the new ID.
                // No notification is raised for LMOption itself.
                _LMOptionLabelId = value;
                NotifyPropertyChanged();
                _LMOption = null;
            }
        }

        LMOption _LMOption;
        [NotMapped]
        public LMOption LMOption
        {
            get
            {
                // Read-only and loaded on first access, even when the ID is 0. The result depends
                // on IsSignableByCustomer at load time. Changing IsSignableByCustomer later does
                // not reload it; only a new LMOptionLabelId does.
                if (_LMOption == null)
                {
                    _LMOption = LMOption.GetFromDb(LMOptionLabelId, this.IsSignableByCustomer);
                }
                return _LMOption;
            }
        }

        public bool IsSignableByCustomer { get; set; }


        /// <summary>
        /// Opens its own SqliteDB context, returns the first order with this LabelId or null, and
        /// disposes the context. The returned object is no longer tracked, so saving changes needs
        /// another context, and its lazy getters load through their own lookups.
        /// </summary>
        public static KDAuftr GetFromDb(int labelId)
        {
            using (var db = new SqliteDB())
            {
                return db.KDAuftraege
                                .Where(ko => ko.LabelId == labelId)
                                .FirstOrDefault();
            }
        }






        /// <summary>
        /// Key of the technician's signature; 0 means none.
        /// </summary>
        public int UnterschriftTechnikerId { get; set; }
        [NotMapped]
        protected Unterschrift _UnterschriftTechniker;
        [NotMapped]
        public Unterschrift UnterschriftTechniker
        {
            get
            {
                // Loads the signature once for a nonzero key.
                if (_UnterschriftTechniker == null && UnterschriftTechnikerId != 0)
                {
                    _UnterschriftTechniker = Unterschrift.GetFromDb(UnterschriftTechnikerId);
                }
                return _UnterschriftTechniker;
            }
            //will compute a new UnterschriftTechnikerId, if the entity changes
            set
            {
                // The cache is assigned first; the key is then taken from it, or set to 0 for
                // null.
                _UnterschriftTechniker = value;
                if (value == null) UnterschriftTechnikerId = 0;
                else UnterschriftTechnikerId = _UnterschriftTechniker.Id;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Key of the customer's signature; 0 means none. A nonzero key makes IsSealed true once
        /// the signature loads.
        /// </summary>
        public int UnterschriftKundeId { get; set; }
        [NotMapped]
        protected Unterschrift _UnterschriftKunde;
        [NotMapped]
        public Unterschrift UnterschriftKunde
        {
            get
            {
                // Loads once for a nonzero key. IsSealed reads this getter, so it can trigger this
                // lookup.
                if (_UnterschriftKunde == null && UnterschriftKundeId != 0)
                {
                    _UnterschriftKunde = Unterschrift.GetFromDb(UnterschriftKundeId);
                }
                return _UnterschriftKunde;
            }
            set
            {
                _UnterschriftKunde = value;
                if (value == null) UnterschriftKundeId = 0;
                else UnterschriftKundeId = _UnterschriftKunde.Id;
                NotifyPropertyChanged();
                // A customer signature seals the order, so IsSealed must be re-read.
                NotifyPropertyChanged("IsSealed");
            }
        }



        // Sets the upload status of all stored orders to Done.
        public static void MigrateUploadStatus()
        {
            // Only rows with LabelId above 0 are affected. All of them are loaded into memory and
            // tracked by this context, so the status changes are written back in one SaveChanges
            // call.
            using (var db = new SqliteDB())
            {
                var kdauftragsList = db.KDAuftraege.Where(ko => ko.LabelId > 0)
                                                           .ToList();

                foreach(KDAuftr kdauftrag in kdauftragsList)
                {
                    kdauftrag.UploadStatus = OrderUploadStatus.Done;
                } 
                db.SaveChanges();
            }
        }







        /// <summary>
        /// Copies three child elements' text into settings. A null node writes nothing. When the
        /// node is present, all three children must exist, because SelectSingleNode returns null
        /// for a missing child and reading InnerText would then throw NullReferenceException.
        /// </summary>
        public static void ImportKdlisteSettingsFromXml(XmlNode kdListeNode)
        {
            if (kdListeNode != null)
            {
                Einstellung.Schreiben(Einstellung.Keys.KdListeShowAnlagenstandort, kdListeNode.SelectSingleNode("Anlagenstandort").InnerText);
                Einstellung.Schreiben(Einstellung.Keys.KdListeShowVerantwortlichen, kdListeNode.SelectSingleNode("Verantwortlicher").InnerText);
                Einstellung.Schreiben(Einstellung.Keys.KdListeShowSchluessel, kdListeNode.SelectSingleNode("Schluessel").InnerText);
            }
        }


        /// <summary>
        /// Parameterless constructor; EF Core can create instances through it when materializing
        /// rows.
        /// </summary>
        public KDAuftrProperties()
        {
        }
    }
}
