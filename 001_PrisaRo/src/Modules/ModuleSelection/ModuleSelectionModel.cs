/*
 * Downloads master data for the given Kdnr, Mandant and Auth values and copies it into the local
 * SQLite tables and the settings store. Update builds the request, sends it through HttpHandler
 * and passes the response XML to the static ImportGrunddaten only when validation returns an empty
 * string. ImportGrunddaten reads the sections under labelmobile/content in a fixed order. It uses
 * one SqliteDB for the tables and Einstellung.Schreiben for single values. Tables are handled in
 * three ways: cleared and rebuilt on every import; rebuilt only when the response carries entries;
 * or kept and refreshed by LabelId, with rows that are no longer sent either removed or flagged
 * inactive.
 */
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Threading.Tasks;
using PrisaRo.Modules.ModuleTemplate;
using PrisaRo.Data;
using PrisaRo.Data.Database;
using PrisaRo.Models;
using Personal = PrisaRo.Data.Personal;
using Stundenart = PrisaRo.Data.Stundenart;


namespace PrisaRo.Modules.ModuleSelection
{
    public class ModuleSelectionModel : BaseModel
    {

        /// <summary>
        /// previousPageTitle goes to BaseModel, while this page's PageTitle is fixed to "PrisaRo"
        /// whatever the caller passes.
        /// </summary>
        public ModuleSelectionModel(string previousPageTitle) : base(previousPageTitle)
        {
            PageTitle = "PrisaRo";
        }


        /// <summary>
        /// Holds the three values that Update sends as the request parameters kdnr, mandant and
        /// auth.
        /// </summary>
        public class GrunddatenParameters : UpdateParameters
        {
            public string Kdnr { get; set; }
            public string Mandant { get; set; }
            public string Auth { get; set; }
        }
        /// <summary>
        /// Returns an empty string on success; any non-empty text from response validation is
        /// handed back unchanged, and nothing is imported in that case.
        /// </summary>
        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            // The cast is unchecked, so passing any other UpdateParameters type throws
            // InvalidCastException here.
            var parameters = (GrunddatenParameters)updateParameters;

            // The values come straight from the parameters with no check, so a property that was
            // never set reaches PrepareRequestXml as null.
            IDictionary<string, string> requestParams = new Dictionary<string, string>
            {
                { "kdnr", parameters.Kdnr },
                { "mandant", parameters.Mandant },
                {"auth", parameters.Auth },
            };

            // ResponseXml is read inside the using block, before the handler is disposed.
            using (HttpHandler handler = new HttpHandler())
            {
                handler.PrepareRequestXml(HttpHandler.Request.Grunddaten, requestParams);
                // An empty string means the response passed validation; any other text is treated
                // as the error message for the caller.
                var result = await handler.SendRequestAndValidateResponse(true);
                if (result != "")
                    return result;

                // The import runs synchronously after the await, so the returned task completes
                // only once every table and setting below has been processed, and any import
                // exception surfaces through that task.
                ImportGrunddaten(handler.ResponseXml);

                return "";
            }
        }

