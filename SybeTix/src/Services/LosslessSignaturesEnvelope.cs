using System.Collections.Generic;
using System.Text.Json.Serialization;
using BRITEZA.PlatformControl.Lossless;

namespace SybeTix.Services
{
    /// <summary>
    /// Response envelope for the Lossless Scaling signatures list: the signatures, the revoked
    /// entries and the response status.
    /// </summary>
    public class LosslessSignaturesEnvelope
    {
        /// <summary>
        /// These lists stay null when the response omits the field, so readers must handle null.
        /// </summary>
        [JsonPropertyName("signatures")]
        public List<LosslessSignatureEntry> Signatures { get; set; }

        [JsonPropertyName("revoked")]
        public List<string> Revoked { get; set; }

        /// <summary>
        /// Single-letter field mapped as it stands from the response.
        /// </summary>
        [JsonPropertyName("a")]
        public long A { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; }
    }
}
