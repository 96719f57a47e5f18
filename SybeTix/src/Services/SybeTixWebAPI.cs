/*
 * A static client for the application's web API. One shared HttpClient and a device id, read once
 * in the static constructor, serve every call. Its methods GET or POST JSON under ApiUrl to look
 * up games, fetch configs, smart profiles, artwork and container maps, and send usage events and
 * batch-status queries, then deserialize into the classes below. Errors are logged through Logger
 * and returned as null, false or an empty list. Cancellation is not swallowed by the timed game
 * lookup or by the container fetch. DeclaredCapabilities is the only state that changes between
 * calls, updated by each successful batch-status reply.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SybeTix.Devices;
using SybeTix.Util;

namespace SybeTix.Services
{

    public static class SybeTixWebAPI
    {
        internal const string ApiUrl = "https://api.jaldatra.example/";
        /// <summary>
        /// One instance is shared by every call for the lifetime of the type, and no default
        /// headers are set on it.
        /// </summary>
        private static readonly HttpClient _httpClient;
        /// <summary>
        /// Sent as deviceId with each usage event.
        /// </summary>
        private static readonly string _deviceId;

        /// <summary>
        /// Runs once, before any member is first used. If GetDeviceUniqueId throws, the type fails
        /// to initialize and every later access to it throws TypeInitializationException.
        /// </summary>
        static SybeTixWebAPI()
        {
            _httpClient = new HttpClient();
            _deviceId = DeviceManager.Instance.GetDeviceUniqueId();
            Logger.Instance.Log($"SybeTixWebAPI initialized");
        }

                
        /// <summary>
        /// Posts the given fields as JSON to games and returns the parsed GameData. Null input, a
        /// non-2xx status or any exception yields null; a literal JSON null body does too.
        /// </summary>
        public static async Task<GameData> GetGameWHID(Dictionary<string, object> data)
        {
            if (data == null)
            {
                Logger.Instance.LogError($"Error fetching Jaldatra ID: data is NULL");
                return null;
            }
            
            // Convert payload to a JSON string
            string jsonPayload = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                       
            Logger.Instance.Log($"GetGameWHID - data: '{jsonPayload}'");
            // The payload is logged in full before it is sent, so whatever the caller puts in data
            // ends up in the log.
            var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            
            try
            {
                var response = await _httpClient.PostAsync(ApiUrl+"games", content);

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Instance.LogError($"Error fetching Jaldatra ID: {response.StatusCode} - {response.ReasonPhrase} - {response.Content}");
                    return null;
                }

                var jsonResponse = await response.Content.ReadAsStringAsync();

                // Deserialize the JSON response to the GameData class
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                var gameResponse = JsonSerializer.Deserialize<GameData>(jsonResponse, options);
                return gameResponse;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error fetching game details: {ex.Message}");
                return null;
            }

        }

        /// <summary>
        /// Zero is treated as a missing id. GetStringAsync throws on a non-2xx status, and the
        /// catch turns that into null. Example: 1020 requests games/1020/autopilot-plus and returns
        /// the configs list from the wrapper object.
        /// </summary>
        public static async Task<List<Config>> GetAPPConfigsByIGDB(int igdbId)
        {
            if (igdbId == 0)
            {
                Logger.Instance.LogError($"Error fetching AutoPilot+ configs: IGDB ID is NULL");
                return null;                
            }
                                    
            try
            {
                var response = await _httpClient.GetStringAsync(ApiUrl+$"games/{igdbId}/autopilot-plus");
                              
                // Guards against an empty body, which the deserializer would reject by throwing.
                if (string.IsNullOrEmpty(response))
                {
                    Logger.Instance.LogError($"Error fetching AutoPilot+ Configs: response null");
                    return null;
                }

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                 
                };
                var gameConfigs = JsonSerializer.Deserialize<ApiResponseConfigs>(response, options);
                
                // Null when the reply has no configs key, or when the whole reply is JSON null.
                return gameConfigs?.configs;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error fetching game configs: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Fetches one config by its own id, steps included, from autopilot-plus/{id}/steps. It
        /// returns this namespace's ConfigSteps, not the PlatformControl type of the same name.
        /// </summary>
        public static async Task<ConfigSteps> GetAPPConfigByID(int id)
        {
            if (id == 0)
            {
                Logger.Instance.LogError($"Error fetching AutoPilot+ config: ID is NULL");
                return null;
            }

            try
            {
                var response = await _httpClient.GetStringAsync(ApiUrl + $"autopilot-plus/{id}/steps");

                if (string.IsNullOrEmpty(response))
                {
                    Logger.Instance.LogError($"Error fetching AutoPilot+ Configs: response null");
                    return null;
                }

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                };
                var configResponse = JsonSerializer.Deserialize<ApiResponseConfig>(response, options);

                return configResponse?.config;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error fetching config details: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Same request and parsing as GetAPPConfigByID, but the path segment is the IGDB id, with
        /// a by_igdbid suffix.
        /// </summary>
        public static async Task<ConfigSteps> GetAPPConfigByIGDBID(int igdbid)
        {
            if (igdbid == 0)
            {
                Logger.Instance.LogError($"Error fetching AutoPilot+ config: IGDBID is NULL");
                return null;
            }

            try
            {

                var response = await _httpClient.GetStringAsync(ApiUrl + $"autopilot-plus/{igdbid}/by_igdbid");

                if (string.IsNullOrEmpty(response))
                {
                    Logger.Instance.LogError($"Error fetching AutoPilot+ Configs: response null");
                    return null;
                }

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                };
                var configResponse = JsonSerializer.Deserialize<ApiResponseConfig>(response, options);

                return configResponse?.config;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error fetching config details: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Posts only the event name and device id; returns true only for a 2xx status. A blank
        /// name is rejected without any request being sent.
        /// </summary>
        public static async Task<bool> SendEventAsync(string eventName)
        {
            if (string.IsNullOrWhiteSpace(eventName))
            {
                Logger.Instance.LogError("Error: Event name cannot be empty.");
                return false;
            }

            // Create request payload
            var requestBody = new Dictionary<string, object>
            {
                { "event", eventName },
                { "deviceId", _deviceId }
            };

            // Convert to JSON string
            var jsonBody = JsonSerializer.Serialize(requestBody);

            Logger.Instance.Log("Sending event: " + jsonBody);
            // Create HttpContent for the POST request
            var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            try
            {
                var response = await _httpClient.PostAsync(ApiUrl+"events", content);

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Instance.LogError($"Error sending event '{eventName}': {response.StatusCode} - {response.ReasonPhrase}");
                    return false;
                }

                Logger.Instance.Log($"Event '{eventName}' sent successfully.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error sending event: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The usage event with the game and, for a failure, its code and detail. A null
        /// appVersion sends the running version; a queued event passes the version it was
        /// recorded under. False means the event was not delivered.
        /// </summary>
        public static async Task<bool> SendEventAsync(string eventName, int whId, string code = null, string detail = null, string appVersion = null)
        {
            if (string.IsNullOrWhiteSpace(eventName))
            {
                Logger.Instance.LogError("Error: Event name cannot be empty.");
                return false;
            }

            // Default serializer options keep null members, so a missing code or detail is sent as
            // an explicit JSON null instead of being left out.
            var requestBody = new Dictionary<string, object>
            {
                { "event", eventName },
                { "deviceId", _deviceId },
                { "whid", whId },
                { "code", code },
                { "detail", detail },
                { "version", appVersion ?? App.AppVersion }
            };
            var content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");

            try
            {
                var response = await _httpClient.PostAsync(ApiUrl + "events", content);
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Instance.LogError($"Error sending event '{eventName}': {response.StatusCode} - {response.ReasonPhrase}");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error sending event: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The game lookup under a time limit; null when it runs out, as for any other failure.
        /// </summary>
        public static async Task<GameData> GetGameWHID(Dictionary<string, object> data, TimeSpan timeout, CancellationToken ct)
        {
            try
            {
                // WaitAsync only stops waiting; the post itself keeps running. Example: a 10 s
                // timeout logs "no answer within 10 s" and returns null. A canceled ct is not
                // caught, so OperationCanceledException reaches the caller.
                return await GetGameWHID(data).WaitAsync(timeout, ct);
            }
            catch (TimeoutException)
            {
                Logger.Instance.LogError($"Error fetching Jaldatra ID: no answer within {timeout.TotalSeconds:0} s");
                return null;
            }
        }

        /// <summary>
        /// The capability revision the server declared with its last batch-status answer (the
        /// X-Capabilities header); null until one declares it.
        /// </summary>
        public static string DeclaredCapabilities { get; private set; }

        /// <summary>
        /// What changed for each game since its updated_at; unchanged games are omitted. Null when
        /// there was no answer.
        /// </summary>
        public static async Task<BatchStatusResponse> GetGamesBatchStatus(List<BatchStatusGameRef> games)
        {
            // The anonymous wrapper serializes as {"games":[...]}; a null list is sent as
            // {"games":null}.
            var content = new StringContent(JsonSerializer.Serialize(new { games }), Encoding.UTF8, "application/json");
            try
            {
                var response = await _httpClient.PostAsync(ApiUrl + "games/batch-status", content);
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Instance.LogError($"Error fetching batch status: {response.StatusCode} - {response.ReasonPhrase}");
                    return null;
                }
                // Multiple header values are joined with commas, so "a" and "b" become "a,b". When
                // the header is absent or the call fails, the previous value stays.
                if (response.Headers.TryGetValues("X-Capabilities", out var declared))
                    DeclaredCapabilities = string.Join(",", declared);
                // Uses default case-sensitive options, unlike most readers here, so key names must
                // match BatchStatusResponse exactly.
                return JsonSerializer.Deserialize<BatchStatusResponse>(await response.Content.ReadAsStringAsync());
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error fetching batch status: {ex.Message}");
                return null;
            }
        }

        /// <summary>The store's container map as the server sends it; null on any failure.</summary>
        public static async Task<string> GetGameContainersJsonAsync(string store, CancellationToken ct)
        {
            try
            {
                // The store name is URL-escaped into the path. The exception filter lets
                // cancellation propagate, and that includes a timeout of the shared client, which
                // .NET reports as TaskCanceledException; every other failure, including a null
                // store, is logged and returns null.
                return await _httpClient.GetStringAsync(ApiUrl + $"containers/{Uri.EscapeDataString(store)}", ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Instance.LogError($"Error fetching game containers: {ex.Message}");
                return null;
            }
        }

        /// <summary>Artwork of one type the server holds for a game.</summary>
        public static Task<List<ArtworkCandidate>> GetArtworkCandidates(int whId, string artworkType)
            => GetArtworkAsync($"games/{whId}/artwork?type={Uri.EscapeDataString(artworkType)}");

        /// <summary>Artwork of one type found by a title search.</summary>
        public static Task<List<ArtworkCandidate>> SearchArtworkCandidates(string query, string artworkType)
            => GetArtworkAsync($"artwork/search?q={Uri.EscapeDataString(query ?? "")}&type={Uri.EscapeDataString(artworkType)}");

        /// <summary>
        /// Never returns null. A failure, a null reply or a missing Candidates list all become an
        /// empty list, which callers can count without a null check.
        /// </summary>
        private static async Task<List<ArtworkCandidate>> GetArtworkAsync(string path)
        {
            try
            {
                var response = await _httpClient.GetStringAsync(ApiUrl + path);
                return JsonSerializer.Deserialize<ArtworkCandidatesResponse>(response)?.Candidates ?? new List<ArtworkCandidate>();
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error fetching artwork candidates: {ex.Message}");
                // The picker counts the list; no answer is no candidates.
                return new List<ArtworkCandidate>();
            }
        }

        /// <summary>The bytes behind a URL; null for no URL or any failure.</summary>
        public static async Task<byte[]> DownloadBytesAsync(string url)
        {
            // The url is used exactly as given and is not joined to ApiUrl, so it can point at any
            // host.
            if (string.IsNullOrWhiteSpace(url)) return null;
            try
            {
                return await _httpClient.GetByteArrayAsync(url);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error downloading '{url}': {ex.Message}");
                return null;
            }
        }

        /// <summary>One smart profile's config with its steps text. Zero is rejected as "no id".</summary>
        public static async Task<BRITEZA.PlatformControl.Models.ConfigSteps> GetAPPConfigByProfileId(int profileId)
        {
            // Zero is rejected without a request. Example: 42 requests smart-profiles/42/config.
            if (profileId == 0)
            {
                Logger.Instance.LogError($"Error fetching Smart Profile config: ID is NULL");
                return null;
            }
            // The helper's SmartProfileConfig derives from the PlatformControl ConfigSteps, so it
            // is returned through that base type and WhId is only reachable by casting.
            return (await GetSmartProfileConfigAsync($"smart-profiles/{profileId}/config"))?.config;
        }

        /// <summary>
        /// A shared profile (a deep link's id and store) with the game it belongs to; null when
        /// the server has no such profile.
        /// </summary>
        public static async Task<SmartProfileConfig> GetSmartProfileConfig(string profileId, string store)
            => (await GetSmartProfileConfigAsync($"smart-profiles/{Uri.EscapeDataString(profileId)}/config?store={Uri.EscapeDataString(store)}"))?.config;

        /// <summary>
        /// Shared by both smart-profile config lookups. Case-insensitive options let WhId bind to a
        /// key such as whid, but not to one spelled with an underscore.
        /// </summary>
        private static async Task<SmartProfileConfigResponse> GetSmartProfileConfigAsync(string path)
        {
            try
            {
                var response = await _httpClient.GetStringAsync(ApiUrl + path);
                return JsonSerializer.Deserialize<SmartProfileConfigResponse>(response, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error fetching Smart Profile config: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The smart profiles of a game for this device, with the one in use marked, narrowed by
        /// the filter; null on any failure.
        /// </summary>
        public static async Task<List<ObdaVel.Models.SmartProfileItem>> GetSmartProfilesByIGDBDeviceAndCurrent(int igdbId, string device, int currentProfileId, string filter)
        {
            try
            {
                // Null device or filter values become empty query values. Example: igdbId 7,
                // device x, current 3 and no filter request
                // games/7/smart-profiles?device=x&current=3&filter=.
                var response = await _httpClient.GetStringAsync(ApiUrl +
                    $"games/{igdbId}/smart-profiles?device={Uri.EscapeDataString(device ?? "")}&current={currentProfileId}&filter={Uri.EscapeDataString(filter ?? "")}");
                // Deserialized with default case-sensitive options.
                return JsonSerializer.Deserialize<SmartProfilesListResponse>(response)?.SmartProfiles;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error fetching Smart Profiles: {ex.Message}");
                return null;
            }
        }

        /// <summary>Counts one use of a smart profile; true when the server recorded it.</summary>
        public static async Task<bool> SetUsageByProfileId(int profileId)
        {
            // Sends an empty JSON object as the body. There is no zero-id check here, unlike
            // GetAPPConfigByProfileId.
            try
            {
                var response = await _httpClient.PostAsync(ApiUrl + $"smart-profiles/{profileId}/usage", new StringContent("{}", Encoding.UTF8, "application/json"));
                // A non-2xx status returns false without logging; only exceptions are logged.
                if (!response.IsSuccessStatusCode) return false;
                // Only a reply whose update field equals 1 counts as recorded; any other value, or
                // a null reply, yields false.
                return JsonSerializer.Deserialize<ApiResponseUsage>(await response.Content.ReadAsStringAsync())?.update == 1;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error setting Smart Profile usage: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>A smart profile's config together with the game it was made for.</summary>
    public class SmartProfileConfig : BRITEZA.PlatformControl.Models.ConfigSteps
    {
        /// <summary>
        /// The game id the profile belongs to, carried alongside the inherited config and steps.
        /// </summary>
        public int WhId { get; set; }
    }

    /// <summary>
    /// Wrapper for replies shaped as {"config":{...}}.
    /// </summary>
    public class SmartProfileConfigResponse
    {
        public SmartProfileConfig config { get; set; }
    }
        
    /// <summary>
    /// Lowercase snake_case property names match the server's keys directly. The flag-like fields
    /// are ints as sent and are not converted to bool.
    /// </summary>
    public class Config
    {
        public int id { get; set; }
        public int igdbid { get; set; }
        public string title { get; set; }
        public int afmf_ready { get; set; }
        public int rsr_ready { get; set; }
        public int fsr { get; set; }
        public int file_replace { get; set; }
        public string changes { get; set; }
                
        public int res_width { get; set; } 
        public int res_height { get; set; }
      
    }
    /// <summary>
    /// Same fields as Config plus the steps text. Within this namespace, an unqualified ConfigSteps
    /// means this class, not the PlatformControl type used by the smart-profile methods.
    /// </summary>
    public class ConfigSteps
    {
        public int id { get; set; }
        public int igdbid { get; set; }
        public string title { get; set; }
        public int afmf_ready { get; set; }
        public int rsr_ready { get; set; }
        public int fsr { get; set; }
        public int file_replace { get; set; }
        public string changes { get; set; }
        public string steps { get; set; }

        public int res_width { get; set; }
        public int res_height { get; set; }
    }
    /// <summary>
    /// Wrapper for replies shaped as {"configs":[...]}.
    /// </summary>
    public class ApiResponseConfigs
    {
        public List<Config> configs { get; set; }

    }
    /// <summary>
    /// Wrapper for replies shaped as {"config":{...}}.
    /// </summary>
    public class ApiResponseConfig
    { 
        public ConfigSteps config { get; set; }
    }
    /// <summary>
    /// The reply to GetGameWHID: an add value plus the game record, both bound by explicit JSON
    /// names.
    /// </summary>
    public class GameData
    {
        [JsonPropertyName("add")]
        public int Add { get; set; }
        
        [JsonPropertyName("game")]
        public ApiGame Game { get; set; }
    }

    /// <summary>
    /// Server-side game record. Genres and ReleaseDate arrive as single strings, not lists or
    /// dates, and Store is an int code with no mapping here.
    /// </summary>
    public class ApiGame
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("store")]
        public int Store { get; set; }

        [JsonPropertyName("store_id")]
        public string StoreId { get; set; }

        [JsonPropertyName("igdb_id")]
        public int IgdbId { get; set; }

        [JsonPropertyName("synopsis")]
        public string Synopsis { get; set; }

        [JsonPropertyName("release_date")]
        public string ReleaseDate { get; set; }

        [JsonPropertyName("genres")]
        public string Genres { get; set; }

        [JsonPropertyName("developer")]
        public string Developer { get; set; }

        [JsonPropertyName("publisher")]
        public string Publisher { get; set; }

        [JsonPropertyName("playtime_main")]
        public int PlaytimeMain { get; set; }

        [JsonPropertyName("playtime_extra")]
        public int PlaytimeExtra { get; set; }

        [JsonPropertyName("playtime_completionist")]
        public int PlaytimeCompletionist { get; set; }

        [JsonPropertyName("autopilot_plus")]
        public int AutoPilot_Plus { get; set; }

        [JsonPropertyName("display_config_path")]
        public string DisplayConfigPath { get; set; }

        [JsonPropertyName("images")]
        public List<ImageObj> Images { get; set; }
    }

    /// <summary>
    /// One image entry of a game, carrying the server's id, an int type code, an image id and a
    /// ready-made URL.
    /// </summary>
    public class ImageObj
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("type")]
        public int Type { get; set; }

        [JsonPropertyName("image_id")]
        public string ImageId { get; set; }

        [JsonPropertyName("image_url")]
        public string ImageUrl { get; set; }
    }
}