        /// <summary>
        /// A missing required element or attribute, or non-numeric text given to int.Parse, throws
        /// and ends the import at that point; this method does not undo changes already committed
        /// by earlier SaveChanges calls.
        /// </summary>
        public static void ImportGrunddaten(XmlDocument responseXml)
        {
            // This one context serves every table below. Einstellung and the other static
            // importers are called during its lifetime but are not given it.
            using (var db = new SqliteDB())
            {
                // Feature flags are read from the same response before any setting or table.
                Feature.ReadFeaturesFromResponse(responseXml, true);

                // Each setting below is written only when its element exists; when the server
                // omits one, the value from an earlier import is not overwritten here.
                XmlNode einstellungNode = responseXml.SelectSingleNode("labelmobile/content/AufgabeEmailSenden");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.AufgabeEmailSenden, einstellungNode.InnerText);
                
                // setting is a second variable for the same kind of node and is reused later only
                // for MaterialSofortVerbaut.
                XmlNode setting = responseXml.SelectSingleNode("labelmobile/content/AufgabeEmailSendenTeam");
                if (setting != null)
                    Einstellung.Schreiben(Einstellung.Keys.AufgabeTeamEmailSenden, setting.InnerText);

                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/AufgabeKeineEigeneEmailSenden");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.AufgabeKeineEigeneEmailSenden, einstellungNode.InnerText);
                
                // AwZeit is read from the zeitenbuchen subsection, not directly under content, and
                // is stored under ArbeitswertInMinuten.
                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/zeitenbuchen/AwZeit");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.ArbeitswertInMinuten, einstellungNode.InnerText);

                // Both nodes are passed even when absent, so LabelVersion receives null for a
                // missing version or date element.
                LabelVersion.ReadLabelVersionInformationFromXmlResponse(
                    responseXml.SelectSingleNode("labelmobile/content/solriraversion"), 
                    responseXml.SelectSingleNode("labelmobile/content/solriradatum"));
                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/anzahlgeraete");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.NumberLoggedInDevices, einstellungNode.InnerText);
                
                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/buchungenmonate");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.Buchungenmonate, einstellungNode.InnerText);
                
                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/UnterschriftHinweis");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.UnterschriftHinweis, einstellungNode.InnerText);
                
                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/Fotodokumentation");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.Fotodokumentationspflicht, einstellungNode.InnerText);
                
                // These zeitenbuchen values are stored as raw text; no number check is made here,
                // so whatever the server sends is written as is.
                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/zeitenbuchen/tage_rueckwirkend");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.TageRueckwirkend, einstellungNode.InnerText);
                
                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/zeitenbuchen/maximal_bis_monatsanfang");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.MaximalBisMonatsanfang, einstellungNode.InnerText);
                
                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/zeitenbuchen/editieren_zulassen");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.EditierenZulassen, einstellungNode.InnerText);
                
                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/zeitenbuchen/tage_im_voraus");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.TageImVoraus, einstellungNode.InnerText);
                
                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/zeitenbuchen/zwpruefung");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.ZwPruefung, einstellungNode.InnerText);

                setting = responseXml.SelectSingleNode("labelmobile/content/MaterialSofortVerbaut");
                if (setting != null)
                    Einstellung.Schreiben(Einstellung.Keys.MaterialSofortVerbaut, setting.InnerText);

                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/KeinMaterialMitMenge0");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.KeinMaterialMitMenge0, einstellungNode.InnerText);

                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/checkkorr");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.CheckKorrText, einstellungNode.InnerText);

                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/AbholidentKeineBestAnlegen");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.AbholidentKeineBestellungAnlegen, einstellungNode.InnerText);

                // Only a non-negative integer is stored, and in normalised form: " 007" parses to
                // 7 and is stored as "7", while "-1" or "abc" leave the setting untouched.
                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/Marketingnummer");
                if (einstellungNode != null && int.TryParse(einstellungNode.InnerText, out int marketingnummer) && marketingnummer >= 0)
                    Einstellung.Schreiben(Einstellung.Keys.KdMarketingschluesselNummer, marketingnummer.ToString());

                einstellungNode = responseXml.SelectSingleNode("labelmobile/content/KmAusZeitwirtschaft");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.KmAusZeitwirtschaft, einstellungNode.InnerText);

                einstellungNode = 
                    responseXml.SelectSingleNode("labelmobile/content/KmAusZeitwirtschaft_NurWennKMInAnlOdAdr");
                if (einstellungNode != null)
                    Einstellung.Schreiben(Einstellung.Keys.KmAusZeitwirtschaftNurWennKmInAnlOdAdr, einstellungNode.InnerText);

