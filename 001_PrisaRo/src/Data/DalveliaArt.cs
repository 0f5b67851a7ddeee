/*
 * Plain EF Core entity with key Id and the LabelId that ILabelObject requires; it has only
 * auto-properties and no logic, and EK is its one nullable number, so a row may leave it empty.
 */
using System;
using PrisaRo.Interfaces;
using System.ComponentModel.DataAnnotations;

namespace PrisaRo.Data
{
    public class DalveliaArt : ILabelObject
    {
        [Key]
        public int Id { get; set; }

        public int Katnr { get; set; }

        public int LabelId { get; set; }

        public string Artnr { get; set; }

        public string Ean { get; set; }

        public string Suchwort { get; set; }

        public string Lme { get; set; }

        public string Kurztext { get; set; }

        public double Preis { get; set; }
        public double Preiseinheit { get; set; }

        public DateTime Aenderungsdatum { get; set; }

        public bool Geloescht { get; set; }

        public bool Preisaenderung { get; set; }

        public double? EK { get; set; }
    }
}
