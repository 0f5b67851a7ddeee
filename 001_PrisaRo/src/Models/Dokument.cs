/*
 * Plain data models for business documents. Dokument carries identifiers, a numeric type code,
 * text fields, five addresses, four dates, project references, free key/value extras and the list
 * of positions. The totals are kept as strings, so no arithmetic or formatting happens here.
 * DokumentArt pairs a DokumentTyp value with a German display label. GetDokumentArten returns the
 * eight selectable kinds, and ToString returns only the label, so list controls that display
 * objects through ToString show readable text.
 */
using System.Collections.Generic;
using System;
using PrisaRo.Data;

namespace PrisaRo.Models
{
    public class Dokument
    {
        public int LabelId { get; set; }

        public int Art { get; set; }

        public int Aufglfdnr { get; set; }

        public int AnzPositionen { get; set; }

        public string Nummer { get; set; }

        public string ArtText { get; set; }

        /// <summary>
        /// The totals are strings, and nothing here parses them or computes them from Positionen.
        /// </summary>
        public string GesamtNetto { get; set; }

        public string GesamtBrutto { get; set; }

        public string Status { get; set; }

        public string Bemerkung { get; set; }

        public string Anmerkung { get; set; }

        public string Vorbemerkung { get; set; }

        public string Nachbemerkung { get; set; }

        public string Dateityp { get; set; }

        public Adresse ObjektAdresse { get; set; }

        public Adresse Rechnungsadresse { get; set; }

        public Adresse Anschreibeadresse { get; set; }

        public Adresse Anlageadresse { get; set; }

        public Adresse Versandadresse { get; set; }

        public DateTime Anlagedatum { get; set; }

        public DateTime Aenderungsdatum { get; set; }

        public DateTime Druckdatum { get; set; }

        public DateTime Nachfassdatum { get; set; }

        public string ProjektNr { get; set; }

        public string ProjektName { get; set; }

        public string Register { get; set; }

        public string KDAuftrag { get; set; }

        /// <summary>
        /// A list rather than a dictionary is used, so duplicate keys and insertion order are both
        /// kept. This list has no initializer and stays null until it is assigned.
        /// </summary>
        public List<Zusatz> Zusaetze { get; set; }

        /// <summary>
        /// One free-form extra entry of a document.
        /// </summary>
        public class Zusatz
        {
            public string Key { get; set; }

            public string Value { get; set; }
        }

        /// <summary>
        /// This list has no initializer either and is null until it is assigned.
        /// </summary>
        public List<Position> Positionen { get; set; }
    }

    public class DokumentArt
    {
        public DokumentTyp Typ { get; set; }

        public string Bezeichnung { get; set; }

        public DokumentArt(DokumentTyp t, string b)
        {
            Typ = t;
            Bezeichnung = b;
        }

        /// <summary>
        /// Returning only the label lets pickers and lists that call ToString display the German
        /// text.
        /// </summary>
        public override string ToString()
        {
            return Bezeichnung;
        }

        /// <summary>
        /// Each call builds a new list, so a caller can change its copy without affecting others.
        /// The entries keep the order written here, and the last label differs from its enum name.
        /// </summary>
        public static List<DokumentArt> GetDokumentArten()
        {
            return new List<DokumentArt>()
            {
                new DokumentArt(DokumentTyp.Bestellung, "Bestellung"),
                new DokumentArt(DokumentTyp.Bedarfsanforderung, "Bedarfsanforderung"),
                new DokumentArt(DokumentTyp.Angebot, "Angebot"),
                new DokumentArt(DokumentTyp.Rechnung, "Rechnung"),
                new DokumentArt(DokumentTyp.Stückliste, "Stückliste"),
                new DokumentArt(DokumentTyp.Lieferschein, "Lieferschein"),
                new DokumentArt(DokumentTyp.Lagerentnahme, "Lagerentnahme"),
                new DokumentArt(DokumentTyp.AnderesDokument, "Sonst. Dokument (Datei)"),
            };
        }
    }
}