                // Personnel rows are synced by marking all rows and then removing the ones still
                // marked, but only when at least one pers node exists; an empty or missing list
                // leaves the whole table as it was instead of deleting every row.
                XmlNodeList monteurNodes = responseXml.SelectNodes("labelmobile/content/personal/pers");
                if (monteurNodes != null && monteurNodes.Count > 0)
                {
                    // mark all entries in database as deleted
                    foreach (var p in db.Monteure)
                        p.MarkedAsDeleted = 1;
                    // The marks are saved first, so rows that the loop below does not touch are
                    // still flagged when the cleanup step later queries MarkedAsDeleted == 1.
                    db.SaveChanges();
                    
                    // Stays empty unless a pers id equals the Identnr setting; it is written
                    // afterwards in either case, so a missing match clears the stored name.
                    string persName = "";

                    foreach (XmlNode monteurNode in monteurNodes)
                    {
                        // The id, persnr, mandant, aufg, zeiterf, kd, gewerb and verw attributes
                        // are required. A missing one makes GetNamedItem return null and the
                        // InnerText access throw, and the numeric ones go through int.Parse, which
                        // throws on non-numeric text.
                        string idText = monteurNode.Attributes.GetNamedItem("id").InnerText;
                        int labelId = int.Parse(idText);

                        // Existing rows are matched by LabelId, the id sent by the server, not by
                        // the local primary key.
                        var monteur = db.Monteure.FirstOrDefault(p => p.LabelId == labelId);
                        if (monteur == null)
                            monteur = new Personal { LabelId = labelId };
                        
                        // Clearing the flag is what keeps this row out of the removal step after
                        // the loop.
                        monteur.MarkedAsDeleted = 0;
                        monteur.Personalnummer = monteurNode.Attributes.GetNamedItem("persnr").InnerText;
                        monteur.Mandant = int.Parse(monteurNode.Attributes.GetNamedItem("mandant").InnerText);
                        monteur.InAufgaben = int.Parse(monteurNode.Attributes.GetNamedItem("aufg").InnerText);

                        monteur.InZeiterfassung = int.Parse(monteurNode.Attributes.GetNamedItem("zeiterf").InnerText);

                        monteur.InKundendienst = int.Parse(monteurNode.Attributes.GetNamedItem("kd").InnerText);

                        monteur.Gewerblich = int.Parse(monteurNode.Attributes.GetNamedItem("gewerb").InnerText);

                        monteur.Verwaltung = int.Parse(monteurNode.Attributes.GetNamedItem("verw").InnerText);
                        monteur.Name = monteurNode.InnerText;
                        // lagerprojekt is optional; without it, an existing row keeps its previous
                        // Lagerprojekt value.
                        if (monteurNode.Attributes.GetNamedItem("lagerprojekt") != null)
                            monteur.Lagerprojekt = monteurNode.Attributes.GetNamedItem("lagerprojekt").InnerText;

                        // This is plain string equality, so an Identnr of "7" does not match an id
                        // written as "07".
                        if (Einstellung.Lesen(Einstellung.Keys.Identnr) == idText)
                            persName = monteurNode.InnerText;

                        // Only rows created in this loop still have Id 0; rows loaded from the
                        // table already have an Id and need no Add.
                        if (monteur.Id == 0) db.Monteure.Add(monteur);
                    }

                    db.SaveChanges();

                    Einstellung.Schreiben(Einstellung.Keys.Persname, persName);

                    // After the second save, the rows still flagged are exactly those whose
                    // LabelId was missing from the response; they are removed with one final save.
                    var nodesToDelete = db.Monteure.Where(p => p.MarkedAsDeleted == 1);
                    if (nodesToDelete.Count() > 0)
                    {
                        foreach (var deleted in nodesToDelete)
                            db.Monteure.Remove(deleted);
                        db.SaveChanges();
                    }
                }

                // always recreate complete Mandanten
                db.Mandanten.RemoveRange(db.Mandanten);
                // The removal is saved at once, before the response is read, so the table stays
                // empty when the response has no mand nodes; the mand section further down only
                // inserts.
                db.SaveChanges();

                // Teams are replaced only when at least one team node exists; otherwise the stored
                // teams remain.
                XmlNodeList teamNodes = responseXml.SelectNodes("labelmobile/content/aufgabenteams/team");
                if (teamNodes != null && teamNodes.Count > 0)
                {
                    // All new rows are built before RemoveRange, so the table is not touched until
                    // every team node has parsed.
                    var items = new List<Team>();
                    foreach (XmlNode node in teamNodes)
                    {
                        // Each team needs an id attribute plus name and mandant child elements; id
                        // and mandant go through int.Parse.
                        var entry = new Team
                        {
                            LabelId = int.Parse(node.Attributes.GetNamedItem("id").InnerText),
                            Name = node.SelectSingleNode("name").InnerText,
                            Mandant = int.Parse(node.SelectSingleNode("mandant").InnerText)
                        };

                        items.Add(entry);
                    }

                    // always recreate complete table Teams
                    db.Teams.RemoveRange(db.Teams);

                    // The removal and the inserts are committed together by the single save that
                    // follows.
                    db.Teams.AddRange(items);
                    db.SaveChanges();
                }

                XmlNodeList nodes = responseXml.SelectNodes("labelmobile/content/persteam/item");
                if (nodes != null && nodes.Count > 0)
                {
                    // Same replace-only-when-present pattern as Teams. Each item is keyed by its
                    // id attribute and holds integer teamnr and montnr child values.
                    var items = new List<PersTeam>();
                    foreach (XmlNode node in nodes)
                    {
                        var entry = new PersTeam
                        {
                            LabelId = int.Parse(node.Attributes.GetNamedItem("id").InnerText),
                            TeamNr = int.Parse(node.SelectSingleNode("teamnr").InnerText),
                            MontNr = int.Parse(node.SelectSingleNode("montnr").InnerText)
                        };

                        items.Add(entry);
                    }

                    // always recreate complete table PersTeams
                    db.PersTeams.RemoveRange(db.PersTeams);

                    db.PersTeams.AddRange(items);
                    db.SaveChanges();
                }
                

