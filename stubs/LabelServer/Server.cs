// Stand-in for the vendor's backend "Solrira": the admin server (get_socket), the relay (send_request, send_file,
// check_transfer, download_file) and the file API (app_material_api.php, app_download_api.php, app_upload_api.php),
// written from shared/map/server-api.md and the app's own request and parse code. One HTTP listener on 127.0.0.1
// serves all three; its state lives in one data folder (state.xml + files/), first filled from the shipped seed.xml.
// It never answers a licence package (paket); the XML requests themselves are in Requests.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LabelServer
{
    public partial class Server : IDisposable
    {
        readonly HttpListener Listener = new HttpListener();
        readonly object Lock = new object();
        readonly Dictionary<string, Transfer> Transfers = new Dictionary<string, Transfer>();
        readonly Dictionary<string, byte[]> Downloads = new Dictionary<string, byte[]>();
        readonly Queue<string> DownloadOrder = new Queue<string>();
        bool Dirty;

        public int Port { get; private set; }
        public string DataDir { get; private set; }
        public string BaseUrl => $"http://127.0.0.1:{Port}/";
        public string AdminUrl => BaseUrl + "api/index.php";
        public string RelayUrl => BaseUrl + "api/label.php";
        public string FilesUrl => BaseUrl + "file_api/";
        public int DownloadBlockSize { get; set; } = 100000;
        public TextWriter Log { get; set; }
        public XElement State { get; private set; }
        public string Kdnr => A(State, "kdnr");
        string FilesDir => Path.Combine(DataDir, "files");

        class Transfer { public XElement Meta; public XElement Pers; public int Chunks; public Dictionary<int, string> Parts = new Dictionary<int, string>(); }

        class Form
        {
            public Dictionary<string, string> F = new Dictionary<string, string>();
            public List<(string Name, string File, byte[] Data)> Files = new List<(string, string, byte[])>();
            public string this[string k] => F.TryGetValue(k, out var v) ? v : "";
        }

        public static Server Start(int port, string dataDir, string seedFile = null)
        {
            var s = new Server { DataDir = Path.GetFullPath(dataDir) };
            Directory.CreateDirectory(s.FilesDir);
            string statePath = Path.Combine(s.DataDir, "state.xml");
            if (File.Exists(statePath))
                s.State = XElement.Load(statePath);
            else
            {
                using (var seed = seedFile != null ? File.OpenRead(seedFile) : typeof(Server).Assembly.GetManifestResourceStream("LabelServer.seed.xml"))
                    s.State = ResolveDates(XElement.Load(seed));
                s.Save();
            }
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            s.Port = port;
            s.Listener.Prefixes.Add(s.BaseUrl);
            s.Listener.Start();
            _ = Task.Run(s.Loop);
            return s;
        }

        public void Stop()
        {
            if (Listener.IsListening) Listener.Stop();
            Listener.Close();
        }

        public void Dispose() => Stop();

        // The seed writes dates relative to the first start: "heute", "heute+3", "heute-10 08:30".
        static XElement ResolveDates(XElement seed)
        {
            var rx = new Regex(@"^heute([+-]\d+)?( \d\d:\d\d(:\d\d)?)?$");
            string Fix(string v)
            {
                var m = rx.Match(v.Trim());
                return m.Success ? DateTime.Today.AddDays(m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0).ToString("dd.MM.yyyy") + m.Groups[2].Value : v;
            }
            foreach (var e in seed.DescendantsAndSelf())
            {
                foreach (var a in e.Attributes()) a.Value = Fix(a.Value);
                if (!e.HasElements && !e.IsEmpty) e.Value = Fix(e.Value);
            }
            return seed;
        }

        void Save()
        {
            string path = Path.Combine(DataDir, "state.xml");
            State.Save(path + ".tmp");
            File.Move(path + ".tmp", path, true);
            Dirty = false;
        }

        async Task Loop()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await Listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        void Serve(HttpListenerContext ctx)
        {
            try
            {
                var ms = new MemoryStream();
                ctx.Request.InputStream.CopyTo(ms);
                var form = ReadForm(ms.ToArray(), ctx.Request.ContentType ?? "");
                (byte[] Body, string Type) answer;
                lock (Lock)
                {
                    answer = ctx.Request.Url.AbsolutePath switch
                    {
                        "/api/index.php" => Admin(form),
                        "/api/label.php" => Relay(form),
                        "/file_api/app_material_api.php" => MaterialApi(form),
                        "/file_api/app_download_api.php" => DownloadApi(form),
                        "/file_api/app_upload_api.php" => UploadApi(form),
                        _ => (null, null)
                    };
                    if (Dirty) Save();
                }
                if (answer.Body == null) ctx.Response.StatusCode = 404;
                else
                {
                    ctx.Response.ContentType = answer.Type;
                    ctx.Response.ContentLength64 = answer.Body.Length;
                    ctx.Response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
                }
            }
            catch (Exception ex)
            {
                Log?.WriteLine("Fehler: " + ex);
                try { ctx.Response.StatusCode = 500; } catch (Exception) { }
            }
            try { ctx.Response.Close(); } catch (Exception) { }
        }

        static Form ReadForm(byte[] body, string contentType)
        {
            var f = new Form();
            var b = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?");
            if (contentType.StartsWith("multipart/") && b.Success)
            {
                var sep = Encoding.ASCII.GetBytes("--" + b.Groups[1].Value);
                int pos = body.AsSpan().IndexOf(sep);
                while (pos >= 0)
                {
                    int start = pos + sep.Length + 2;
                    int next = start > body.Length ? -1 : body.AsSpan(start).IndexOf(sep);
                    if (next < 0) break;
                    next += start;
                    int head = body.AsSpan(start).IndexOf("\r\n\r\n"u8) + start;
                    string headers = Encoding.UTF8.GetString(body, start, head - start);
                    var data = body[(head + 4)..(next - 2)];
                    string name = Regex.Match(headers, @";\s*name=(""([^""]*)""|([^;\r\n]+))") is var n && n.Success ? n.Groups[2].Value + n.Groups[3].Value : "";
                    var fn = Regex.Match(headers, @";\s*filename=(""([^""]*)""|([^;\r\n]+))");
                    if (fn.Success) f.Files.Add((name, fn.Groups[2].Value + fn.Groups[3].Value, data));
                    else f.F[name] = Encoding.UTF8.GetString(data);
                    pos = next;
                }
            }
            else
                foreach (var kv in Encoding.UTF8.GetString(body).Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    int i = kv.IndexOf('=');
                    f.F[WebUtility.UrlDecode(i < 0 ? kv : kv[..i])] = i < 0 ? "" : WebUtility.UrlDecode(kv[(i + 1)..]);
                }
            return f;
        }

        public static string Md5(string s, Encoding enc = null) => Convert.ToHexStringLower(MD5.HashData((enc ?? Encoding.UTF8).GetBytes(s)));

        static (byte[], string) Text(string s, string type = "text/plain; charset=utf-8") => (new UTF8Encoding(false).GetBytes(s), type);

        static (byte[], string) Xml(XElement root) => Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + root.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");

        static XElement Envelope(string root, int error, string text, params object[] rest) =>
            new XElement(root, new XElement("header", new XElement("error", error), new XElement("errortext", text)), rest);

        bool KdnrOk(Form f, string keyField) => f["kdnr"] == Kdnr && f[keyField] == Md5(Kdnr)[..10];

        (byte[], string) Admin(Form f)
        {
            Log?.WriteLine($"admin {f["cmd"]} kdnr={f["kdnr"]}");
            if (f["cmd"] != "get_socket") return Text("Error Unbekanntes Kommando.");
            if (!KdnrOk(f, "key")) return Text("Error Die Kundennummer ist unbekannt.");
            return Text($"{RelayUrl};{Port}");
        }

        (byte[], string) Relay(Form f)
        {
            string cmd = f["cmd"];
            if (!KdnrOk(f, "checksum") || f["port"] != Port.ToString())
                return cmd == "download_file" ? (null, null) : Xml(Envelope("labelmobile", 999, "Die Kundennummer oder der Socket ist diesem Server unbekannt."));
            switch (cmd)
            {
                case "send_request": return Xml(SendRequest(f["xml"]));
                case "send_file":
                    if (!Transfers.TryGetValue(f["guid"], out var t) || !int.TryParse(f["nummer"], out int nr) || nr < 1 || nr > t.Chunks)
                        return Xml(Envelope("labelmobile", 799, "Die Übertragung oder das Paket ist unbekannt."));
                    t.Parts[nr] = f["base64"];
                    Log?.WriteLine($"send_file {f["guid"]} {nr}/{t.Chunks}");
                    return Xml(Envelope("labelmobile", 0, ""));
                case "check_transfer":
                    Log?.WriteLine($"check_transfer {f["guid"]}");
                    if (!Transfers.TryGetValue(f["guid"], out t))
                        return Xml(Envelope("labelmobile", 799, "Die Übertragung ist unbekannt."));
                    if (t.Parts.Count != t.Chunks)
                        return Xml(Envelope("labelmobile", 799, $"Es sind erst {t.Parts.Count} von {t.Chunks} Paketen angekommen."));
                    var zip = Enumerable.Range(1, t.Chunks).SelectMany(i => Convert.FromBase64String(t.Parts[i])).ToArray();
                    using (var archive = new ZipArchive(new MemoryStream(zip)))
                        StoreTransfer(t, archive);
                    Transfers.Remove(f["guid"]);
                    return Xml(Envelope("labelmobile", 0, ""));
                case "download_file":
                    var m = Regex.Match(f["filename"], @"^(.+)_(\d+)$");
                    if (!m.Success || !Downloads.TryGetValue(m.Groups[1].Value, out var bytes)) return (null, null);
                    int block = int.Parse(m.Groups[2].Value), from = (block - 1) * DownloadBlockSize;
                    if (block < 1 || from >= Math.Max(bytes.Length, 1)) return (null, null);
                    Log?.WriteLine($"download_file {f["filename"]}");
                    return Text(Convert.ToBase64String(bytes, from, Math.Min(DownloadBlockSize, bytes.Length - from)));
            }
            return Xml(Envelope("labelmobile", 2, $"Das Kommando '{cmd}' ist unbekannt."));
        }

        string NewDownload(byte[] bytes)
        {
            string guid = Guid.NewGuid().ToString("N");
            Downloads[guid] = bytes;
            DownloadOrder.Enqueue(guid);
            if (DownloadOrder.Count > 50) Downloads.Remove(DownloadOrder.Dequeue());
            return guid;
        }

        byte[] ReadFile(string name) => File.ReadAllBytes(Path.Combine(FilesDir, Path.GetFileName(name)));

        string WriteFile(string name, byte[] data)
        {
            name = Path.GetFileName(name);
            File.WriteAllBytes(Path.Combine(FilesDir, name), data);
            return name;
        }

        // F1: material photos (a ZIP kept until material_upload names it) and the mobile catalogue.
        (byte[], string) MaterialApi(Form f)
        {
            Log?.WriteLine($"app_material_api {f["cmd"]}");
            if (f["kdnr"] != Kdnr) return Text("Die Kundennummer ist unbekannt.");
            if (f["cmd"] == "upload_material_bilder")
            {
                var zip = f.Files.FirstOrDefault(x => x.Name == "file");
                if (zip.Data == null) return Text("Es wurde keine Datei übertragen.");
                WriteFile(zip.File, zip.Data);
                return Text("");
            }
            if (f["cmd"] != "download_dalvelia_katalog") return Text("Unbekanntes Kommando.");
            var kataloge = Rows("kataloge").Where(k => A(k, "dalvelia") != "0").ToList();
            if (kataloge.Count == 0) return Text("");
            var xml = new XElement("dalvelia",
                new XElement("kataloge", kataloge.Select(k => new XElement("katalog", new XAttribute("nummer", A(k, "id")), new XAttribute("dalvelia", 1), A(k, "name")))),
                new XElement("artikel", Rows("artikel").Where(a => kataloge.Any(k => A(k, "id") == A(a, "katalognr"))).Select(a =>
                    new XElement("Material", new XAttribute("katalognr", A(a, "katalognr")), new XAttribute("artnr", A(a, "artnr")),
                        new XElement("Kurztext", A(a, "kurztext")), new XElement("LME", A(a, "lme")), new XElement("SW", A(a, "sw")),
                        new XElement("Preis", A(a, "preis")), new XElement("EAN", A(a, "ean")), new XElement("PE", A(a, "pe")), new XElement("EK", A(a, "ek"))))));
            return (Zip(("dalvelia.xml", Encoding.UTF8.GetBytes(xml.ToString()))), "application/zip");
        }

        static byte[] Zip(params (string Name, byte[] Data)[] entries)
        {
            var ms = new MemoryStream();
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var (name, data) in entries)
                    using (var s = z.CreateEntry(name).Open()) s.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        // F3: photos as a ZIP with info.xml (request foto_download).
        (byte[], string) DownloadApi(Form f)
        {
            var req = XElement.Parse(f["xml"]);
            var session = Session(f["authkey"] != "" ? f["authkey"] : (string)req.Element("auth"));
            Log?.WriteLine($"app_download_api {(string)req.Element("request")}");
            if (f["kdnr"] != Kdnr || session == null) return (null, null);
            var bilder = req.Descendants("file").Select(x => ById("bilder", I(x, "label_id"))).Where(b => b != null).ToList();
            var info = new XElement("files", bilder.Select(b => new XElement("file", new XAttribute("guid", A(b, "hash")), new XAttribute("label_id", A(b, "id")), new XAttribute("typ", A(b, "typ")),
                new XElement("projektid", I(b, "prj")), new XElement("projekt", A(ById("projekte", I(b, "prj")), "projektnr")),
                new XElement("kd", I(b, "kda")), new XElement("anlage", I(b, "anlage")), new XElement("aufgabe", I(b, "aufgabe")))));
            return (Zip(bilder.Select(b => (A(b, "hash") + "." + A(b, "typ"), BildBytes(b))).Append(("info.xml", Encoding.UTF8.GetBytes(info.ToString()))).ToArray()), "application/zip");
        }

        // F4: legacy v2 upload (root <prisaro>), files in parts files[] in the order of the XML entries.
        (byte[], string) UploadApi(Form f)
        {
            var req = XElement.Parse(f["xml"]);
            string root = req.Name.LocalName;
            var session = Session(f["authkey"] != "" ? f["authkey"] : (string)req.Element("auth"));
            Log?.WriteLine($"app_upload_api {(string)req.Element("request")} files={f.Files.Count}");
            if (f["kdnr"] != Kdnr || session == null) return Xml(Envelope(root, 5, "Ihre Authentifizierung ist abgelaufen."));
            var pers = ById("personal", I(session, "persnr"));
            var parts = f.Files.ToList();
            foreach (var x in req.Descendants().Where(e => e.Name == "foto" || e.Name == "file"))
            {
                string guid = A(x, "guid");
                var part = parts.FirstOrDefault(p => p.File.StartsWith(guid) && guid != "");
                if (part.Data == null) part = parts.FirstOrDefault();
                if (part.Data == null) return Xml(Envelope(root, 799, $"Zur Datei '{(string)x.Element("filename")}' fehlt der Inhalt."));
                parts.Remove(part);
                StoreFile(x, part.Data, Path.GetExtension(part.File).TrimStart('.'), pers, x.Name == "foto");
            }
            return Xml(Envelope(root, 0, ""));
        }

        // upload_files metadata + the assembled ZIP: photos, other files, file documents, signatures.
        void StoreTransfer(Transfer t, ZipArchive zip)
        {
            byte[] Entry(string guid, out string ext)
            {
                var e = zip.Entries.FirstOrDefault(z => Path.GetFileNameWithoutExtension(z.Name) == guid) ?? (zip.Entries.Count == 1 ? zip.Entries[0] : null);
                ext = e == null ? "" : Path.GetExtension(e.Name).TrimStart('.');
                if (e == null) return null;
                using var ms = new MemoryStream();
                using (var s = e.Open()) s.CopyTo(ms);
                return ms.ToArray();
            }
            foreach (var x in t.Meta.Descendants().Where(e => e.Name == "foto" || e.Name == "file" || e.Name == "dateidokument"))
            {
                var data = Entry(A(x, "guid"), out string ext);
                if (data != null) StoreFile(x, data, ext, t.Pers, x.Name == "foto");
            }
            foreach (var x in t.Meta.Descendants().Where(e => e.Name == "unterschrift_monteur" || e.Name == "unterschrift_kunde"))
            {
                var data = Entry(A(x, "guid"), out string ext);
                if (data == null) continue;
                var u = new XElement("unterschrift", new XAttribute("id", NextId("unterschriften")), new XAttribute("art", x.Name == "unterschrift_kunde" ? "kunde" : "monteur"),
                    x.Attributes().Where(a => a.Name != "bericht"), new XAttribute("persnr", A(t.Pers, "id")), new XAttribute("datum", Now()));
                u.SetAttributeValue("datei", WriteFile($"sig_{A(u, "id")}.{ext}", data));
                Add("unterschriften", u);
            }
        }

        // A photo becomes a row of "bilder"; any other file (and every file document) a row of "dokumente".
        void StoreFile(XElement x, byte[] data, string ext, XElement pers, bool isImage)
        {
            string V(string n) => (string)x.Element(n) ?? "";
            string guid = A(x, "guid") != "" ? A(x, "guid") : Guid.NewGuid().ToString("N");
            if (ext == "") ext = "bin";
            if (isImage)
            {
                if (Rows("bilder").Any(b => A(b, "hash") == guid)) return;
                int id = NextId("bilder");
                Add("bilder", new XElement("bild", new XAttribute("id", id), new XAttribute("hash", guid), new XAttribute("typ", ext.ToLower()), new XAttribute("datum", Now()),
                    new XAttribute("beschreibung", V("bezeichnung") != "" ? V("bezeichnung") : V("filename")), new XAttribute("langtext", V("beschreibung")),
                    new XAttribute("prj", Int(V("prj"))), new XAttribute("kda", Int(V("kda"))), new XAttribute("aufgabe", Int(V("aufgabe"))),
                    new XAttribute("anlage", Int(V("anlage"))), new XAttribute("adr", Int(V("adresse"))), new XAttribute("buchung", Int(V("buchung_arbeit"))), new XAttribute("persnr", A(pers, "id")), new XAttribute("datei", WriteFile($"{guid}.{ext}", data))));
                return;
            }
            if (Rows("dokumente").Any(d => A(d, "guid") == guid)) return;
            int prj = Int(V("prj") + V("projektid")), kd = Int(V("kda") + V("kdauftragid")), aufg = Int(V("aufgabe") + V("aufgabeid"));
            var (adrobj, adrrg) = Adressen(kd, prj);
            int did = NextId("dokumente");
            Add("dokumente", new XElement("dok", new XAttribute("id", did), new XAttribute("guid", guid), new XAttribute("art", 20),
                new XAttribute("arttext", V("dateityp") != "" ? V("dateityp") : "Dokument"), new XAttribute("nr", $"D-{did}"), new XAttribute("status", "mobil hochgeladen"),
                new XAttribute("projekt", prj), new XAttribute("kd", kd), new XAttribute("aufgabe", aufg), new XAttribute("adrobj", adrobj), new XAttribute("adrrg", adrrg),
                new XAttribute("bemerkung", V("bemerkung") != "" ? V("bemerkung") : V("beschreibung")), new XAttribute("vorbem", V("vorbemerkung")),
                new XAttribute("anlagedatum", V("datum") != "" ? V("datum") : DateTime.Today.ToString("dd.MM.yyyy")), new XAttribute("dateityp", ext.ToLower()),
                new XAttribute("orgname", V("filename") + V("dateiname")), new XAttribute("persnr", A(pers, "id")), new XAttribute("datei", WriteFile($"{guid}.{ext}", data))));
        }

        (int, int) Adressen(int kd, int prj)
        {
            var k = ById("kds", kd);
            if (k != null) return (I(k, "adrbau"), I(k, "adrrg"));
            var p = ById("projekte", prj);
            return (I(p, "objektadr"), I(p, "auftraggeber"));
        }

        byte[] BildBytes(XElement b) => A(b, "datei") != "" ? ReadFile(A(b, "datei")) : Bmp(A(b, "farbe"));

        // Seed photos have no file, only a colour: they are drawn as a small BMP.
        static byte[] Bmp(string hex, int w = 64, int h = 48)
        {
            var c = Convert.FromHexString((hex == "" ? "#808080" : hex).TrimStart('#'));
            int row = (w * 3 + 3) & ~3;
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write("BM"u8); bw.Write(54 + row * h); bw.Write(0); bw.Write(54);
            bw.Write(40); bw.Write(w); bw.Write(h); bw.Write((short)1); bw.Write((short)24); bw.Write(0); bw.Write(row * h); bw.Write(2835); bw.Write(2835); bw.Write(0); bw.Write(0);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int shade = (x / 8 + y / 8) % 2 == 0 ? 0 : 30;
                    bw.Write((byte)Math.Max(0, c[2] - shade)); bw.Write((byte)Math.Max(0, c[1] - shade)); bw.Write((byte)Math.Max(0, c[0] - shade));
                }
                for (int p = w * 3; p < row; p++) bw.Write((byte)0);
            }
            return ms.ToArray();
        }

        // A plain one-font PDF (WinAnsi) for ERP documents and service reports.
        static byte[] Pdf(string title, IEnumerable<string> lines)
        {
            var enc = Encoding.Latin1;
            var pages = new[] { title, "" }.Concat(lines.SelectMany(l => (l ?? "").Replace("\r", "").Split('\n'))).Chunk(52).ToList();
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var kids = new List<string>();
            foreach (var page in pages)
            {
                var sb = new StringBuilder("BT /F1 10 Tf 50 800 Td 14 TL\n");
                foreach (var l in page)
                    sb.Append('(').Append(l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
                sb.Append("ET");
                objs.Add($"<< /Length {enc.GetByteCount(sb.ToString())} >>\nstream\n{sb}\nendstream");
                objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count} 0 R >>");
                kids.Add($"{objs.Count} 0 R");
            }
            objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";
            var ms = new MemoryStream();
            void W(string s) { var b = enc.GetBytes(s); ms.Write(b, 0, b.Length); }
            W("%PDF-1.4\n");
            var offsets = new List<long>();
            for (int i = 0; i < objs.Count; i++) { offsets.Add(ms.Position); W($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
            long xref = ms.Position;
            W($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) W($"{o:D10} 00000 n \n");
            W($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return ms.ToArray();
        }

        // Data helpers: every table is a child element of the state root, every row an element with attributes.
        XElement T(string table)
        {
            var t = State.Element(table);
            if (t == null) State.Add(t = new XElement(table));
            return t;
        }

        IEnumerable<XElement> Rows(string table) => T(table).Elements();

        XElement ById(string table, int id) => id <= 0 ? null : Rows(table).FirstOrDefault(e => I(e, "id") == id);

        int NextId(string table) => Rows(table).Select(e => I(e, "id")).DefaultIfEmpty(0).Max() + 1;

        XElement Add(string table, XElement row)
        {
            T(table).Add(row);
            Dirty = true;
            return row;
        }

        static string A(XElement e, string n) => (string)e?.Attribute(n) ?? "";

        static int I(XElement e, string n) => Int(A(e, n));

        static int Int(string s) => int.TryParse(s?.Trim(), out int v) ? v : 0;

        static readonly CultureInfo De = new CultureInfo("de-DE");

        static DateTime? Dt(string s) =>
            DateTime.TryParse(s, De, DateTimeStyles.None, out var d) || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : null;

        static string Now() => DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

        static double Dbl(string s)
        {
            s = (s ?? "").Trim();
            if (s.Contains(',')) s = s.Replace(".", "").Replace(',', '.');
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) ? v : 0;
        }

        static string Num(double v) => v.ToString("#,##0.00", De);
    }
}
