// Stand-in for Solrira's request handling behind the relay (cmd=send_request): every request of HttpHandler.Request,
// answered from the state with the element names the app's parsers read (shared/map/server-api.md, section 6).
// The AI request "ki" needs a text-generating service that no served package provides: its answer is a plain
// stand-in that hands back the text it was given; as the service works after the request, the first one is kept
// (table "kianfragen", abgeschlossen = 0) and the identical repeat gets the answer (antwort = eingabe, abgeschlossen = 1).
// The Uploader's requests are read into the state (upload_leistung -> buchungen, upload_checkliste -> checklisten,
// kd_abschluss -> kds, upload_anlage and upload_karteikarte -> anlagen); end_of_transmission and the unused v3
// foto_upload are stored as they come (table "eingang") and acknowledged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace LabelServer
{
    public partial class Server
    {
        // What a current server answers, so the app takes its newest paths (the newest gate in the app is 5.100 / 10.07.2024).
        public const string SolriraVersion = "5.100", SolriraDatum = "01.01.2025 00:00";
        static readonly string[] StoredOnly = { "end_of_transmission", "foto_upload" };
        static readonly string[] Flags = { "ok", "nichtok", "korrigiert", "aktiv", "ueberschrift", "anmerkung" };

        class Fehler : Exception
        {
            public int Code;
            public Fehler(int code, string text) : base(text) { Code = code; }
        }

        class Call
        {
            public string Name, Mand;
            public XElement Data, Session, Pers;
            public XElement Header = new XElement("header"), Content = new XElement("content");
            public List<XElement> Root = new List<XElement>();
            public string D(string n) => (string)Data.Element(n) ?? "";
            public int N(string n) => Int(D(n));
            public bool Has(string n) => Data.Element(n) != null;
            public int Me => I(Pers, "id");
        }

        static XElement E(string name, params object[] content) => new XElement(name, content);

        static XAttribute At(string name, object value) => new XAttribute(name, value ?? "");

        static IEnumerable<XElement> Kids(XElement row, string names) => names.Split(' ').Select(n => new XElement(n, A(row, n)));

        static IEnumerable<XElement> Opt(XElement row, string names) => names.Split(' ').Where(n => A(row, n) != "").Select(n => new XElement(n, A(row, n)));

        XElement Session(string auth) => string.IsNullOrEmpty(auth) ? null : Rows("sitzungen").FirstOrDefault(s => A(s, "auth") == auth);

        XElement Need(string table, int id, int code, string text) => ById(table, id) ?? throw new Fehler(code, text);

        XElement SendRequest(string xml)
        {
            XElement req;
            try { req = XElement.Parse(xml); }
            catch (Exception ex) { return Envelope("labelmobile", 3, "Die Anfrage ist kein gültiges XML: " + ex.Message); }
            var c = new Call { Name = (string)req.Element("request") ?? "", Mand = (string)req.Element("mand") ?? "1", Data = req.Element("data") ?? new XElement("data") };
            string log = c.Data.ToString(SaveOptions.DisableFormatting);
            Log?.WriteLine($"send_request {c.Name} {(log.Length > 400 ? log[..400] + "..." : log)}");
            try
            {
                if ((string)req.Element("kdnr") != Kdnr) throw new Fehler(999, "Die Kundennummer ist diesem Server unbekannt.");
                c.Session = Session((string)req.Element("auth"));
                c.Pers = ById("personal", I(c.Session, "persnr"));
                if (c.Name != "authorize" && c.Name != "logout" && c.Pers == null)
                    throw new Fehler(5, "Ihre Authentifizierung ist abgelaufen.");
                Handle(c);
            }
            catch (Fehler f)
            {
                Log?.WriteLine($"  -> Fehler {f.Code}: {f.Message}");
                return Envelope("labelmobile", f.Code, f.Message);
            }
            catch (Exception ex)
            {
                Log?.WriteLine("  -> " + ex);
                return Envelope("labelmobile", 3, "Interner Fehler: " + ex.Message);
            }
            var resp = Envelope("labelmobile", 0, "", c.Content, c.Root);
            resp.Element("header").Add(c.Header.Elements());
            return resp;
        }

        void Handle(Call c)
        {
            var k = c.Content;
            switch (c.Name)
            {
                case "authorize": Authorize(c); break;
                case "grunddaten": Grunddaten(c); break;
                case "features":
                    if (Rows("mandanten").Any(m => A(m, "nr") == c.Mand && A(m, "global").Contains('1')))
                    {
                        c.Session.SetAttributeValue("mand", c.Mand);
                        c.Pers.SetAttributeValue("letztermand", c.Mand);
                        Dirty = true;
                    }
                    Features(c, c.Mand);
                    break;
                case "logout":
                    c.Session?.Remove();
                    Dirty = true;
                    break;
                case "ping": break;
                case "personalliste": k.Add(E("personal", Rows("personal").Select(p => E("pers", At("id", A(p, "id")), A(p, "name"))))); break;
                case "adressen":
                    string sw = c.D("sw").Trim().ToLower();
                    k.Add(AdrListe(c, Rows("adressen").Where(a => c.D("abhol_ident") == "1" ? A(a, "lieferant") == "1" : Treffer(a, sw, "sw name name2 ort str plz")).ToList()));
                    break;
                case "favoriten": Favoriten(c); break;
                case "adresse_details": AdresseDetails(c); break;
                case "adresse_rgdetails":
                    var rg = Need("adressen", c.N("id"), 20, "Die Adresse wurde nicht gefunden.");
                    k.Add(E("adr", At("id", A(rg, "id")), A(rg, "sw"), Dbl(A(rg, "op")) > 0 ? E("opueberfaellig", A(rg, "op")) : null));
                    break;
                case "qr_zuweisen":
                    var qr = Rows("qrverweise").FirstOrDefault(q => A(q, "qr") == c.D("qr_id"));
                    if (qr != null && (A(qr, "art") != c.D("art") || A(qr, "verweis") != c.D("verweis_lfdnr")))
                        throw new Fehler(64, "Dieser QR-Aufkleber ist bereits einem anderen Objekt zugewiesen.");
                    if (qr == null)
                        Add("qrverweise", E("qr", At("qr", c.D("qr_id")), At("art", c.N("art")), At("verweis", c.N("verweis_lfdnr")), At("persnr", c.Me), At("datum", Now())));
                    break;
                case "projekte": k.Add(ProjListe(c, Rows("projekte").Where(p => Treffer(p, c.D("sw").Trim().ToLower(), "projektnr name ort sw beschreibung")).ToList())); break;
                case "projekt_details": ProjektDetails(c); break;
                case "anlagen":
                    var anlagen = c.Has("hauptnummer") ? Rows("anlagen").Where(a => I(a, "hauptnummer") == c.N("hauptnummer"))
                        : Rows("anlagen").Where(a => I(a, "adr_standort") == c.N("adrobj"));
                    k.Add(E("anlagen", anlagen.Select(a => E("anlage", At("id", A(a, "id")), E("standortadr", At("id", I(a, "adr_standort")), Sw(I(a, "adr_standort"))),
                        Kids(a, "name standorttext anlagenart deviceid"), E("hauptnummer", I(a, "hauptnummer"))))));
                    break;
                case "anlage_details":
                    var anl = c.Has("deviceid") ? Rows("anlagen").FirstOrDefault(a => A(a, "deviceid") != "" && A(a, "deviceid") == c.D("deviceid")) : ById("anlagen", c.N("id"));
                    c.Root.Add(AnlageDetails(anl ?? throw new Fehler(22, "Die Anlage wurde nicht gefunden.")));
                    break;
                case "karteikarte":
                    var kk = Need("anlagen", c.N("anlageid"), 22, "Die Anlage wurde nicht gefunden.");
                    k.Add(Karteikarte(kk), E("messwerte", kk.Elements("messwert").Select(m => new XElement(m))));
                    break;
                case "kd_check": KdCheck(c); break;
                case "kds": Kds(c); break;
                case "kd_details": KdDetails(c); break;
                case "kd_speichern": KdSpeichern(c); break;
                case "kd_update": KdUpdate(c); break;
                case "kd_change_monteur":
                    var kd = Need("kds", c.N("kdlfdnr"), 30, "Der Auftrag ist Solrira unbekannt.");
                    Need("personal", c.N("montnr"), 31, "Der Mitarbeiter ist unbekannt.");
                    kd.SetAttributeValue("personal", c.N("montnr"));
                    kd.SetAttributeValue("aenderungsdatum", Now());
                    Dirty = true;
                    break;
                case "buchungen": Buchungen(c); break;
                case "aufgaben": Aufgaben(c); break;
                case "aufgabe_details": AufgabeDetails(c); break;
                case "aufgabe_speichern": AufgabeSpeichern(c); break;
                case "nachricht_senden":
                    Need("personal", c.N("persnr"), 31, "Der Empfänger ist unbekannt.");
                    if (c.D("nachricht").Trim() == "") throw new Fehler(46, "Die Nachricht ist leer.");
                    Add("nachrichten", E("nachricht", At("id", NextId("nachrichten")), At("von", c.Me), At("an", c.N("persnr")), At("datum", Now()),
                        At("reftyp", c.D("reftyp")), At("ref", c.N("ref")), At("reftext", c.D("reftext")), c.D("nachricht")));
                    break;
                case "termine": Termine(c); break;
                case "termin_details": TerminDetails(c); break;
                case "termin_speichern": TerminSpeichern(c); break;
                case "termin_loeschen":
                    var tl = ById("termine", c.N("id")) ?? throw new Fehler(39, "Der Termin existiert nicht mehr.");
                    if (I(tl, "belegart") != 100) throw new Fehler(38, "Dieser Termin kann mobil nicht gelöscht werden.");
                    tl.Remove();
                    Dirty = true;
                    break;
                case "dokumente": Dokumente(c); break;
                case "dokument_details": DokumentDetails(c); break;
                case "dokument_positionen":
                    var dp = Need("dokumente", c.N("id"), 40, "Das Dokument wurde nicht gefunden.");
                    k.Add(E("positionen", dp.Elements("position").Select(p => E("position", At("id", A(p, "id")),
                        Kids(p, "art posnr artnr menge"), E("gp", Num(Gp(p))), E("ep", A(p, "ep")), E("kurztext", A(p, "kurztext")), E("einheit", A(p, "lme"))))));
                    break;
                case "dokument_download": DokumentDownload(c); break;
                case "bilder_liste": BilderListe(c); break;
                case "thumbnails":
                    var ids = c.D("ids").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Int).ToList();
                    k.Add(E("thumbnails", Rows("bilder").Where(b => ids.Contains(I(b, "id"))).Select(b => E("thumbnail", At("id", A(b, "id")), Convert.ToBase64String(BildBytes(b))))));
                    break;
                case "materialvorlage": Materialvorlage(c); break;
                case "artikel":
                    string nr = c.D("Artikelnr").Trim().ToLower();
                    var arts = Rows("artikel").Where(a => (c.N("Katalognr") == 0 || I(a, "katalognr") == c.N("Katalognr"))
                        && (A(a, "artnr").ToLower().StartsWith(nr) || A(a, "ean") == nr || (nr.Length > 2 && (A(a, "sw") + " " + A(a, "kurztext")).ToLower().Contains(nr)))).Take(200);
                    k.Add(E("artikelliste", arts.Select(a => E("artikel", E("artnr", A(a, "artnr")), E("katalognr", A(a, "katalognr")),
                        E("Katalogname", A(ById("kataloge", I(a, "katalognr")), "name")), E("EAN", A(a, "ean")), E("SW", A(a, "sw")), E("Kurztext", A(a, "kurztext")),
                        E("LME", A(a, "lme")), E("EK", A(a, "ek")), E("Preis", A(a, "preis")), E("PE", A(a, "pe")), E("Artikelart", A(a, "artikelart"))))));
                    break;
                case "material_upload": MaterialUpload(c); break;
                case "zuordnungziel":
                    var (zp, zk) = Ziel(c.D("eingabe"));
                    k.Add(E("zuordnungsziel", E("projektlfdnr", zp), E("kdlfdnr", zk)));
                    break;
                case "abhol_ident": AbholIdent(c); break;
                case "abhol_ident_confirm":
                    var ab = Rows("abholungen").FirstOrDefault(x => A(x, "bestellnummer") == c.D("bestellnummer") && c.D("bestellnummer") != "")
                        ?? throw new Fehler(51, "Die Bestellung ist unbekannt.");
                    ab.SetAttributeValue("status", c.D("ok") == "1" ? "abgeholt" : "storniert");
                    Dirty = true;
                    break;
                case "upload_zeitmeldung": UploadZeitmeldung(c); break;
                case "ki":
                    var ki = Rows("kianfragen").FirstOrDefault(x => I(x, "persnr") == c.Me && A(x, "bausteintyp") == c.D("bausteintyp") && x.Value == c.D("eingabe"));
                    if (ki == null) Add("kianfragen", E("anfrage", At("persnr", c.Me), At("bausteintyp", c.D("bausteintyp")), At("datum", Now()), c.D("eingabe")));
                    else { ki.Remove(); Dirty = true; }
                    k.Add(E("antwort", ki == null ? "" : c.D("eingabe")), E("abgeschlossen", ki == null ? 0 : 1));
                    break;
                case "upload_files": UploadFiles(c); break;
                case "upload_leistung": UploadLeistung(c); break;
                case "upload_checkliste": UploadCheckliste(c); break;
                case "kd_abschluss": KdAbschluss(c); break;
                case "upload_anlage": UploadAnlage(c); break;
                case "upload_karteikarte": UploadKarteikarte(c); break;
                default:
                    if (!StoredOnly.Contains(c.Name)) throw new Fehler(2, $"Die Anfrage '{c.Name}' ist unbekannt.");
                    Add("eingang", E("eingang", At("id", NextId("eingang")), At("request", c.Name), At("persnr", c.Me), At("datum", Now()), new XElement(c.Data)));
                    break;
            }
        }

        void Authorize(Call c)
        {
            var p = ById("personal", c.N("persnr"));
            if (p == null || Md5(A(p, "pw"), Encoding.ASCII) != c.D("pw").ToLower())
                throw new Fehler(13, "Die Identnummer oder das Passwort ist falsch.");
            foreach (var old in Rows("sitzungen").Where(s => A(s, "persnr") == A(p, "id") && A(s, "geraetnr") == c.D("geraetnr")).ToList()) old.Remove();
            string mand = A(p, "letztermand") != "" ? A(p, "letztermand") : A(p, "mandant") != "" ? A(p, "mandant") : "1";
            c.Session = Add("sitzungen", E("sitzung", At("auth", Guid.NewGuid().ToString("N")), At("persnr", A(p, "id")), At("geraetnr", c.D("geraetnr")),
                At("geraetname", c.D("geraetname")), At("softwareversion", c.D("softwareversion")), At("mand", mand), At("seit", Now())));
            c.Pers = p;
            c.Content.Add(E("auth", A(c.Session, "auth")));
            Grunddaten(c);
        }

        // Master data; "paket" is never copied: the stand-in server answers no licence package.
        void Grunddaten(Call c)
        {
            string mand = A(c.Session, "mand");
            Features(c, mand);
            c.Content.Add(T("grunddaten").Elements().Where(e => e.Name != "paket" && e.Name != "stempeluhr").Select(e => new XElement(e)));
            c.Content.Add(E("solriraversion", SolriraVersion), E("solriradatum", SolriraDatum),
                E("anzahlgeraete", Rows("sitzungen").Where(s => I(s, "persnr") == c.Me).Select(s => A(s, "geraetnr")).Distinct().Count()),
                E("personal", Rows("personal").Select(p => E("pers", "id persnr mandant aufg zeiterf kd gewerb verw".Split(' ').Select(n => At(n, A(p, n) == "" ? "0" : A(p, n))),
                    p.Attribute("lagerprojekt"), A(p, "name")))),
                E("mandanten", At("last", mand), Rows("mandanten").Select(m => E("mand", At("nr", A(m, "nr")), At("farbe", A(m, "farbe")), A(m, "name")))),
                E("zeitstempel_meine_heute", Rows("stempel").Where(s => I(s, "montnr") == c.Me && Dt(A(s, "stempel"))?.Date == DateTime.Today)
                    .Select(s => E("zeitmeldung", At("id", A(s, "id")), Kids(s, "stempel created_at stempeluhrlfdnr kdlfdnr auftragsnr projektlfdnr projektnr montnr erfasser storniertvon timestamp_guid")))));
        }

        void Features(Call c, string mand)
        {
            var m = Rows("mandanten").FirstOrDefault(x => A(x, "nr") == mand);
            c.Content.Add(E("features", E("featurestrings", E("benutzer", A(c.Pers, "benutzer")), E("global", A(m, "global")))),
                E("stempeluhr", A(m, "stempeluhr") == "1" ? 1 : 0));
        }

        static bool Treffer(XElement row, string sw, string fields) => sw == "" || fields.Split(' ').Any(f => A(row, f).ToLower().Contains(sw));

        int Fav(Call c, string module, int id) => Rows("favoriten").Any(f => I(f, "persnr") == c.Me && A(f, "module") == module && I(f, "ref") == id) ? 1 : 0;

        string Sw(int adr) => A(ById("adressen", adr), "sw");

        string PersName(int id) => A(ById("personal", id), "name");

        XElement Grund(string list, string key, string value) =>
            T("grunddaten").Element(list)?.Elements().FirstOrDefault(e => ((string)e.Element(key) ?? A(e, key)) == value);

        string TeamName(int id) => (string)Grund("aufgabenteams", "id", id.ToString())?.Element("name") ?? "";

        XElement AdrListe(Call c, List<XElement> hits) =>
            E("adrn", At("count", hits.Count), At("sent", Math.Min(100, hits.Count)), hits.Take(100).Select(a =>
                E("adr", At("id", A(a, "id")), Kids(a, "sw anr name name2 ort str plz"), E("fav", Fav(c, "adressen", I(a, "id"))))));

        XElement ProjListe(Call c, List<XElement> hits) =>
            E("projekte", At("count", hits.Count), At("sent", Math.Min(100, hits.Count)), hits.Take(100).Select(p =>
                E("projekt", At("id", A(p, "id")), Kids(p, "name ort projektnr"), E("suchwort", A(p, "sw")), E("fav", Fav(c, "projekte", I(p, "id"))),
                    E("beschreibung", A(p, "beschreibung")), E("status", At("id", I(p, "statusid")), A(p, "status")),
                    E("verantwortlich", At("id", I(p, "verantwortlich")), PersName(I(p, "verantwortlich"))))));

        void Favoriten(Call c)
        {
            string module = c.D("module");
            int id = c.N("id");
            var mine = Rows("favoriten").Where(f => I(f, "persnr") == c.Me && A(f, "module") == module).ToList();
            var fav = mine.FirstOrDefault(f => I(f, "ref") == id);
            if (c.D("cmd") == "add" && fav == null)
                Add("favoriten", E("fav", At("persnr", c.Me), At("module", module), At("ref", id)));
            else if (c.D("cmd") == "del" && fav != null)
            {
                fav.Remove();
                Dirty = true;
            }
            else if (c.D("cmd") == "get")
            {
                var ids = mine.Select(f => I(f, "ref")).ToHashSet();
                c.Content.Add(module == "projekte" ? ProjListe(c, Rows("projekte").Where(p => ids.Contains(I(p, "id"))).ToList())
                    : AdrListe(c, Rows("adressen").Where(a => ids.Contains(I(a, "id"))).ToList()));
            }
        }

        void AdresseDetails(Call c)
        {
            var a = Need("adressen", c.N("id"), 20, "Die Adresse wurde nicht gefunden.");
            int id = I(a, "id");
            var rg = ById("adressen", I(a, "rgadr"));
            var kds = Rows("kds").Where(x => I(x, "adrbau") == id).ToList();
            c.Content.Add(E("adr", At("id", id), Kids(a, "sw anr name name2 str plz ort tel1 tel2 tel3 email eigenekd info anmerk sonderv kdanm"),
                E("anzfotos", Rows("bilder").Count(b => I(b, "adr") == id)), E("anzanlagen", Rows("anlagen").Count(x => I(x, "adr_standort") == id)),
                E("anzanlagenrg", Rows("anlagen").Count(x => I(x, "adr_rechnung") == id)), E("anzkdlog", kds.Count), E("anzkdlogoffen", kds.Count(x => I(x, "statusneu") < 300)),
                E("fav", Fav(c, "adressen", id)), Opt(a, "debi"), rg == null ? null : E("rgadr", At("id", A(rg, "id")), A(rg, "sw")),
                E("adtels", a.Elements("adtel").Select(t => E("adtel", At("id", A(t, "id")), Kids(t, "name sn tel1 tel2 tel3 email fkt"),
                    E("sels", t.Elements("sel").Select(s => E("sel", At("nr", A(s, "nr")), At("na", A(s, "na")), s.Value))))))));
        }

        void ProjektDetails(Call c)
        {
            var p = Need("projekte", c.N("id"), 21, "Das Projekt wurde nicht gefunden.");
            if (A(p, "aktiv") == "0") throw new Fehler(65, "Das Projekt ist nicht aktiv oder nicht für die mobile Erfassung freigegeben.");
            int id = I(p, "id");
            var ag = ById("adressen", I(p, "auftraggeber"));
            var ob = ById("adressen", I(p, "objektadr"));
            var tel = ag?.Elements("adtel").FirstOrDefault(t => I(t, "id") == I(p, "ansprechpartner"));
            c.Content.Add(E("id", id), Kids(p, "projektnr name ort sw"), E("status", At("id", I(p, "statusid")), A(p, "status")), Kids(p, "beschreibung bemerkung schloss"),
                E("fav", Fav(c, "projekte", id)), E("verantwortlich", I(p, "verantwortlich")), E("mandant", A(p, "mandant") == "" ? "1" : A(p, "mandant")),
                E("anzfotos", Rows("bilder").Count(b => I(b, "prj") == id)), E("anzdoks", Rows("dokumente").Count(d => I(d, "projekt") == id)),
                E("zeitbuchen", A(p, "zeitbuchen") == "0" ? 0 : 1),
                ag == null ? null : E("auftraggeber", At("id", A(ag, "id")), E("sw", A(ag, "sw")), tel == null ? null : E("adtel", At("id", A(tel, "id")),
                    At("name2", A(tel, "name")), At("email", A(tel, "email")), At("tel", A(tel, "tel1")), At("tel2", A(tel, "tel2")), At("tel3", A(tel, "tel3")), A(tel, "sn"))),
                ob == null ? null : E("objektadr", At("id", A(ob, "id")), Kids(ob, "sw anr name name2 str plz ort")),
                E("adressen", p.Elements("adresse").Select(x => E("adresse", At("id", A(x, "id")), E("bez", A(x, "bez")), E("sw", Sw(I(x, "id"))),
                    I(x, "adtel") > 0 ? E("adtel", At("id", I(x, "adtel")), A(ById("adressen", I(x, "id"))?.Elements("adtel").FirstOrDefault(t => I(t, "id") == I(x, "adtel")), "name")) : null))));
        }

        XElement Karteikarte(XElement anlage) =>
            E("karteikarte", anlage.Elements("eintrag").Select(e => E("eintrag", At("id", A(e, "id")), At("anlagelfdnr", A(anlage, "id")), At("bez", A(e, "bez")), At("kz", A(e, "kz")),
                At("pos", I(e, "pos")), At("combolfdnr", I(e, "combolfdnr")), e.Value)));

        XElement AnlageDetails(XElement a)
        {
            int id = I(a, "id");
            var haupt = ById("anlagen", I(a, "hauptnummer"));
            var geraete = Rows("anlagen").Where(x => I(x, "hauptnummer") == id).ToList();
            XElement Adr(string n) => I(a, n) > 0 ? E(n, At("id", I(a, n)), Sw(I(a, n))) : null;
            return E("anlage", E("id", id), Kids(a, "name standorttext info anlagenart zusatz1 zusatz2 zusatz3"),
                Adr("adr_standort"), Adr("adr_eigentuemer"), Adr("adr_rechnung"), Adr("adr_hausmeister"),
                E("anzkdloggesamt", Rows("kds").Count(x => I(x, "anlagennr") == id)), E("anzfotos", Rows("bilder").Count(b => I(b, "anlage") == id)),
                E("anzdokumente", Rows("dokumente").Count(d => I(d, "anlage") == id)), E("anzanlagen", geraete.Count),
                I(a, "vertragsnummer") > 0 ? E("vertragsnummer", At("id", I(a, "vertragsnummer")), A(a, "vertrag")) : null, Opt(a, "vertragsart"),
                haupt != null ? E("hauptnummer", At("id", I(haupt, "id")), A(haupt, "name")) : E("folgeanlagen", geraete.Select(g => E("folgeanlage", At("id", A(g, "id")), A(g, "name")))),
                E("Deviceid", A(a, "deviceid")), E("schluesselnr", A(a, "schluesselnr")), Karteikarte(a),
                E("messwerte", a.Elements("messwert").Select(m => new XElement(m))),
                E("warttermine", a.Elements("warttermin").Select(w => E("warttermin", At("id", A(w, "id")), Kids(w, "wartart termin terminart periode arbeit zeit")))));
        }

        void KdCheck(Call c)
        {
            int kd = c.N("lfdnr"), anlage = c.N("anlagennr");
            var zeilen = Rows("checklisten").Where(z => kd > 0 ? I(z, "kdlfdnr") == kd : I(z, "kdlfdnr") == 0 && I(z, "anlagelfdnr") == anlage).ToList();
            var anlagen = zeilen.Select(z => I(z, "anlagelfdnr")).Append(anlage).Distinct().Select(i => ById("anlagen", i)).Where(a => a != null).ToList();
            c.Content.Add(E("checkliste", zeilen.Select(z =>
                {
                    var r = new XElement(z);
                    foreach (var f in Flags) if (A(r, f) == "0") r.Attribute(f).Remove();
                    if (A(r, "ausführungsdatum") == "") r.SetAttributeValue("ausführungsdatum", "01.01.0001");
                    return r;
                })),
                E("karteikarte", anlagen.SelectMany(a => Karteikarte(a).Elements())),
                E("anlagen", anlagen.Select(a => E("anlage", At("lfdnr", A(a, "id")), At("name", A(a, "name")), At("standorttext", A(a, "standorttext")), At("hauptnummer", I(a, "hauptnummer"))))));
        }

        // Orders: the list, logbook and detail shapes differ in where numbers and texts sit.
        static (DateTime Von, DateTime Bis)? Zeitraum(XElement k)
        {
            if (Dt(A(k, "terminvon")) is DateTime v) return (v.Date, (Dt(A(k, "terminbis")) ?? v).Date);
            int j = I(k, "terminjahr"), m = I(k, "terminmonat"), w = I(k, "terminwoche");
            if (j > 0 && m > 0) return (new DateTime(j, m, 1), new DateTime(j, m, 1).AddMonths(1).AddDays(-1));
            if (j > 0 && w > 0) return (ISOWeek.ToDateTime(j, w, DayOfWeek.Monday), ISOWeek.ToDateTime(j, w, DayOfWeek.Sunday));
            if (Dt(A(k, "datum")) is DateTime d) return (d.Date, d.Date);
            return null;
        }

        static List<int> Weitere(XElement k) => A(k, "weiteremonteure").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Int).ToList();

        string StatusText(int st) => (string)Grund("kdstatusarten", "status", st.ToString())?.Element("statustext") ?? "";

        static string TerminText(XElement k)
        {
            if (Dt(A(k, "terminvon")) is DateTime v)
            {
                var b = Dt(A(k, "terminbis")) ?? v;
                return v.ToString("dd.MM.yyyy HH:mm") + " - " + b.ToString(b.Date == v.Date ? "HH:mm" : "dd.MM.yyyy HH:mm");
            }
            return Zeitraum(k)?.Von.ToString("dd.MM.yyyy") ?? "";
        }

        static IEnumerable<XElement> TerminNodes(XElement k, bool list)
        {
            if (A(k, "terminvon") != "") return new[] { E("terminvon", A(k, "terminvon")), E("terminbis", A(k, "terminbis") != "" ? A(k, "terminbis") : A(k, "terminvon")) };
            if (I(k, "terminmonat") > 0) return new[] { E("terminjahrmonat", $"{I(k, "terminjahr")}.{I(k, "terminmonat"):D2}") };
            if (I(k, "terminwoche") > 0) return new[] { E("terminjahrwoche", $"{I(k, "terminjahr")}.{I(k, "terminwoche"):D2}") };
            return list ? new[] { E("terminvon", ""), E("terminbis", "") } : new XElement[0];
        }

        (string Text, string Farbe) Prio(int nr)
        {
            var p = Grund("kdprioritaeten", "nr", nr.ToString());
            int c = Int((string)p?.Element("farbe"));
            return ((string)p?.Element("text") ?? "", $"#{c & 0xFF:X2}{(c >> 8) & 0xFF:X2}{(c >> 16) & 0xFF:X2}");
        }

        IEnumerable<XAttribute> AdrAttrs(XElement a, bool withRemarks) =>
            new[] { At("anrede", A(a, "anr")), At("name", A(a, "name")), At("name1", A(a, "name2")), At("strasse", A(a, "str")), At("plz", A(a, "plz")), At("ort", A(a, "ort")),
                At("sw", A(a, "sw")), At("tel1", A(a, "tel1")), At("tel2", A(a, "tel2")), At("tel3", A(a, "tel3")) }
            .Concat(withRemarks ? new[] { At("anmerk", A(a, "anmerk")), At("kdanmerk", A(a, "kdanm")) } : new XAttribute[0]);

        XElement KdListe(XElement k)
        {
            int st = I(k, "statusneu"), pr = I(k, "prioritaet");
            var bau = ById("adressen", I(k, "adrbau"));
            var rg = ById("adressen", I(k, "adrrg"));
            var anl = ById("anlagen", I(k, "anlagennr"));
            return E("kd", At("id", A(k, "id")), E("personal", At("name", PersName(I(k, "personal"))), I(k, "personal")),
                E("auftrnr", A(k, "auftrnr")), E("termin", TerminText(k)), Kids(k, "auftragstext anmerkung"),
                E("endedatum", A(k, "terminbis").Split(' ')[0]), Opt(k, "aenderungsdatum datum"), TerminNodes(k, true),
                E("weiteremonteure", Weitere(k).Select(w => E("monteur", At("id", w)))),
                E("statusneu", At("text", StatusText(st)), st), E("status", At("text", StatusText(st)), st / 100),
                pr > 0 ? E("prioritaet", At("text", Prio(pr).Text), At("farbe", Prio(pr).Farbe), pr) : null,
                E("adrbau", AdrAttrs(bau, true), I(bau, "id")), rg == null ? null : E("adrrg", AdrAttrs(rg, false), I(rg, "id")),
                E("anlagennr", I(anl, "id")), anl == null ? null : E("anlagenname", A(anl, "name")), anl == null ? null : E("schluesselnr", A(anl, "schluesselnr")),
                E("erledigttext", A(k, "erledigttext")), E("mattextlfdnr", I(k, "mattextlfdnr")), Opt(k, "scann"));
        }

        void Kds(Call c)
        {
            IEnumerable<XElement> hits, weitere = new XElement[0];
            if (c.D("logbuch") == "1")
            {
                hits = c.Has("adrobj") ? Rows("kds").Where(k => I(k, "adrbau") == c.N("adrobj"))
                    : c.Has("anlage") ? Rows("kds").Where(k => I(k, "anlagennr") == c.N("anlage"))
                    : Rows("kds").Where(k => A(ById("projekte", I(k, "projekt")), "projektnr") == c.D("projektnummer"));
                hits = hits.OrderByDescending(k => Zeitraum(k)?.Von ?? DateTime.MinValue);
            }
            else
            {
                var status = c.D("statuseingrenzung").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Int).ToList();
                (DateTime, DateTime)? range = null;
                if (Dt(c.D("vondatum")) is DateTime von) range = (von, Dt(c.D("bisdatum")) ?? DateTime.MaxValue);
                else if (c.N("jahr") > 0 && c.N("monat") > 0) range = (new DateTime(c.N("jahr"), c.N("monat"), 1), new DateTime(c.N("jahr"), c.N("monat"), 1).AddMonths(1).AddDays(-1));
                else if (c.N("jahr") > 0 && c.N("woche") > 0) range = (ISOWeek.ToDateTime(c.N("jahr"), c.N("woche"), DayOfWeek.Monday), ISOWeek.ToDateTime(c.N("jahr"), c.N("woche"), DayOfWeek.Sunday));
                bool Passt(XElement k)
                {
                    var z = Zeitraum(k);
                    return (status.Count == 0 || status.Contains(I(k, "statusneu"))) && (c.D("nuroffen") != "1" || I(k, "statusneu") < 300)
                        && (range == null || z == null || (z.Value.Von <= range.Value.Item2 && z.Value.Bis >= range.Value.Item1));
                }
                int p = c.N("personal");
                hits = Rows("kds").Where(k => Passt(k) && (p == 0 || I(k, "personal") == p)).OrderBy(k => Zeitraum(k)?.Von ?? DateTime.MaxValue);
                if (p > 0) weitere = Rows("kds").Where(k => Passt(k) && I(k, "personal") != p && Weitere(k).Contains(p));
            }
            var list = hits.ToList();
            c.Content.Add(E("kds", At("count", list.Count), list.Take(c.N("limit") > 0 ? c.N("limit") : 9999).Select(KdListe)));
            if (c.D("logbuch") != "1")
                c.Content.Add(E("weitere_kds", weitere.Select(k => E("kd", At("id", A(k, "id")), At("aenderungsdatum", A(k, "aenderungsdatum")), At("auftrnr", A(k, "auftrnr"))))));
        }

        void KdDetails(Call c)
        {
            var k = c.Has("ID_0") ? ById("kds", c.N("ID_0")) : Rows("kds").FirstOrDefault(x => A(x, "auftrnr") == c.D("kdauftragnr").Trim());
            if (k == null)
            {
                c.Content.Add(E("kds", At("count", 0)));
                return;
            }
            int id = I(k, "id"), st = I(k, "statusneu"), pr = I(k, "prioritaet");
            var bau = ById("adressen", I(k, "adrbau"));
            var rg = ById("adressen", I(k, "adrrg"));
            var anl = ById("anlagen", I(k, "anlagennr"));
            var prj = ById("projekte", I(k, "projekt"));
            var tel = bau?.Elements("adtel").FirstOrDefault(t => I(t, "id") == I(k, "ansprechpartner"));
            var felder = T("grunddaten").Element("kdzusatzfelder");
            XElement Feld(string n, string label) => (string)felder?.Element(label) is string bez && bez != "" ? E(n, At("bez", bez), A(k, n)) : null;
            c.Content.Add(E("kds", At("count", 1), E("kd", At("id", id), Kids(k, "auftrnr auftragstext anmerkung"),
                E("statusneu", At("id", st), StatusText(st)), E("status", At("id", st / 100), StatusText(st)),
                E("anzbilder", Rows("bilder").Count(b => I(b, "kda") == id)), E("anzdoks", Rows("dokumente").Count(d => I(d, "kd") == id)), E("mattextlfdnr", I(k, "mattextlfdnr")),
                E("kundenemail", A(k, "kundenemail")), E("mandant", A(k, "mandant") == "" ? "1" : A(k, "mandant")), Opt(k, "scann zeitvorgabe aenderungsdatum datum terminanmerkung"),
                E("termin", TerminText(k)), TerminNodes(k, false),
                prj == null ? null : E("projektnr", At("id", A(prj, "id")), A(prj, "projektnr")), prj == null ? null : E("projektname", A(prj, "name")),
                Feld("anrufer", "textanrufer"), Feld("fremdnummer1", "fremdnummer1"), Feld("fremdnummer2", "fremdnummer2"), Feld("fremdnummer3", "fremdnummer3"), Feld("zusatzcombo", "textzusatzcombo"),
                Opt(k, "personverantwortlich"), E("personal", At("id", I(k, "personal")), PersName(I(k, "personal"))),
                E("weiteremonteure", Weitere(k).Select(w => E("personal", At("id", w), PersName(w)))),
                E("anfahrt", E("fahrtzeitanzeigen", 1), E("vorgabeanzeigen", A(bau, "km") != "" ? 1 : 0), E("vorgabetext", A(bau, "km") != "" ? $"{A(bau, "km")} km" : ""), Opt(bau, "km").Select(x => E("anfahrtkm", x.Value))),
                E("beteiligte", string.Join(", ", Weitere(k).Prepend(I(k, "personal")).Select(PersName))),
                bau == null ? null : E("adrbau", At("id", A(bau, "id")), AdrAttrs(bau, true), A(bau, "sw")),
                rg == null ? null : E("adrrg", At("id", A(rg, "id")), AdrAttrs(rg, false), A(rg, "sw")),
                tel == null ? null : E("ansprechpartner", At("adtellfdnr", A(tel, "id")), At("name2", A(tel, "sn")), At("tel", A(tel, "tel1")), At("tel2", A(tel, "tel2")), At("tel3", A(tel, "tel3")), At("email", A(tel, "email")), A(tel, "name")),
                anl == null ? null : E("anlage", At("id", A(anl, "id")), At("schluesselnr", A(anl, "schluesselnr")), A(anl, "name")),
                pr > 0 ? E("prioritaet", At("id", pr), At("farbe", Prio(pr).Farbe), Prio(pr).Text) : null,
                E("kdcheckinfo", E("anz_listen", Rows("checklisten").Any(z => I(z, "kdlfdnr") == id) ? 1 : 0)),
                E("keineUnterschrift", A(k, "keineUnterschrift") == "1" ? 1 : 0), Opt(k, "lmoptionlfdnr"))));
        }

        static string Hm(string t) => t.Length >= 5 ? t[..5] : t;

        void KdSpeichern(Call c)
        {
            var bau = Need("adressen", c.N("adrbau"), 32, "Die Auftragsadresse ist unbekannt.");
            if (c.D("auftragstext").Trim() == "") throw new Fehler(33, "Der Auftragstext fehlt.");
            int id = NextId("kds");
            int nr = Rows("kds").Select(k => Int(A(k, "auftrnr"))).DefaultIfEmpty(24000).Max() + 1;
            int st = c.Has("statusneu") && c.D("statusneu") != "" ? c.N("statusneu") : c.N("status") * 100;
            var k = Add("kds", E("kd", At("id", id), At("auftrnr", nr), At("mandant", c.Mand), At("personal", c.N("persnr") > 0 ? c.N("persnr") : c.Me),
                At("statusneu", st), At("prioritaet", c.N("prioritaet")), At("adrbau", A(bau, "id")), At("adrrg", c.N("adrrg") > 0 ? c.N("adrrg") : I(bau, "rgadr")),
                At("anlagennr", c.N("anlagennr")), At("projekt", c.N("projektlfdnr")), At("hauptauftrag", c.N("hauptauftragLfdnr")),
                At("datum", (Dt(c.D("auftragsdatum")) ?? DateTime.Now).ToString("dd.MM.yyyy")), At("auftragstext", c.D("auftragstext")), At("anmerkung", c.D("anmerkung")),
                At("terminanmerkung", c.D("terminanmerkung")), At("anrufer", c.D("anrufer")), At("personverantwortlich", c.N("personverantwortlich")),
                At("zeitvorgabe", c.D("dauer")), At("aenderungsdatum", Now()), At("erfasser", c.Me)));
            if (c.D("terminvon") != "") { k.SetAttributeValue("terminvon", c.D("terminvon")); k.SetAttributeValue("terminbis", c.D("terminbis")); }
            else if (c.D("termin") != "")
            {
                string von = Hm(c.D("vonzeit") != "" ? c.D("vonzeit") : "00:00");
                k.SetAttributeValue("terminvon", $"{c.D("termin")} {von}");
                k.SetAttributeValue("terminbis", $"{c.D("termin")} {Hm(c.D("biszeit") != "" ? c.D("biszeit") : von)}");
            }
            else if (c.N("terminjahr") > 0)
                foreach (var n in new[] { "terminjahr", "terminmonat", "terminwoche" }) k.SetAttributeValue(n, c.N(n));
            c.Content.Add(E("kd_speichern", E("kd", At("id", id), nr)));
        }

        void KdUpdate(Call c)
        {
            var k = Need("kds", c.N("lfdnr"), 30, "Der Auftrag ist Solrira unbekannt.");
            foreach (var n in "statusneu prioritaet auftragstext anmerkung terminanmerkung anrufer fremdnummer1 fremdnummer2 fremdnummer3 adrbau adrrg anlagennr zeitvorgabe bueroinfo".Split(' '))
                if (c.Has(n)) k.SetAttributeValue(n, c.D(n));
            if (c.Has("monteur")) k.SetAttributeValue("personal", c.N("monteur"));
            if (c.Has("terminvon"))
                foreach (var n in new[] { "terminvon", "terminbis", "terminjahr", "terminmonat", "terminwoche" }) k.SetAttributeValue(n, c.D(n) == "" ? null : c.D(n));
            else if (c.Has("terminjahr"))
                foreach (var n in new[] { "terminvon", "terminbis", "terminjahr", "terminmonat", "terminwoche" }) k.SetAttributeValue(n, c.D(n) == "" ? null : c.D(n));
            k.SetAttributeValue("aenderungsdatum", Now());
            Dirty = true;
        }

        void Buchungen(Call c)
        {
            var von = Dt(c.D("vondatum")) ?? DateTime.MinValue;
            var bis = Dt(c.D("bisdatum")) ?? DateTime.MaxValue;
            int p = c.N("personal");
            c.Content.Add(E("buchungen", Rows("buchungen").Where(b => (p == 0 || I(b, "persnr") == p) && Dt(A(b, "datum")) is DateTime d && d >= von && d <= bis).Select(b =>
            {
                var kd = ById("kds", I(b, "kd"));
                var prj = ById("projekte", I(b, "prj"));
                var bau = ById("adressen", kd != null ? I(kd, "adrbau") : I(prj, "objektadr"));
                return E("buchung", At("id", A(b, "id")),
                    bau == null ? null : E("adrbau", At("id", A(bau, "id")), E("anrede", A(bau, "anr")), E("name", A(bau, "name")), E("nam1", A(bau, "name2")),
                        E("strasse", A(bau, "str")), E("plz", A(bau, "plz")), E("ort", A(bau, "ort")), E("suchwort", A(bau, "sw"))),
                    prj == null ? null : E("projekt", At("id", A(prj, "id")), At("projnr", A(prj, "projektnr")), A(prj, "name")),
                    kd == null ? null : E("kd", At("id", A(kd, "id")), At("auftrnr", A(kd, "auftrnr"))),
                    Kids(b, "datum arbeit"), Opt(b, "stunden arbeitswerte vonzeit biszeit anmerkung"), E("zulagen", b.Elements("zulage").Select(z => new XElement(z))));
            })));
        }

        string FarbeHex(int id) => Rows("farben").FirstOrDefault(f => I(f, "id") == id)?.Value ?? "#DCDCDC";

        string TaetName(int id) => A(ById("taetigkeiten", id), "name");

        void Aufgaben(Call c)
        {
            var teams = T("grunddaten").Element("persteam")?.Elements().Where(i => (int?)i.Element("montnr") == c.Me).Select(i => (int)i.Element("teamnr")).ToList() ?? new List<int>();
            IEnumerable<XElement> q = Rows("aufgaben");
            if (c.N("adnr") > 0) q = q.Where(a => I(a, "adr") == c.N("adnr") || I(a, "objadr") == c.N("adnr"));
            else if (c.Has("persnr")) q = q.Where(a => I(a, "persid") == c.N("persnr"));
            else if (c.Has("teamnr")) q = q.Where(a => I(a, "teamid") == c.N("teamnr"));
            else q = q.Where(a => c.D("nurteam") == "1" ? teams.Contains(I(a, "teamid")) : I(a, "persid") == c.Me || teams.Contains(I(a, "teamid")));
            if (c.Has("statuszahl")) q = q.Where(a => I(a, "statuszahl") == c.N("statuszahl"));
            if (c.N("taetigkeitlfdnr") > 0) q = q.Where(a => I(a, "taetigkeit") == c.N("taetigkeitlfdnr"));
            var von = Dt(c.D("vondatum")) ?? DateTime.MinValue;
            var bis = Dt(c.D("bisdatum")) ?? DateTime.MaxValue;
            string feld = c.N("datumseingrenzungsart") switch { 1 => "tdatum", 2 => "adatum", 3 => "geaendert", _ => null };
            if (!c.Has("datumseingrenzungsart") && c.Has("bisdatum")) q = q.Where(a => !(Dt(A(a, "tdatum")) is DateTime t) || t.Date <= bis);
            else if (feld != null) q = q.Where(a => Dt(A(a, feld)) is DateTime t && t.Date >= von && t.Date <= bis);
            var list = q.OrderBy(a => Dt(A(a, "tdatum")) ?? DateTime.MaxValue).ToList();
            c.Content.Add(E("aufgn", At("count", list.Count), At("sent", Math.Min(200, list.Count)), list.Take(200).Select(a => E("aufg", At("id", A(a, "id")),
                E("thema", A(a, "thema")), E("sw", Sw(I(a, "adr"))), E("farbe", FarbeHex(I(a, "farbe"))), E("taetigkeit", TaetName(I(a, "taetigkeit"))),
                E("adatum", A(a, "adatum")), E("statuszahl", I(a, "statuszahl")), E("tdatum", A(a, "tdatum")), E("pers", At("id", I(a, "persid")), At("teamid", I(a, "teamid")))))));
        }

        void AufgabeDetails(Call c)
        {
            if (c.N("id") > 0)
            {
                var a = Need("aufgaben", c.N("id"), 41, "Die Aufgabe wurde nicht gefunden.");
                int id = I(a, "id");
                XElement Adr(string n) => ById("adressen", I(a, n)) is XElement x ? E(n, At("id", A(x, "id")), Kids(x, "sw name name2 str plz ort")) : null;
                c.Content.Add(E("aufg", At("id", id), At("erfasser", PersName(I(a, "erfasser"))), Kids(a, "thema text ansprname ansprtel"), E("statuszahl", I(a, "statuszahl")),
                    E("adatum", A(a, "adatum")), E("anzbilder", Rows("bilder").Count(b => I(b, "aufgabe") == id)), E("anzdoks", Rows("dokumente").Count(d => I(d, "aufgabe") == id)),
                    E("ansprechpartner", At("tel", A(a, "ansprtel")), At("tel2", ""), At("tel3", ""), A(a, "ansprname")),
                    I(a, "kalendereintrag") > 0 ? E("kalendereintrag", I(a, "kalendereintrag")) : null, Kids(a, "tdatum vzeit bzeit"), Adr("adr"), Adr("objadr"),
                    E("apers", PersName(I(a, "erfasser"))), E("farbe", At("id", I(a, "farbe")), FarbeHex(I(a, "farbe"))),
                    I(a, "taetigkeit") > 0 ? E("taetigkeit", At("id", I(a, "taetigkeit")), TaetName(I(a, "taetigkeit"))) : null,
                    E("pers", At("id", I(a, "persid")), At("teamid", I(a, "teamid")), I(a, "persid") > 0 ? PersName(I(a, "persid")) : TeamName(I(a, "teamid")))));
            }
            c.Content.Add(E("taetigkeiten", Rows("taetigkeiten").Select(t => E("taetigkeit", At("id", A(t, "id")), Kids(t, "name thema text"), E("farbe", I(t, "farbe"))))),
                E("personal", Rows("personal").Select(p => E("pers", At("id", A(p, "id")), At("teamid", 0), A(p, "name")))
                    .Concat(T("grunddaten").Element("aufgabenteams")?.Elements().Select(t => E("pers", At("id", 0), At("teamid", A(t, "id")), (string)t.Element("name"))) ?? new XElement[0])),
                E("farben", Rows("farben").Select(f => E("farbe", At("id", A(f, "id")), f.Value))));
        }

        void AufgabeSpeichern(Call c)
        {
            if (c.D("thema").Trim() == "") throw new Fehler(42, "Bitte geben Sie ein Thema an.");
            XElement a;
            if (c.N("id") == 0)
                a = Add("aufgaben", E("aufg", At("id", NextId("aufgaben")), At("adatum", DateTime.Today.ToString("dd.MM.yyyy")), At("erfasser", c.Me), At("text", c.D("text"))));
            else
            {
                a = Need("aufgaben", c.N("id"), 41, "Die Aufgabe wurde nicht gefunden.");
                if (c.D("text").Trim() != "") a.SetAttributeValue("text", (A(a, "text") + "\n" + c.D("text")).Trim('\n'));
            }
            foreach (var n in "thema ansprname ansprtel tdatum".Split(' ')) a.SetAttributeValue(n, c.D(n));
            a.SetAttributeValue("vzeit", Hm(c.D("vzeit")));
            a.SetAttributeValue("bzeit", Hm(c.D("bzeit")));
            a.SetAttributeValue("taetigkeit", c.N("taetigkeit"));
            a.SetAttributeValue("farbe", c.N("farbe"));
            a.SetAttributeValue("statuszahl", c.D("erledigt") == "1" ? 1 : 0);
            var pers = c.Data.Element("pers");
            bool niemand = I(pers, "id") == 0 && I(pers, "teamid") == 0;
            a.SetAttributeValue("persid", niemand ? c.Me : I(pers, "id"));
            a.SetAttributeValue("teamid", I(pers, "teamid"));
            a.SetAttributeValue("adr", I(c.Data.Element("adr"), "id"));
            a.SetAttributeValue("objadr", I(c.Data.Element("objadr"), "id"));
            a.SetAttributeValue("geaendert", Now());
            if (c.D("kalendereintrag") == "1" && Dt(c.D("tdatum")) != null && I(a, "kalendereintrag") == 0)
            {
                var t = Add("termine", E("termin", At("id", NextId("termine")), At("persnr", I(a, "persid") > 0 ? I(a, "persid") : c.Me), At("datum", c.D("tdatum")),
                    At("vonzeit", A(a, "vzeit") == "" ? "00:00" : A(a, "vzeit")), At("biszeit", A(a, "bzeit") == "" ? "00:00" : A(a, "bzeit")),
                    At("anzeigetext", A(a, "thema")), At("langtext", A(a, "text")), At("belegart", 10), At("aufgabe", A(a, "id"))));
                a.SetAttributeValue("kalendereintrag", A(t, "id"));
            }
            Dirty = true;
            c.Header.Add(E("aufgabelfdnr", A(a, "id")));
        }

        // Calendar: stored appointments plus the appointments of the orders (ids above KdTerminBase).
        const int KdTerminBase = 1000000;
        static readonly Dictionary<int, string> Belegarten = new Dictionary<int, string>
            { [0] = "Urlaub", [1] = "Krank", [2] = "Schule", [3] = "Projekt", [4] = "Kundendienst", [5] = "Kundendienst fix", [6] = "Kundendienst online", [7] = "Bereitschaft", [10] = "Aufgabe", [11] = "Checkliste", [100] = "Termin" };
        static readonly Dictionary<int, string> Farben = new Dictionary<int, string> { [0] = "#FFB300", [1] = "#E53935", [4] = "#1565C0", [10] = "#8E24AA", [100] = "#2E7D32" };

        IEnumerable<XElement> KdTermine(int pers) => Rows("kds").Where(k => (I(k, "personal") == pers || Weitere(k).Contains(pers)) && Dt(A(k, "terminvon")) != null);

        void Termine(Call c)
        {
            int p = c.N("persnr");
            var tag = Dt(c.D("datum"))?.Date ?? DateTime.Today;
            var eigene = Rows("termine").Where(t => I(t, "persnr") == p && Dt(A(t, "datum"))?.Date == tag).Select(t => E("termin", At("id", A(t, "id")),
                E("datum", A(t, "datum")), Kids(t, "vonzeit biszeit anzeigetext"), E("backcolor", A(t, "backcolor") != "" ? A(t, "backcolor") : Farben.GetValueOrDefault(I(t, "belegart"), "#607D8B")),
                E("forecolor", A(t, "forecolor") != "" ? A(t, "forecolor") : "#FFFFFF"), E("belegart", I(t, "belegart"))));
            var kd = KdTermine(p).Where(k => Dt(A(k, "terminvon")).Value.Date == tag).Select(k =>
            {
                DateTime v = Dt(A(k, "terminvon")).Value, b = Dt(A(k, "terminbis")) ?? v;
                return E("termin", At("id", KdTerminBase + I(k, "id")), E("datum", tag.ToString("dd.MM.yyyy")), E("vonzeit", v.ToString("HH:mm")),
                    E("biszeit", b.Date == v.Date ? b.ToString("HH:mm") : "23:59"), E("anzeigetext", $"KD {A(k, "auftrnr")} {Sw(I(k, "adrbau"))}: {A(k, "auftragstext").Split('\n')[0]}"),
                    E("backcolor", Farben[4]), E("forecolor", "#FFFFFF"), E("belegart", 4));
            });
            c.Content.Add(E("termine", eigene.Concat(kd)));
        }

        void TerminDetails(Call c)
        {
            int id = c.N("id");
            var t = ById("termine", id);
            var k = id > KdTerminBase ? ById("kds", id - KdTerminBase) : null;
            if (t == null && k == null) throw new Fehler(39, "Der Termin existiert nicht mehr.");
            if (k != null)
            {
                DateTime v = Dt(A(k, "terminvon")) ?? DateTime.Today, b = Dt(A(k, "terminbis")) ?? v;
                c.Content.Add(E("termin", At("id", id), E("persnr", At("id", I(k, "personal")), PersName(I(k, "personal"))), E("anzeigetext", $"KD {A(k, "auftrnr")} {Sw(I(k, "adrbau"))}"),
                    E("langtext", A(k, "auftragstext")), E("vonzeit", v.ToString("HH:mm")), E("biszeit", b.ToString("HH:mm")), E("datum", v.ToString("dd.MM.yyyy")),
                    E("belegart", At("id", 4), Belegarten[4]), E("kda", At("id", A(k, "id")), A(k, "auftrnr")),
                    E("beteiligte", string.Join(", ", Weitere(k).Prepend(I(k, "personal")).Select(PersName))), E("terminrechte", "0000")));
                return;
            }
            var prj = ById("projekte", I(t, "projekt"));
            var kda = ById("kds", I(t, "kda"));
            c.Content.Add(E("termin", At("id", id), E("persnr", At("id", I(t, "persnr")), PersName(I(t, "persnr"))), Kids(t, "anzeigetext langtext vonzeit biszeit datum"),
                E("belegart", At("id", I(t, "belegart")), Belegarten.GetValueOrDefault(I(t, "belegart"), "")),
                kda == null ? null : E("kda", At("id", A(kda, "id")), A(kda, "auftrnr")), Opt(t, "beteiligte"), I(t, "aufgabe") > 0 ? E("aufgabe", I(t, "aufgabe")) : null,
                prj == null ? null : E("projekt", At("id", A(prj, "id")), A(prj, "projektnr")), E("terminrechte", A(t, "terminrechte") != "" ? A(t, "terminrechte") : I(t, "belegart") == 100 ? "1111" : "0000")));
        }

        void TerminSpeichern(Call c)
        {
            if (Dt(c.D("datum")) == null) throw new Fehler(38, "Das Datum des Termins ist ungültig.");
            if (c.D("anzeigetext").Trim() == "") throw new Fehler(38, "Bitte geben Sie einen Text für den Termin an.");
            Need("personal", c.N("persnr"), 31, "Der Mitarbeiter ist unbekannt.");
            var t = c.N("id") == 0 ? Add("termine", E("termin", At("id", NextId("termine")), At("belegart", 100), At("erfasser", c.Me)))
                : ById("termine", c.N("id")) ?? throw new Fehler(39, "Der Termin existiert nicht mehr.");
            foreach (var n in "persnr anzeigetext langtext datum".Split(' ')) t.SetAttributeValue(n, c.D(n));
            t.SetAttributeValue("vonzeit", Hm(c.D("von")));
            t.SetAttributeValue("biszeit", Hm(c.D("bis")));
            Dirty = true;
        }

        // Documents: ERP documents of the seed, material documents and uploaded files.
        static readonly Dictionary<int, string> DokArten = new Dictionary<int, string>
            { [0] = "Angebot", [1] = "Rechnung", [7] = "Bestellung", [8] = "Lieferschein", [12] = "Bedarfsanforderung", [14] = "KD-Material", [17] = "Stückliste", [18] = "Lagerentnahme", [20] = "Dokument" };

        static double Gp(XElement p) => Dbl(A(p, "menge")) * Dbl(A(p, "ep")) / Math.Max(1, Dbl(A(p, "pe")));

        static double Netto(XElement d) => d.Elements("position").Sum(Gp);

        void Dokumente(Call c)
        {
            var keys = new Dictionary<string, string> { ["projektlfdnr"] = "projekt", ["adrrg"] = "adrrg", ["adrobj"] = "adrobj", ["aufgabeid"] = "aufgabe", ["kdlfdnr"] = "kd", ["anlagelfdnr"] = "anlage" };
            var key = keys.FirstOrDefault(x => c.Has(x.Key));
            if (key.Key == null) throw new Fehler(40, "Die Dokumente können ohne Referenz nicht geladen werden.");
            string filter = c.D("filter").Trim().ToLower();
            int ab = c.N("abtextzaehler") > 0 ? c.N("abtextzaehler") : int.MaxValue;
            var list = Rows("dokumente").Where(d => I(d, key.Value) == c.N(key.Key) && Treffer(d, filter, "arttext nr bemerkung status orgname")
                && (c.D("nurArtikeldokumente") != "1" || d.Elements("position").Any())).OrderByDescending(d => I(d, "id")).ToList();
            c.Content.Add(E("doks", At("count", list.Count), list.Where(d => I(d, "id") < ab).Take(25).Select(d => E("dok", At("id", A(d, "id")),
                E("adrobj", At("id", I(d, "adrobj")), Sw(I(d, "adrobj"))), E("adrrg", At("id", I(d, "adrrg")), Sw(I(d, "adrrg"))),
                Kids(d, "arttext bemerkung status"), E("projektnr", A(ById("projekte", I(d, "projekt")), "projektnr")), E("anlagedatum", A(d, "anlagedatum")),
                E("gesamtnettoeuro", Num(Netto(d))), E("dateityp", A(d, "dateityp")), E("art", I(d, "art")), E("aufglfdnr", I(d, "aufgabe"))))));
        }

        void DokumentDetails(Call c)
        {
            var d = Need("dokumente", c.N("id"), 40, "Das Dokument wurde nicht gefunden.");
            var prj = ById("projekte", I(d, "projekt"));
            XElement Adr(string n, int id) => E(n, At("id", id), Sw(id));
            c.Content.Add(E("id", A(d, "id")), Kids(d, "arttext nr status"), E("projektnr", A(prj, "projektnr")), E("projektname", A(prj, "name")),
                E("kdauftrag", A(ById("kds", I(d, "kd")), "auftrnr")), Kids(d, "reg bemerkung anmerk vorbem nachbem dateityp"), E("anzpositionen", d.Elements("position").Count()),
                Adr("adressanschreiben", I(d, "adrrg")), Adr("adressanlage", I(d, "adrobj")), Adr("adressversand", I(d, "adrversand") > 0 ? I(d, "adrversand") : I(d, "adrrg")),
                E("gesamtbruttoeuro", Num(Netto(d) * 1.19)), E("gesamtnettoeuro", Num(Netto(d))),
                E("zusaetze", d.Elements("zusatz").Select(z => E("zusatz", At("key", A(z, "key")), z.Value))), Opt(d, "druckdatum nachfdatum aenddatum anlagedatum"));
        }

        void DokumentDownload(Call c)
        {
            byte[] bytes;
            string ext, titel, text = "", org = "";
            if (c.Has("bildid"))
            {
                var b = Need("bilder", c.N("bildid"), 40, "Das Bild wurde nicht gefunden.");
                bytes = BildBytes(b);
                (ext, titel, text) = (A(b, "datei") == "" ? "bmp" : A(b, "typ"), A(b, "beschreibung"), A(b, "langtext"));
            }
            else if (c.Has("kdid"))
            {
                var k = Need("kds", c.N("kdid"), 30, "Der Auftrag ist Solrira unbekannt.");
                (bytes, ext, titel) = (Bericht(k), "pdf", "Bericht " + A(k, "auftrnr"));
            }
            else
            {
                var d = Need("dokumente", c.N("id"), 40, "Das Dokument wurde nicht gefunden.");
                bytes = A(d, "datei") != "" ? ReadFile(A(d, "datei")) : d.Element("mail") != null ? Mail(d.Element("mail")) : DokPdf(d);
                (ext, titel, org) = (A(d, "datei") != "" || d.Element("mail") != null ? A(d, "dateityp") : "pdf", $"{A(d, "arttext")} {A(d, "nr")}", A(d, "orgname"));
            }
            c.Header.Add(E("guid", NewDownload(bytes)));
            c.Content.Add(E("anzfiles", Math.Max(1, (bytes.Length + DownloadBlockSize - 1) / DownloadBlockSize)), E("endung", ext), E("titel", titel), E("beschreibung", text), E("orgname", org));
        }

        // An e-mail of the seed (sender, recipients, subject, text, attachments) as an Outlook .msg file.
        static byte[] Mail(XElement m)
        {
            using var email = new MsgKit.Email(new MsgKit.Sender(A(m, "von"), A(m, "vonname")), (string)m.Element("betreff") ?? "");
            foreach (var an in A(m, "an").Split(',', StringSplitOptions.RemoveEmptyEntries)) email.Recipients.AddTo(an.Trim());
            foreach (var cc in A(m, "cc").Split(',', StringSplitOptions.RemoveEmptyEntries)) email.Recipients.AddCc(cc.Trim());
            email.SentOn = (Dt(A(m, "datum")) ?? DateTime.Now).ToUniversalTime();
            email.BodyText = (string)m.Element("text") ?? "";
            email.BodyHtml = "<html><body><p>" + System.Net.WebUtility.HtmlEncode(email.BodyText).Replace("\n", "<br>") + "</p></body></html>";
            foreach (var a in m.Elements("anhang")) email.Attachments.Add(new MemoryStream(Encoding.UTF8.GetBytes(a.Value)), A(a, "name"));
            var ms = new MemoryStream();
            email.Save(ms);
            return ms.ToArray();
        }

        IEnumerable<string> AdrZeilen(XElement a) => a == null ? new string[0] : new[] { $"{A(a, "anr")} {A(a, "name")} {A(a, "name2")}".Trim(), A(a, "str"), $"{A(a, "plz")} {A(a, "ort")}" };

        byte[] DokPdf(XElement d) => Pdf($"{A(d, "arttext")} {A(d, "nr")} vom {A(d, "anlagedatum")}",
            AdrZeilen(ById("adressen", I(d, "adrrg"))).Concat(new[] { "", A(d, "vorbem"), "" })
            .Concat(d.Elements("position").Select(p => $"{A(p, "posnr"),-5} {A(p, "artnr"),-12} {A(p, "kurztext"),-40} {A(p, "menge")} {A(p, "lme")}  je {A(p, "ep")}  = {Num(Gp(p))} EUR"))
            .Concat(new[] { "", $"Summe netto: {Num(Netto(d))} EUR", $"Summe brutto: {Num(Netto(d) * 1.19)} EUR", "", A(d, "nachbem") }));

        byte[] Bericht(XElement k)
        {
            int id = I(k, "id");
            var zeilen = new List<string> { $"Auftrag {A(k, "auftrnr")}   Termin: {TerminText(k)}   Status: {StatusText(I(k, "statusneu"))}", $"Monteur: {PersName(I(k, "personal"))}", "" };
            zeilen.AddRange(AdrZeilen(ById("adressen", I(k, "adrbau"))));
            zeilen.AddRange(new[] { "", "Auftrag:", A(k, "auftragstext"), "", "Ausgeführte Arbeiten:", A(k, "erledigttext") });
            zeilen.AddRange(Rows("buchungen").Where(b => I(b, "kd") == id).Select(b => $"{A(b, "datum")}  {PersName(I(b, "persnr"))}  {A(b, "stunden")} Std.  {A(b, "arbeit")}"));
            zeilen.Add("");
            zeilen.Add("Material:");
            zeilen.AddRange(Rows("dokumente").Where(d => I(d, "kd") == id && I(d, "art") is 14 or 18).SelectMany(d => d.Elements("position")).Select(p => $"{A(p, "menge")} {A(p, "lme")}  {A(p, "artnr")}  {A(p, "kurztext")}"));
            zeilen.Add("");
            zeilen.AddRange(Rows("unterschriften").Where(u => I(u, "kdlfdnr") == id).Select(u => $"Unterschrift {A(u, "art")}: {A(u, "text")} am {A(u, "datum")}"));
            return Pdf($"Kundendienstbericht {A(k, "auftrnr")}", zeilen);
        }

        void BilderListe(Call c)
        {
            string feld = c.D("reftyp").ToLower() switch
            {
                "projekt" or "prj" => "prj", "kd" or "kda" or "auftrag" => "kda", "aufgabe" => "aufgabe", "anlage" => "anlage", "adresse" or "adr" => "adr",
                "projektleistung" or "kdleistung" or "buchung" => "buchung", "material" => "material", "wartungsvertrag" => "vertrag", _ => c.D("reftyp").ToLower()
            };
            int ab = c.N("ab_labelid") > 0 ? c.N("ab_labelid") : int.MaxValue, anz = c.N("anz") > 0 ? c.N("anz") : 50;
            var list = Rows("bilder").Where(b => A(b, feld) == c.D("ref") && c.D("ref") != "" && I(b, "id") < ab).OrderByDescending(b => I(b, "id")).Take(anz).ToList();
            c.Content.Add(E("bilder", list.Select((b, i) => E("bild", At("id", A(b, "id")), E("hash", A(b, "hash")), E("typ", A(b, "datei") == "" ? "bmp" : A(b, "typ")),
                E("datum", (Dt(A(b, "datum")) ?? DateTime.Now).ToString("dd.MM.yyyy HH:mm:ss")), Kids(b, "beschreibung langtext"),
                i < c.N("thumbnail_limit") ? E("thumbnail", Convert.ToBase64String(BildBytes(b))) : null))));
        }

        void Materialvorlage(Call c)
        {
            var d = c.Has("textzaehler") ? ById("dokumente", c.N("textzaehler"))
                : c.Has("kdauftragid") ? ById("dokumente", I(ById("kds", c.N("kdauftragid")), "mattextlfdnr"))
                : Rows("dokumente").FirstOrDefault(x => I(x, "projekt") == c.N("projektid") && c.N("projektid") > 0 && A(x, "vorlage") == "1");
            if (d == null) return;
            c.Content.Add(E("dokument", At("labelID", A(d, "id")), E("doktyp", I(d, "art")), E("datum", A(d, "anlagedatum")), E("arttext", A(d, "arttext")),
                E("adrgsw", Sw(I(d, "adrrg"))), Kids(d, "bemerkung vorbem"),
                d.Elements("position").Select((p, i) => E("position", At("r", i + 1), E("alternativ", 0), E("artikel1lfdnr", I(p, "artikel1lfdnr")), E("art", I(p, "art")),
                    E("pos", A(p, "posnr")), Kids(p, "kurztext artnr"), E("artikelart", A(p, "artikelart") != "" ? A(p, "artikelart") : A(p, "art")), E("setkopftext", ""),
                    Kids(p, "menge"), E("katnr", I(p, "katnr")), Kids(p, "ep"), E("pe", A(p, "pe") == "" ? "1" : A(p, "pe")), E("gp", Num(Gp(p))), Kids(p, "lme ean ek")))));
        }

        (int Projekt, int Kd) Ziel(string eingabe)
        {
            eingabe = eingabe.Trim().ToLower();
            var kd = Rows("kds").FirstOrDefault(k => A(k, "auftrnr").ToLower() == eingabe && eingabe != "");
            var prj = Rows("projekte").FirstOrDefault(p => A(p, "projektnr").ToLower() == eingabe && eingabe != "");
            return (I(prj, "id"), I(kd, "id"));
        }

        void MaterialUpload(Call c)
        {
            var artDok = new Dictionary<string, XElement>();
            foreach (var d in c.Data.Descendants("dokument"))
            {
                string V(string n) => (string)d.Element(n) ?? "";
                int prj = Int(V("projektlfdnr")), kd = Int(V("kdlfdnr"));
                if (V("zuordnungsziel") != "" && Ziel(V("zuordnungsziel")) is var z && (z.Projekt > 0 || z.Kd > 0)) (prj, kd) = z;
                var (adrobj, adrrg) = Adressen(kd, prj);
                int typ = Int(A(d, "typ")), id = NextId("dokumente");
                var dok = Add("dokumente", E("dok", At("id", id), At("art", typ), At("arttext", DokArten.GetValueOrDefault(typ, "Dokument")), At("nr", $"M-{id}"),
                    At("status", "mobil erfasst"), At("projekt", prj), At("kd", kd), At("aufgabe", Int(V("aufgabelfdnr"))), At("adrobj", adrobj), At("adrrg", adrrg),
                    At("anlage", I(ById("kds", kd), "anlagennr")), At("persnr", Int(V("persnr")) > 0 ? Int(V("persnr")) : c.Me), At("anlagedatum", V("datum")),
                    At("bemerkung", V("bemerkung")), At("vorbem", V("vorbem")), At("lager", Int(V("lagerid"))), At("zuordnungsziel", V("zuordnungsziel")),
                    At("negativmenge", V("negativmenge")), At("inkdmat", V("inkdmat")), At("appdokid", A(d, "appdokid")), At("dateityp", "pdf")));
                int pos = 1;
                foreach (var p in d.Descendants("position"))
                {
                    string P(string n) => (string)p.Element(n) ?? "";
                    dok.Add(E("position", At("id", pos++), At("artid", A(p, "artid")), At("art", P("art")), At("artikelart", P("art")),
                        "posnr artnr katnr menge lme kurztext ep pe ek ean artikel1lfdnr formel sollmenge vorlagelfdnr autolager".Split(' ').Select(n => At(n, P(n)))));
                    artDok[A(p, "artid")] = dok;
                }
            }
            string zipName = Path.GetFileName((string)c.Data.Element("fotozip") ?? "");
            string zipPath = Path.Combine(FilesDir, zipName);
            if (zipName == "" || !File.Exists(zipPath)) return;
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var info = zip.GetEntry("info.xml");
                if (info != null)
                    foreach (var f in XElement.Load(info.Open()).Elements("foto"))
                    {
                        var entry = zip.GetEntry(A(f, "file"));
                        if (entry == null) continue;
                        var ms = new MemoryStream();
                        using (var s = entry.Open()) s.CopyTo(ms);
                        var dok = artDok.GetValueOrDefault(A(f, "artid"));
                        string guid = Guid.NewGuid().ToString("N"), ext = Path.GetExtension(entry.Name).TrimStart('.').ToLower();
                        Add("bilder", E("bild", At("id", NextId("bilder")), At("hash", guid), At("typ", ext), At("datum", Now()), At("beschreibung", f.Value), At("langtext", ""),
                            At("prj", I(dok, "projekt")), At("kda", I(dok, "kd")), At("material", I(dok, "id")), At("artid", A(f, "artid")), At("persnr", c.Me),
                            At("datei", WriteFile($"{guid}.{ext}", ms.ToArray()))));
                    }
            }
            File.Delete(zipPath);
        }

        void AbholIdent(Call c)
        {
            var lief = ById("adressen", c.N("adnr"));
            if (lief == null || A(lief, "lieferant") != "1") throw new Fehler(50, "Der Lieferant ist unbekannt.");
            var kd = c.Has("kdlfdnr") ? Need("kds", c.N("kdlfdnr"), 30, "Der Auftrag ist Solrira unbekannt.") : null;
            var prj = c.Has("projektnr") ? Rows("projekte").FirstOrDefault(p => A(p, "projektnr") == c.D("projektnr")) ?? throw new Fehler(21, "Das Projekt wurde nicht gefunden.") : null;
            string kommission = kd != null ? A(kd, "auftrnr") : A(prj, "projektnr");
            string nr = "";
            if (c.D("neuebestellung") == "1" && (string)T("grunddaten").Element("AbholidentKeineBestAnlegen") != "1")
            {
                nr = (Rows("abholungen").Select(x => I(x, "bestellnummer")).DefaultIfEmpty(5000).Max() + 1).ToString();
                Add("abholungen", E("abholung", At("bestellnummer", nr), At("adnr", A(lief, "id")), At("kd", I(kd, "id")), At("projekt", I(prj, "id")),
                    At("kommission", kommission), At("anmerkung", c.D("bestellanmerkung")), At("persnr", c.Me), At("datum", Now()), At("status", "offen")));
            }
            var zeilen = new List<(string, string)> { ("Kunde", A(State, "firma")), ("Lieferant", A(lief, "name")), ("Kommission", kommission), ("Abholer", A(c.Pers, "name")) };
            if (nr != "") zeilen.Add(("Bestellnummer", nr));
            c.Content.Add(E("abholxml", E("abholident", E("kdnr", Kdnr), E("lieferant", A(lief, "id")), E("kommission", kommission), E("bestellnr", nr),
                    E("abholer", A(c.Pers, "name")), E("datum", DateTime.Today.ToString("dd.MM.yyyy")), E("anmerkung", c.D("bestellanmerkung")))),
                nr == "" ? null : E("bestellnummer", nr), E("abholzeilen", zeilen.Select(z => E("zeile", At("text", z.Item1), At("wert", z.Item2)))));
        }

        void UploadZeitmeldung(Call c)
        {
            static string Norm(string s) => Dt(s)?.ToString("dd.MM.yyyy HH:mm:ss") ?? s;
            foreach (var z in c.Data.Descendants("zeitmeldung"))
            {
                string V(string n) => (string)z.Element(n) ?? "";
                int mont = Int(V("montnr")) > 0 ? Int(V("montnr")) : c.Me;
                if (V("timestamp_guid") != "" && Rows("stempel").Any(s => I(s, "montnr") == mont && A(s, "timestamp_guid") == V("timestamp_guid"))) continue;
                var ap = z.Element("auftr_proj");
                var kd = A(ap, "art") is "Auftrag" or "CustomerOrder" ? ById("kds", Int(ap.Value)) : null;
                var prj = A(ap, "art") is "Projekt" or "Project" ? ById("projekte", Int(ap.Value)) : null;
                Add("stempel", E("zeitmeldung", At("id", NextId("stempel")), At("stempel", Norm(V("stempel"))), At("created_at", Norm(V("erstellt"))),
                    At("manuell", A(z.Element("stempel"), "manuell")), At("name", V("name")), At("stempeluhrlfdnr", Int(V("vorlagen_lfdnr"))),
                    At("kdlfdnr", I(kd, "id")), At("auftragsnr", A(kd, "auftrnr")), At("projektlfdnr", I(prj, "id")), At("projektnr", A(prj, "projektnr")),
                    At("montnr", mont), At("erfasser", Int(V("erfasser")) > 0 ? Int(V("erfasser")) : c.Me), At("storniertvon", 0), At("timestamp_guid", V("timestamp_guid")),
                    At("latitude", V("latitude")), At("longitude", V("longitude"))));
            }
        }

        void UploadFiles(Call c)
        {
            var guids = c.Data.Descendants().Where(e => e.Name == "foto" || e.Name == "file" || e.Name == "dateidokument").Select(e => A(e, "guid")).ToList();
            string guid = Guid.NewGuid().ToString("N");
            c.Header.Add(E("guid", guid));
            if (guids.Count > 0 && guids.All(g => g != "" && (Rows("bilder").Any(b => A(b, "hash") == g) || Rows("dokumente").Any(d => A(d, "guid") == g))))
            {
                c.Header.Add(E("info", "vorhanden"));
                return;
            }
            int n = Int(A(c.Data, "number_chunks"));
            if (n < 1) throw new Fehler(798, "Die Anzahl der Pakete (number_chunks) fehlt.");
            Transfers[guid] = new Transfer { Meta = new XElement(c.Data), Pers = c.Pers, Chunks = n };
        }

        // A service becomes a booking of its employee and of each team member, a travel time a second one; a repeated
        // transfer (same guid) answers the bookings it made before.
        void UploadLeistung(Call c)
        {
            var l = c.Data.Element("leistung") ?? throw new Fehler(34, "Die Leistung fehlt.");
            string V(string n) => (string)l.Element(n) ?? "";
            var alt = Rows("buchungen").Where(b => A(b, "guid") == A(l, "guid") && A(l, "guid") != "" && A(l, "guid") != "0").ToList();
            if (alt.Count == 0)
            {
                var kd = Int(V("kdlfdnr")) > 0 ? Need("kds", Int(V("kdlfdnr")), 30, "Der Auftrag ist Solrira unbekannt.") : null;
                var prj = kd == null && Int(V("projektlfdnr")) > 0 ? Need("projekte", Int(V("projektlfdnr")), 21, "Das Projekt wurde nicht gefunden.") : null;
                if (kd == null && prj == null) throw new Fehler(34, "Die Leistung gehört zu keinem Auftrag und keinem Projekt.");
                if (prj != null && (A(prj, "aktiv") == "0" || A(prj, "zeitbuchen") == "0")) throw new Fehler(65, "Auf dieses Projekt können keine Zeiten gebucht werden.");
                if (Dt(V("datum")) == null) throw new Fehler(35, "Das Datum der Leistung fehlt.");
                int pers = Int(V("persnr")) > 0 ? Int(V("persnr")) : c.Me;
                foreach (int p in V("team").Split(',').Select(Int).Where(p => p > 0).Prepend(pers).Distinct())
                {
                    XElement Buchung(string art, double stunden, params object[] rest) => Add("buchungen", E("buchung", At("id", NextId("buchungen")), At("guid", A(l, "guid")),
                        At("art", art), At("persnr", p), At("kd", I(kd, "id")), At("prj", I(prj, "id")), At("datum", V("datum")), At("stunden", stunden.ToString("0.##", De)), rest));
                    alt.Add(Buchung("arbeit", Int(V("dauer")) / 60.0, At("vonzeit", V("vonzeit")), At("biszeit", V("biszeit")), At("arbeitswerte", V("arbeitswerte")),
                        At("arbeit", V("arbeit")), At("anmerkung", V("anmerkung")), "stundenart arbeitsbereich pause inrechnung ort anfahrtkm ohneberechnung zusatzarbeit".Split(' ').Select(n => At(n, V(n))),
                        l.Element("zulagen")?.Elements("zulage").Select(z => E("zulage", At("id", A(z, "id")), At("menge", A(z, "menge"))))));
                    if (Int(V("fahrtzeit")) > 0)
                        alt.Add(Buchung("fahrt", Int(V("fahrtzeit")) / 60.0, At("arbeit", "Fahrtzeit"), At("arbeitswerte", V("fahrtzeitarbeitswerte"))));
                }
            }
            var mine = alt.Where(b => I(b, "persnr") == I(alt[0], "persnr")).ToList();
            c.Content.Add(E("leistung", At("appid", A(l, "appid")), E("buchung_arbeit", I(mine.FirstOrDefault(b => A(b, "art") == "arbeit"), "id")),
                E("buchung_fahrt", I(mine.FirstOrDefault(b => A(b, "art") == "fahrt"), "id"))));
        }

        // Rows of the order's checklist take the results; a row the app added (lfdnr 0) is appended.
        void UploadCheckliste(Call c)
        {
            int kd = I(Need("kds", c.N("kdlfdnr"), 30, "Der Auftrag ist Solrira unbekannt."), "id");
            foreach (var z in c.Data.Descendants("zeile"))
            {
                var row = Rows("checklisten").FirstOrDefault(r => I(r, "lfdnr") == I(z, "lfdnr") && I(z, "lfdnr") > 0)
                    ?? Add("checklisten", E("zeile", At("lfdnr", Rows("checklisten").Select(r => I(r, "lfdnr")).DefaultIfEmpty(0).Max() + 1), At("kdlfdnr", kd), At("anlagelfdnr", I(z, "anlagelfdnr"))));
                foreach (var f in new[] { "ok", "nichtok", "korrigiert", "aktiv" }) row.SetAttributeValue(f, A(z, f) == "1" ? 1 : 0);
                foreach (var n in new[] { "anzahl", "ausführungsdatum", "bemerkung", "eingabetext", "karteilfdnr" }) row.SetAttributeValue(n, A(z, n));
                row.SetAttributeValue("persnr", c.Me);
            }
            Dirty = true;
        }

        // Completion: Erledigt (3) and FolgeauftragAngelegt (4) close the order, Folgearbeiten (2) leaves it in work;
        // the done work is the app's text or else the work texts of the order's bookings.
        void KdAbschluss(Call c)
        {
            var k = Need("kds", c.N("lfdnr"), 30, "Der Auftrag ist Solrira unbekannt.");
            int st = c.N("abschlussstatus");
            if (st == 3 || st == 4) k.SetAttributeValue("statusneu", 300);
            else if (st == 2) k.SetAttributeValue("statusneu", 100);
            string erledigt = c.D("ausgefarbeiten").Trim() != "" ? c.D("ausgefarbeiten")
                : string.Join("\n", Rows("buchungen").Where(b => I(b, "kd") == I(k, "id") && A(b, "art") != "fahrt" && A(b, "arbeit") != "").Select(b => A(b, "arbeit")).Distinct());
            k.SetAttributeValue("erledigttext", erledigt);
            foreach (var n in new[] { "bueroinfo", "kundenemail", "lmoptionlfdnr", "folgeauftrag" })
                if (c.D(n) != "" && c.D(n) != "0") k.SetAttributeValue(n, c.D(n));
            k.SetAttributeValue("berichtsenden", c.D("bericht"));
            k.SetAttributeValue("abschlussdatum", c.D("datum"));
            k.SetAttributeValue("aenderungsdatum", Now());
            Dirty = true;
        }

        // The fields the app edits; name and kind stay as Solrira has them.
        void UploadAnlage(Call c)
        {
            var a = Need("anlagen", c.N("id"), 22, "Die Anlage wurde nicht gefunden.");
            if (c.D("deviceid") != "" && Rows("anlagen").Any(x => x != a && A(x, "deviceid") == c.D("deviceid")))
                throw new Fehler(23, "Die Geräte-ID ist bereits einer anderen Anlage zugeordnet.");
            foreach (var n in "standorttext info deviceid zusatz1 zusatz2 zusatz3".Split(' '))
                if (c.Has(n)) a.SetAttributeValue(n, c.D(n));
            Dirty = true;
        }

        // Record card: changed values replace the old ones, an entry the app added (id 0) is appended.
        void UploadKarteikarte(Call c)
        {
            var a = Need("anlagen", c.N("anlageid"), 22, "Die Anlage wurde nicht gefunden.");
            foreach (var e in c.Data.Descendants("eintrag"))
            {
                var row = a.Elements("eintrag").FirstOrDefault(x => I(x, "id") == I(e, "id") && I(e, "id") > 0)
                    ?? new XElement("eintrag", At("id", Rows("anlagen").SelectMany(x => x.Elements("eintrag")).Select(x => I(x, "id")).DefaultIfEmpty(0).Max() + 1));
                if (row.Parent == null) a.Add(row);
                foreach (var n in new[] { "bez", "kz", "pos", "combolfdnr" }) if (A(e, n) != "") row.SetAttributeValue(n, A(e, n));
                row.Value = e.Value;
            }
            Dirty = true;
        }
    }
}