                // Inserts into the Mandanten table cleared above. Each mand needs nr and farbe
                // attributes, and its text becomes the name.
                XmlNodeList itemNodes = responseXml.SelectNodes("labelmobile/content/mandanten/mand");
                if (itemNodes != null && itemNodes.Count > 0)
                {
                    foreach (XmlNode node in itemNodes)
                    {
                        var item = new Mandant
                        {
                            Nummer = int.Parse(node.Attributes.GetNamedItem("nr").InnerText),
                            Name = node.InnerText,
                            Farbe = node.Attributes.GetNamedItem("farbe").InnerText
                        };
                        db.Mandanten.Add(item);
                    }
                    db.SaveChanges();
                }

                // always recreate complete table Stundenarten
                db.Stundenarten.RemoveRange(db.Stundenarten);
                // As with Mandanten, the removal is saved before the response is read, so a
                // response without stundenart nodes leaves the table empty.
                db.SaveChanges();

                XmlNodeList stundenartNodes = responseXml.SelectNodes("labelmobile/content/stundenarten/stundenart");
                if (stundenartNodes != null && stundenartNodes.Count > 0)
                {
                    foreach (XmlNode node in stundenartNodes)
                    {
                        // -1 marks a missing ohneberechnung element, as distinct from a value sent
                        // by the server.
                        int ohneBerechnung = -1;
                        if (node["ohneberechnung"] != null)
                            ohneBerechnung = int.Parse(node["ohneberechnung"].InnerText);
                        bool regie;
                        // Only the exact text "1" counts as true; "true", "2" or a missing regie
                        // element all give false.
                        if (node.SelectSingleNode("regie") is XmlNode nodeRegie)
                            regie = nodeRegie.InnerText == "1";
                        else
                            regie = false;

                        // Parsing is mixed: id, zuschlag and reihenfolge use Tools.Obj2Int or
                        // Obj2Dbl, while the mandant attribute uses int.Parse, which throws on bad
                        // text. autofehlzeit is optional, and its null-conditional passes null to
                        // Obj2Int when the element is missing. Every imported row is stored as
                        // active.
                        var item = new Stundenart
                        {
                            LabelId = Tools.Obj2Int(node.Attributes.GetNamedItem("id").InnerText),
                            Name = node["name"].InnerText,
                            Zuschlag = Tools.Obj2Dbl(node["zuschlag"].InnerText),
                            Reihenfolge = Tools.Obj2Int(node["reihenfolge"].InnerText),
                            Mandant = int.Parse(node.Attributes.GetNamedItem("mandant").InnerText),
                            OhneBerechnung = ohneBerechnung,
                            Regiekennzeichen = regie,
                            Aktiv = 1,
                            Autofehlzeit = Tools.Obj2Int(node["autofehlzeit"]?.InnerText)
                        };

                        var standardprojektnodes = node.SelectSingleNode("standardprojekt");

                        // A missing or non-numeric standardprojekt gives 0: for example, "12" sets
                        // 12, and "" or "x" set 0.
                        if (standardprojektnodes != null && int.TryParse(standardprojektnodes.InnerText, out int standardprojektId))
                            item.StandardprojektLabelId = standardprojektId;
                        else
                            item.StandardprojektLabelId = 0;


                        db.Stundenarten.Add(item);
                    }
                    db.SaveChanges();
                }

                // Arbeitskategorien are never removed here. When the response has entries, every
                // stored row is first set inactive and only the ones found again are reactivated,
                // so rows missing from the response stay in the table with Aktiv 0.
                XmlNodeList akNodes = responseXml.SelectNodes("labelmobile/content/arbeitskategorien/arbeitskategorie");
                if (akNodes != null && akNodes.Count > 0)
                {
                    // ToList loads every row so each can be changed; these flags are committed
                    // together with the updates by the single save at the end of the block.
                    db.Arbeitskategorien.ToList().ForEach(a => a.Aktiv = 0);

                    foreach (XmlNode node in akNodes)
                    {
                        int lId = Tools.Obj2Int(node.Attributes.GetNamedItem("id").InnerText);
                        var item = db.Arbeitskategorien.FirstOrDefault(a => a.LabelId == lId);

                        // A new row gets every field below; an existing row has every field
                        // overwritten, including LabelId with the same value.
                        if (item == null) item = new Arbeitskategorie();
                        item.LabelId = lId;
                        item.Name = node["name"].InnerText;
                        item.HauptkategorieLabelId = Tools.Obj2Int(node["hauptkategorie"].InnerText);
                        item.Reihenfolge = Tools.Obj2Int(node["reihenfolge"].InnerText);
                        item.Aktiv = 1;

                        if (item.Id == 0) db.Arbeitskategorien.Add(item);
                    }
                    db.SaveChanges();
                }

