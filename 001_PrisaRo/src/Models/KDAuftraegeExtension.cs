/*
 * Filters a sequence of customer orders down to those assigned to one installer whose appointment
 * window overlaps a requested day range, optionally keeping only unfinished ones, and returns them
 * as a sorted list. The installer match also covers the comma-separated list of additional
 * installers, but only when the backend version check in LabelVersion passes. The four branches
 * therefore differ only in that match and in the status test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrisaRo.Data;

namespace PrisaRo.Models
{
    public static class KDAuftraegeExtension
    {
        /// <summary>
        /// Returns a materialized list ordered by TerminVon, then TerminBis, then LabelId; orders
        /// lacking either appointment bound are dropped in every branch.
        /// </summary>
        public static IEnumerable<KDAuftr> Search(
            this IEnumerable<KDAuftr> auftraege,
            int personalLabelId, DateTime vonDatum, DateTime bisDatum, bool nurOffene = false)
        {
			if(nurOffene)
            {
                // Additional installer ids are compared as exact strings after splitting on
                // commas, so an entry with surrounding spaces does not match.
                if (LabelVersion.IsSolriraVersionRequirementFulfilled(5, 97, new DateTime(2022, 2, 11)))
                {
                    // Overlap test: the later of the two starts must not pass the earlier of the
                    // two ends, with bisDatum stretched to one tick before the next day. Example
                    // with vonDatum at day 1 and bisDatum at midnight of day 3: an appointment
                    // from day 3 14:00 to day 5 gives max = day 3 14:00 and min = day 3
                    // 23:59:59.9999999, so it is kept.
                    return auftraege
                        .Where(a => (a.MonteurLabelId == personalLabelId || (a.WeitereMonteureLabelIdsString ?? "").Split(',').ToList().Contains(personalLabelId.ToString())) &&
                            a.TerminVon != null && a.TerminBis != null && Math.Max(((DateTime)a.TerminVon).Ticks, vonDatum.Ticks) <= Math.Min(((DateTime)a.TerminBis).Ticks, bisDatum.AddDays(1).Ticks - 1) &&
                            a.Statusnummer < Statusnummern.Erledigt)
                        .OrderBy(a => a.TerminVon).ThenBy(a => a.TerminBis).ThenBy(a => a.LabelId).ToList();
                }
                else
                {
                    return auftraege
                        .Where(a => a.MonteurLabelId == personalLabelId &&
                            a.TerminVon != null && a.TerminBis != null && Math.Max(((DateTime)a.TerminVon).Ticks, vonDatum.Ticks) <= Math.Min(((DateTime)a.TerminBis).Ticks, bisDatum.AddDays(1).Ticks - 1) &&
                            a.Statusnummer < Statusnummern.Erledigt)
                        .OrderBy(a => a.TerminVon).ThenBy(a => a.TerminBis).ThenBy(a => a.LabelId).ToList();
                }
            }
			else
            {
                if (LabelVersion.IsSolriraVersionRequirementFulfilled(5, 97, new DateTime(2022, 2, 11)))
                {
                    return auftraege
                        .Where(a => (a.MonteurLabelId == personalLabelId || (a.WeitereMonteureLabelIdsString ?? "").Split(',').ToList().Contains(personalLabelId.ToString())) &&
                            a.TerminVon != null && a.TerminBis != null && Math.Max(((DateTime)a.TerminVon).Ticks, vonDatum.Ticks) <= Math.Min(((DateTime)a.TerminBis).Ticks, bisDatum.AddDays(1).Ticks - 1))
                        .OrderBy(a => a.TerminVon).ThenBy(a => a.TerminBis).ThenBy(a => a.LabelId).ToList();
                }
                else
                {
                    return auftraege
                        .Where(a => a.MonteurLabelId == personalLabelId &&
                            a.TerminVon != null && a.TerminBis != null && Math.Max(((DateTime)a.TerminVon).Ticks, vonDatum.Ticks) <= Math.Min(((DateTime)a.TerminBis).Ticks, bisDatum.AddDays(1).Ticks - 1))
                        .OrderBy(a => a.TerminVon).ThenBy(a => a.TerminBis).ThenBy(a => a.LabelId).ToList();
                }
            }

        }
    }
}
