/*
 * Plain data classes that System.Text.Json fills from service responses, each property bound to a
 * JSON key through JsonPropertyName. They hold artwork image choices, a smart profile list with
 * its status, per-app details, and batches of game records. None of these classes has behavior, so
 * the JSON key names are the whole contract with the responses.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObdaVel.Models;
using SybeTix.Util;

using BRITEZA.PlatformControl.Lossless;
using SybeTix.Models;

namespace SybeTix.Services
{
    /// <summary>
    /// One image choice: a thumbnail link, a full-size link and a source label. Each is null when
    /// its key is missing.
    /// </summary>
    public class ArtworkCandidate
    {
        [System.Text.Json.Serialization.JsonPropertyName("thumb_url")]
        public string ThumbUrl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("full_url")]
        public string FullUrl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("source")]
        public string Source { get; set; }
    }

    public class ArtworkCandidatesResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("candidates")]
        public System.Collections.Generic.List<ArtworkCandidate> Candidates { get; set; }
    }

    /// <summary>
    /// The smart profile list stays null, not empty, when the response lacks the key.
    /// </summary>
    public class SmartProfilesListResponse
    {
        [JsonPropertyName("smartprofiles")]
        public System.Collections.Generic.List<ObdaVel.Models.SmartProfileItem> SmartProfiles { get; set; }

        [JsonPropertyName("a")]
        public long A { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; }
    }

    #region App statuses

    public class ApiAPPStatusResponse
    {
        [JsonPropertyName("app")]
        public APPInfo App { get; set; }
    }

    public class APPInfo
    {
        /// <summary>
        /// This int and the one below read as 0 when their keys are absent, so a missing value and
        /// an explicit 0 look the same.
        /// </summary>
        [JsonPropertyName("igdb_id")]
        public int IgdbId { get; set; }

        [JsonPropertyName("autopilot_plus")]
        public int AutopilotPlus { get; set; }

        [JsonPropertyName("display_config_path")]
        public string DisplayConfigPath { get; set; }
    }

    #endregion

    public class ApiResponseUsage
    {
        /// <summary>
        /// No attribute renames this property, so it binds to a JSON key by its own lowercase name.
        /// </summary>
        public int update { get; set; }
    }

    #region Batch status

    public class BatchStatusGameRef
    {
        [JsonPropertyName("whid")]
        public int Whid { get; set; }

        [JsonPropertyName("updated_at")]
        public long UpdatedAt { get; set; }
    }

    /// <summary>
    /// Inherits every ApiGame field; Add is nullable so an absent key stays null instead of becoming
    /// 0.
    /// </summary>
    public class BatchStatusGame : ApiGame
    {
        [JsonPropertyName("add")]
        public int? Add { get; set; }
    }

    public class BatchStatusResponse
    {
        [JsonPropertyName("games")]
        public List<BatchStatusGame> Games { get; set; }
    }

    #endregion
}