                XmlNodeList abNodes = 
                    responseXml.SelectNodes("labelmobile/content/arbeitsbereiche/arbeitsbereich");

                // Same deactivate-then-refresh pattern as Arbeitskategorien; rows not in the
                // response remain with Aktiv 0.
                if (abNodes != null && abNodes.Count > 0)
                {
                    db.Arbeitsbereiche.ToList().ForEach(a => a.Aktiv = 0);

                    foreach (XmlNode node in abNodes)
                    {
                        // The name, zulage, reihenfolge, stundenart, kuerzel and kategorie child
                        // elements are required, and the mandant attribute goes through int.Parse;
                        // name is stored in Bereich.
                        int lId = Tools.Obj2Int(node.Attributes.GetNamedItem("id").InnerText);
                        var item = db.Arbeitsbereiche.FirstOrDefault(a => a.LabelId == lId);

                        if (item == null) item = new Arbeitsbereich();
                        item.LabelId = lId;
                        item.Bereich = node["name"].InnerText;
                        item.ZulageLabelId = Tools.Obj2Int(node["zulage"].InnerText);
                        item.Reihenfolge = Tools.Obj2Int(node["reihenfolge"].InnerText);
                        item.StundenartLabelId = Tools.Obj2Int(node["stundenart"].InnerText);
                        item.Kuerzel = node["kuerzel"].InnerText;
                        item.ArbeitskategorieLabelId = Tools.Obj2Int(node["kategorie"].InnerText);
                        item.Mandant = int.Parse(node.Attributes.GetNamedItem("mandant").InnerText);
                        item.Aktiv = 1;

                        if (item.Id == 0) db.Arbeitsbereiche.Add(item);
                    }
                    db.SaveChanges();
                }

                // Same deactivate-then-refresh pattern again; a response without zulage nodes
                // leaves every Aktiv flag unchanged.
                XmlNodeList zwNodes = responseXml.SelectNodes("labelmobile/content/zulagen/zulage");
                if (zwNodes != null && zwNodes.Count > 0)
                {
                    db.Zulagen.ToList().ForEach(a => a.Aktiv = 0);

                    foreach (XmlNode node in zwNodes)
                    {
                        int lId = Tools.Obj2Int(node.Attributes.GetNamedItem("id").InnerText);
                        var item = db.Zulagen.FirstOrDefault(a => a.LabelId == lId);

                        if (item == null) item = new Zulage();
                        item.LabelId = lId;
                        item.Mandant = Tools.Obj2Int(node.Attributes.GetNamedItem("mandant").InnerText);
                        item.Aktiv = 1;
                        item.Reihenfolge = Tools.Obj2Int(node["reihenfolge"].InnerText);
                        item.Art = Tools.Obj2Int(node["art"].InnerText);
                        item.Name = node["name"].InnerText;
                        item.LME = node["lme"].InnerText;
                        item.Artikeltext = node["artikeltext"].InnerText;
                        item.Preis = Tools.Obj2Dbl(node["preis"].InnerText);
                        item.PreisVk = Tools.Obj2Dbl(node["preisvk"].InnerText);
                        item.AwSk = Tools.Obj2Dbl(node["awsk"].InnerText);
                        item.AwVk = Tools.Obj2Dbl(node["awvk"].InnerText);
                        // nichtinrechnung is inverted into InRechnung: 0 gives 1 and 1 gives 0.
                        // Any other number, non-numeric text or a missing element leaves
                        // InRechnung untouched, so an existing row keeps its last value.
                        XmlNode inrechnungnodes = node.SelectSingleNode("nichtinrechnung");
                        if (inrechnungnodes != null && int.TryParse(inrechnungnodes.InnerText, out int nichtInRechnung))
                        {
                            if (nichtInRechnung == 0) item.InRechnung = 1;
                            else if (nichtInRechnung == 1) item.InRechnung = 0;
                        }

                        var mobilverfuegbarnode = node.SelectSingleNode("mobilverfuegbar");
                        // Defaults to available: a missing or non-numeric element gives true,
                        // while among numbers only 1 gives true, so "0" or "2" give false.
                        if (mobilverfuegbarnode != null && int.TryParse(mobilverfuegbarnode.InnerText, out int mobilVerfuegbar))
                            item.MobilVerfuegbar = mobilVerfuegbar == 1;
                        else
                            item.MobilVerfuegbar = true;

                        if (item.Id == 0) db.Zulagen.Add(item);
                    }
                    db.SaveChanges();
                }

