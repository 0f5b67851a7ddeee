/*
 * Static helpers: an upsert of address data by LabelId, the reference-type string for a file
 * entity, and a backwards search over a list.
 */
using PrisaRo.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrisaRo.Data
{
    public static class DbHelper
    {
        /// <summary>
        /// Speichert die Adressdaten aus einer Solrira-Antwort; vorhandene Zusatzdaten der Adresse bleiben erhalten
        /// </summary>
        public static void SaveKdXmlAdresseToDb(Adresse adresse)
        {
            // An address without a positive LabelId can't be matched to a stored row, so it is
            // ignored rather than inserted.
            if (adresse == null || adresse.LabelId <= 0)
                return;

            using (var db = new SqliteDB())
            {
                var vorhanden = db.Adressen.FirstOrDefault(a => a.LabelId == adresse.LabelId);
                if (vorhanden == null)
                {
                    db.Adressen.Add(adresse);
                }
                else
                {
                    // Only these seven fields are copied onto the tracked row, so SaveChanges
                    // updates them and leaves every other column of the stored address as it was.
                    vorhanden.Anrede = adresse.Anrede;
                    vorhanden.Name = adresse.Name;
                    vorhanden.Name2 = adresse.Name2;
                    vorhanden.Strasse = adresse.Strasse;
                    vorhanden.PLZ = adresse.PLZ;
                    vorhanden.Ort = adresse.Ort;
                    vorhanden.Suchwort = adresse.Suchwort;
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Referenztyp eines Eintrags für Solrira (reftyp)
        /// </summary>
        public static string ToLabelReferenceTypeString(this FileEntityType typ)
        {
            // Keine maps to an empty string; every other value maps to its enum name.
            return typ == FileEntityType.Keine ? "" : typ.ToString();
        }

        public static int LastIndexOf<T>(IList<T> liste, Func<T, bool> bedingung)
        {
            // Scans from the end so the highest matching index wins. For example, [a, b, a]
            // searched for a returns 2. An empty list or no match returns -1.
            for (int i = liste.Count - 1; i >= 0; i--)
            {
                if (bedingung(liste[i]))
                    return i;
            }
            return -1;
        }
    }
}
