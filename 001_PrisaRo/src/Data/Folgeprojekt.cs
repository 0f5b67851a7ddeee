/*
 * Database entity, keyed by Id, holding Hauptprojektnr, Folgeprojektnr and Beschreibung as
 * strings.
 */
using System.ComponentModel.DataAnnotations;

namespace PrisaRo.Data
{
    public class Folgeprojekt
    {
        [Key]
        public int Id { get; set; }
        public string Hauptprojektnr { get; set; }
        public string Folgeprojektnr { get; set; }
        public string Beschreibung { get; set; }
    }
}