                XmlNodeList cnNodes =
                    responseXml.SelectNodes("labelmobile/content/abschlusscheckliste/checkeintraege/zeile");
                // Only rows with Art KDABSCHLUSS and KdAuftragId 0 are removed; rows with any
                // other KdAuftragId are kept. The new rows are written with KdAuftragId 0, so the
                // next import replaces exactly these rows.
                if (cnNodes != null)
                {
                    db.Checklisten.RemoveRange(db.Checklisten.Where(c =>
                        c.Art == KDCheck.ChecklisteArt.KDABSCHLUSS && c.KdAuftragId == 0));

                    // An empty list still reaches the SaveChanges below, so a response whose
                    // section holds no zeile nodes clears those rows.
                    if (cnNodes.Count > 0)
                    {
                        foreach (XmlNode node in cnNodes)
                        {
                            var item = new KDCheck();

                            item.Aktiv = true;
                            item.Art = KDCheck.ChecklisteArt.KDABSCHLUSS;
                            item.KdAuftragId = 0;
                            // Every child element read here is required. beschriftung is stored in
                            // Leistungstext, and ok is true only for the exact text "1".
                            item.Reihenfolge = Tools.Obj2Int(node["reihenfolge"].InnerText);
                            item.Zeilenart = Tools.Obj2Int(node["zeilentyp"].InnerText);
                            item.Anzahl = Tools.Obj2Dbl(node["anzahl"].InnerText);
                            item.Merkmal = node["merkmal"].InnerText;
                            item.Eingabetext = node["eingabetext"].InnerText;
                            item.OK = node["ok"].InnerText == "1";
                            item.Leistungstext = node["beschriftung"].InnerText;
                            item.Bemerkung = node["bemerkung"].InnerText;
                            item.Artikelnr = node["artnr"].InnerText;
                            item.Katnr = Tools.Obj2Int(node["katalognr"].InnerText);
                            // unsichtbar is optional; without it, Unsichtbar keeps the default
                            // value of a new KDCheck.
                            var unsichtbarchecklistennode = node.SelectSingleNode("unsichtbar");
                            if (unsichtbarchecklistennode != null)
                                item.Unsichtbar = unsichtbarchecklistennode.InnerText == "1";

                            db.Checklisten.Add(item);
                        }
                    }
                    db.SaveChanges();
                }

                // Checkcombos
                db.Checkcombonamen.RemoveRange(db.Checkcombonamen);

                // The names table was cleared unconditionally just above, so after the following
                // save it holds exactly the combos in the response, or none.
                XmlNodeList comboNamen = 
                    responseXml.SelectNodes("labelmobile/content/checkcombonamen/combo");
                if (comboNamen != null && comboNamen.Count > 0)
                {
                    foreach (XmlNode node in comboNamen)
                    {
                        var item = new Checkcomboname
                        {
                            LabelId = Tools.Obj2Int(node.Attributes.GetNamedItem("id").InnerText),
                            Comboname = node.Attributes.GetNamedItem("name").InnerText,
                            Verwendung = Tools.Obj2Int(node.Attributes.GetNamedItem("verwendung").InnerText)
                        };
                        db.Checkcombonamen.Add(item);
                    }
                }
                // This save runs whether or not any combos were read, which commits the removal in
                // both cases.
                db.SaveChanges();


                // Checkcombos
                db.Checkcomboinhalte.RemoveRange(db.Checkcomboinhalte);

                XmlNodeList comboInhalt =
                    responseXml.SelectNodes("labelmobile/content/checkcomboinhalte/inhalt");
                if (comboInhalt != null && comboInhalt.Count > 0)
                {
                    foreach (XmlNode node in comboInhalt)
                    {
                        // All four values are attributes, not child elements; combolfdnr links
                        // each entry to a combo and is stored as ComboLabelId.
                        var item = new Checkcomboinhalt
                        {
                            LabelId = Tools.Obj2Int(node.Attributes.GetNamedItem("id").InnerText),
                            ComboLabelId = Tools.Obj2Int(node.Attributes.GetNamedItem("combolfdnr").InnerText),
                            Eintrag = node.Attributes.GetNamedItem("eintrag").InnerText,
                            Reihenfolge = Tools.Obj2Int(node.Attributes.GetNamedItem("reihenfolge").InnerText)
                        };
                        db.Checkcomboinhalte.Add(item);
                    }
                }
                db.SaveChanges();


