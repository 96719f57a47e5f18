using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using SybeTix.Devices;
using SybeTix.Util;

namespace SybeTix.Services
{

    /// <summary>
    /// Static client for the maker's service. It shares one HttpClient and sends a device id that
    /// is fixed at type initialisation.
    /// </summary>
    public static class SybeTixebAPI
    {
        internal const string ApiUrl = "https://api.jaldatra.example/";
        private static readonly HttpClient _httpClient;
        private static readonly string _deviceId;

        /// <summary>
        /// Runs once on first use. If the device lookup throws here, the whole type becomes
        /// unusable for the process.
        /// </summary>
        static SybeTixebAPI()
        {
            _httpClient = new HttpClient();
            _deviceId = DeviceManager.Instance.GetDeviceUniqueId();
            Logger.Instance.Log($"SybeTixebAPI initialized");
        }

                
        /// <summary>
        /// Posts the caller's fields to register or look up a game. It returns null on a null
        /// payload, an HTTP error, an exception or a JSON null.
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
            var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            
            try
            {
                var response = await _httpClient.PostAsync(ApiUrl+"games", content);

                if (!response.IsSuccessStatusCode)
                {
                    // Content here is the content object, not the body text, so the log does not
                    // show the server's message.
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
        /// Zero is treated as "no id" and rejected before any request is made.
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
                // GetStringAsync throws on a non-success status, so HTTP errors end in the catch
                // below rather than the empty check.
                var response = await _httpClient.GetStringAsync(ApiUrl+$"games/{igdbId}/autopilot-plus");
                              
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
                
                // Unwraps the "configs" envelope. A reply without that key gives null, not an
                // empty list.
                return gameConfigs?.configs;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"Error fetching game configs: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Fetches one config including its steps text, unwrapped from the "config" envelope. Zero
        /// is rejected as "no id".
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
        /// Same envelope as the id lookup but keyed by the game database id. Zero is rejected.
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
        /// Fire-and-report usage event tagged with this device. False means the event was not
        /// delivered; it is not retried.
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
    }
        
    /// <summary>
    /// Property names match the service's JSON keys directly, with case ignored on read.
    /// ConfigSteps adds the steps text.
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
    public class ApiResponseConfigs
    {
        public List<Config> configs { get; set; }

    }
    public class ApiResponseConfig
    { 
        public ConfigSteps config { get; set; }
    }
    /// <summary>
    /// Reply to the game lookup. Add comes from the service unchanged and is not interpreted here.
    /// </summary>
    public class GameData
    {
        [JsonPropertyName("add")]
        public int Add { get; set; }
        
        [JsonPropertyName("game")]
        public ApiGame Game { get; set; }
    }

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
