/*
 * Deserialization target for a QR code's JSON, mapping its KDA, PRO and DOC keys to strings.
 */
using Newtonsoft.Json;

namespace PrisaRo.Models
{
    public class SolriraQRCodeContent
    {
        [JsonProperty("KDA")]
        public string kda { get; set; }

        [JsonProperty("PRO")]
        public string pro { get; set; }

        [JsonProperty("DOC")]
        public string doc { get; set; }
    }
}