                // Stempeluhr-Rückbuchzeiten
                StampStatus.Current.StampValidation
                    .ImportStampPropertiesFromXml(
                    responseXml.SelectSingleNode("labelmobile/content/zeitenbuchen/stempelzurueck"), 
                    responseXml.SelectSingleNode("labelmobile/content/zeitenbuchen/stempelvoraus"),
                    responseXml.SelectSingleNode("labelmobile/content/zeitenbuchen/stempel_max_arbeitszeit"),
                    responseXml.SelectSingleNode("labelmobile/content/zeitenbuchen/stempel_min_vor_beginn"));

                // The value returned by ImportZeitmeldungGraph is passed to
                // ImportZeitmeldungenFromXml, so the graph must be imported first. Each call
                // receives null when its element is missing.
                var zeitmeldungNodes = Zeitmeldung.ImportZeitmeldungGraph(
                    responseXml.SelectSingleNode("labelmobile/content/zeitmeldungen"));

                Zeitmeldung.ImportZeitmeldungenFromXml(
                    responseXml.SelectSingleNode("labelmobile/content/zeitstempel_meine_heute"), zeitmeldungNodes);

                XmlNodeList lmeNodes =
                    responseXml.SelectNodes("labelmobile/content/liefermengeneinheiten/lme");
                if (lmeNodes != null && lmeNodes.Count > 0)
                {
                    // Only the first lme node is used, and any further lme entries are ignored; it
                    // is written through the dictionary overload of Schreiben.
                    XmlNode lme = lmeNodes[0];
                    Einstellung.Schreiben(new Dictionary<Einstellung.Keys.Key, string>
                    {
                        {Einstellung.Keys.Liefermengeneinheiten, lme.InnerText }
                    });
                }

                XmlNode mandantenNode = responseXml.SelectSingleNode("labelmobile/content/mandanten");
                if (mandantenNode != null)
                {
                    // Once the mandanten element exists, its last attribute is required. int.Parse
                    // followed by ToString stores it in normalised form, so "03" becomes "3".
                    int last = int.Parse(mandantenNode.Attributes.GetNamedItem("last").InnerText);
                    Einstellung.Schreiben(new Dictionary<Einstellung.Keys.Key, string>
                    {
                        {Einstellung.Keys.Mandant, last.ToString() }
                    });
                }

                // The node list is passed on as is, even when it is empty.
                Personalzeit.ImportPersonalzeiten(responseXml.SelectNodes("labelmobile/content/personalzeiten/zeit"));

                // Runs after the Zeitmeldung imports above and is written on every import: "1"
                // when any ZeitmeldungNodes row has one of the three StampType values listed,
                // otherwise "0".
                bool hasProjektAuftragsarbeit = db.ZeitmeldungNodes.FirstOrDefault(
                    z => z.Meldungsart == StampType.ProjektAuftragsarbeit ||
                         z.Meldungsart == StampType.FahrzeitProjektAuftragsarbeit ||
                         z.Meldungsart == StampType.RegiezeitProjektAuftragsarbeit) != null;

                Einstellung.Schreiben(Einstellung.Keys.StempeluhrAuftragsOderProjektArbeitMoeglich, 
                    hasProjektAuftragsarbeit ? "1" : "0");

                // This importer and the ones that follow receive null when their element is
                // missing, except kdzusatzfelder, which is only saved when present.
                Projekt.ImportLagerProjekteFromXml(responseXml.SelectSingleNode("labelmobile/content/lagerorte"));

                Projekt.ImportProjektlisteSettingsFromXml(responseXml.SelectSingleNode("labelmobile/content/projektliste"));
                KDAuftrProperties.ImportKdlisteSettingsFromXml(responseXml.SelectSingleNode("labelmobile/content/kdliste"));

                Prioritaet.SaveFromXml(responseXml.SelectSingleNode("labelmobile/content/kdprioritaeten"));
                KDStatus.SaveFromXml(responseXml.SelectSingleNode("labelmobile/content/kdstatusarten"));

                var kdzusatzfelderNodes = responseXml.SelectSingleNode("labelmobile/content/kdzusatzfelder");
                if (kdzusatzfelderNodes != null)
                    KDZusatzfelder.SaveFromXml(kdzusatzfelderNodes);

