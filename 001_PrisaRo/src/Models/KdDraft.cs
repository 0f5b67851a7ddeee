/*
 * Collects local orders that still have unfinished work, each tagged with the reasons it appears.
 * GetDrafts queries four sources: material documents, signatures, incomplete order entries and
 * unfinished services. It merges them by order Id, so an order found by several sources becomes
 * one draft carrying one tag per source.
 */
using PrisaRo.Data;
using PrisaRo.Data.Database;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace PrisaRo.Models
{
    public class KdDraft
    {
        public List<string> Tags { get; set; }

        /// <summary>
        /// Joins the tags with line breaks, so two tags give the first, a newline, then the second;
        /// it needs at least one tag, which the constructor supplies.
        /// </summary>
        public string TagsString => Tags.Skip(1).Aggregate(Tags[0], (current, nextTag) => current + System.Environment.NewLine + nextTag);

        public KDAuftr Order { get; set; }

        public KdDraft(KDAuftr order, string tag)
        {
            Order = order;
            Tags = new List<string> { tag };
        }

        public static List<KdDraft> GetDrafts()
        {
            var unfinishedOrders = MatDokument.GetOrdersWithUnuploadedArticles();
            var unsyncedSignatures = GetOrdersWithUnuploadedSignatures();
            var unfinishedServices = GetOrdersWithUnfinishedServices();
            var unsyncedOrderEntries = GetIncompleteOrderEntries();

            var drafts = new List<KdDraft>();
            // The call order fixes the tag order: when present, the material reason comes first,
            // then signatures, order entry and services.
            Union(drafts, unfinishedOrders, "Nicht hochgeladenes Material");
            Union(drafts, unsyncedSignatures, "Nicht hochgeladene Unterschriften");
            Union(drafts, unsyncedOrderEntries, "Auftragserfassung unvollständig");
            Union(drafts, unfinishedServices, "Leistungserfassung unvollständig");

            return drafts;
        }

        /// <summary>
        /// Appends to and returns the same list it receives. It adds the tag to an existing draft
        /// with the same order Id, or else creates a new draft; an order listed twice by one source
        /// gets that tag twice.
        /// </summary>
        private static List<KdDraft> Union(List<KdDraft> drafts, IEnumerable<KDAuftr> orders, string tag)
        {
            foreach (var order in orders)
            {
                var draft = drafts.FirstOrDefault(d => d.Order.Id == order.Id);

                if (draft == null)
                {
                    draft = new KdDraft(order, tag);
                    drafts.Add(draft);
                }
                else
                {
                    draft.Tags.Add(tag);
                }
            }

            return drafts;
        }

        private static List<int> GetOrderLabelIdsWithUnfinishedServices()
        {
            using (var db = new SqliteDB())
            {
                // Collects the distinct KdLfdnr values of service rows whose IsFertig is 0;
                // GetOrdersWithUnfinishedServices uses them as order label ids.
                return db.Leistungen.Where(l => l.IsFertig == 0).Select(l => l.KdLfdnr).Distinct().ToList();
            }
        }

        private static List<KDAuftr> GetOrdersWithUnfinishedServices()
        {
            var orderLabelIds = GetOrderLabelIdsWithUnfinishedServices();
            var orders = new List<KDAuftr>();

            foreach (var labelId in orderLabelIds)
            {
                var order = KDAuftrProperties.GetFromDb(labelId);
                // A label id with no stored order still yields a draft, through a new KDAuftr
                // built from that id.
                order ??= new KDAuftr(labelId);

                orders.Add(order);
            }

            return orders;
        }

        private static List<KDAuftr> GetIncompleteOrderEntries()
        {
            using (var db = new SqliteDB())
            {
                return db.KDAuftraege.Where(order => order.IsOrderEntryIncomplete).ToList();
            }
        }

        /// <summary>
        /// Gibt IDs von Auftraegen mit noch hochzuladenen Unterschriften zurueck.
        /// </summary>
        /// <returns>Liste von LabelIds</returns>
        private static List<int> GetOrderLabelIdsWithUnuploadedSignatures()
        {
            using (var db = new SqliteDB())
            {
                // Only signatures not in the Done state and with a positive KdLabelId count;
                // Distinct keeps one id per order.
                return db.Unterschriften.Where(s => s.UploadStatus != SignatureUploadStatus.Done && s.KdLabelId > 0).Select(s => s.KdLabelId).Distinct().ToList();
            }
        }

        public static List<KDAuftr> GetOrdersWithUnuploadedSignatures()
        {
            var orderLabelIds = GetOrderLabelIdsWithUnuploadedSignatures();

            var orders = new List<KDAuftr>();

            foreach (var orderLabelId in orderLabelIds)
            {
                var order = KDAuftrProperties.GetFromDb(orderLabelId);
                // A missing order is included as a new KDAuftr. A found order is included only
                // when IsHochladbar is 0 or less and its status is below Erledigt.
                if (order == null)
                {
                    order = new KDAuftr(orderLabelId);
                    orders.Add(order);
                }
                else if (order.IsHochladbar <= 0 && order.Statusnummer < Data.Statusnummern.Erledigt)
                {
                    orders.Add(order);
                }
            }

            return orders;
        }
    }
}