                var leistungzeitnode = responseXml.SelectSingleNode("labelmobile/content/leistung_inrechnungzeit");
                if (leistungzeitnode != null)
                    Einstellung.Schreiben(Einstellung.Keys.LeistungShowInRechnungZeit, leistungzeitnode.InnerText);

                var fahrtstreckenode = responseXml.SelectSingleNode("labelmobile/content/fahrtstrecke_erfassbar");
                if (fahrtstreckenode != null)
                    Einstellung.Schreiben(Einstellung.Keys.FahrtstreckeErfassbar, fahrtstreckenode.InnerText);
                // The element text is written as sent, without parsing.
                var kiVerfuegbarNode = responseXml.SelectSingleNode("labelmobile/content/ki_aktiv");
                if (kiVerfuegbarNode != null)
                {
                    Einstellung.Schreiben(Einstellung.Keys.KIVerfuegbar, kiVerfuegbarNode.InnerText);
                }
                else // wenn im Responsexml kein KI-Status vorhanden ist, sind die KI Features deaktiviert
                {
                    Einstellung.Schreiben(Einstellung.Keys.KIVerfuegbar, "0");
                }
                    

                var kiBausteineVerfuegbarNode = responseXml.SelectSingleNode("labelmobile/content/ki_bausteine");
                if (kiBausteineVerfuegbarNode != null)
                {
                    // The list is comma-separated: "1,3" gives Uebersetzen "1", Verbessern "0" and
                    // Vorschlag "1", and numbers other than 1 to 3 are ignored.
                    var bausteine = kiBausteineVerfuegbarNode.InnerText.Split(',').Select(v => Tools.Obj2Int(v)).ToList();
                    Einstellung.Schreiben(Einstellung.Keys.KIUebersetzenVerfuegbar, bausteine.Contains(1) ? "1" : "0");
                    Einstellung.Schreiben(Einstellung.Keys.KIVerbessernVerfuegbar, bausteine.Contains(2) ? "1" : "0");
                    Einstellung.Schreiben(Einstellung.Keys.KIVorschlagVerfuegbar, bausteine.Contains(3) ? "1" : "0");
                }
                else
                {
                    // Without the element, all three are set to "0", matching how KIVerfuegbar is
                    // handled.
                    Einstellung.Schreiben(Einstellung.Keys.KIUebersetzenVerfuegbar, "0");
                    Einstellung.Schreiben(Einstellung.Keys.KIVerbessernVerfuegbar, "0");
                    Einstellung.Schreiben(Einstellung.Keys.KIVorschlagVerfuegbar, "0");
                }

                // LMOptionen
                var lmoptionenNodes = responseXml.SelectNodes("labelmobile/content/lmoptionen/lmoption");
                // The table is rebuilt whenever the list object is non-null; with zero lmoption
                // nodes the removal is still saved and the table ends up empty.
                if(lmoptionenNodes != null)
                {
                    db.LMOptionen.RemoveRange(db.LMOptionen);
                    if(lmoptionenNodes.Count > 0)
                    {
                        foreach (XmlNode lmoptionNode in lmoptionenNodes)
                        {
                            var lmoption = new Data.Database.LMOption();
                            lmoption.Name = lmoptionNode.InnerText;
                            // The labelid, unterschrift, zeit, material, bericht and weiteremont
                            // attributes are all required. For the flags, only the exact text "0"
                            // gives false, so "1", "2" or "" give true.
                            lmoption.LabelId = Tools.Obj2Int(lmoptionNode.Attributes.GetNamedItem("labelid").InnerText);
                            lmoption.KundenunterschriftAnbieten = lmoptionNode.Attributes.GetNamedItem("unterschrift").InnerText == "0" ? false : true;
                            lmoption.ShowArbeitszeiten = lmoptionNode.Attributes.GetNamedItem("zeit").InnerText == "0" ? false : true;
                            lmoption.ShowMaterial= lmoptionNode.Attributes.GetNamedItem("material").InnerText == "0" ? false : true;
                            lmoption.IsBerichtVersendbar = lmoptionNode.Attributes.GetNamedItem("bericht").InnerText == "0" ? false : true;
                            lmoption.IsLeistungBuchbarFuerWeitereMonteure
                                = lmoptionNode.Attributes.GetNamedItem("weiteremont").InnerText == "0" ? false : true;
                            db.LMOptionen.Add(lmoption);
                        }
                    }
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Only writes a line to the console; nothing on the model changes.
        /// </summary>
        public void OnThemeChanged()
        {
            System.Console.WriteLine("Theme changed for ModuleSelectionPage");
        }
    }
}
