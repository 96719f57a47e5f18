/*
 * Queries the IGDB games endpoint, authenticating with a Twitch client-credentials token that is
 * fetched on first need and cached in _accessToken. Each public fetch first calls
 * GenerateAccessTokenAsync when no token is held. It then builds a plain-text query of fields,
 * where or search, and limit clauses, and posts it with a fresh HttpClient carrying the Client-ID
 * and Bearer headers. The JSON array that comes back is deserialized into GameDetails. Once set,
 * the token is reused for every later call. Failures are written to the console and returned as
 * null instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace SybeTix.Services
{
    public class IGDBService
    {
        private const string ApiUrl = "https://api.igdb.com/v4/games";
        private const string TokenUrl = "https://id.twitch.tv/oauth2/token";

        private readonly string _clientId = "";
        private readonly string _clientSecret = "";
        /// <summary>
        /// Each public method treats a null or empty value here as having no token, and fills it
        /// through GenerateAccessTokenAsync before sending its request.
        /// </summary>
        private string _accessToken = "";

        /// <summary>
        /// Only stores the credentials; no network call happens until the first fetch needs a
        /// token.
        /// </summary>
        public IGDBService(string clientId, string clientSecret)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. In the other order the backslash
        /// added for a quote would be doubled again. For example, Say "Hi" becomes Say \"Hi\". A
        /// null value short-circuits the whole chain and returns null.
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Posts the form-encoded client id, secret and grant type to the token URL. It returns
        /// true only when the status is 2xx and the body parses to a non-empty access_token, which
        /// it then stores in _accessToken. Any other outcome leaves the old value untouched.
        /// </summary>
        private async Task<bool> GenerateAccessTokenAsync()
        {
            using var client = new HttpClient();
            var requestBody = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "client_id", _clientId },
                { "client_secret", _clientSecret },
                { "grant_type", "client_credentials" }
            });

            try
            {
                var response = await client.PostAsync(TokenUrl, requestBody);
                // The body is read before the status check so that it can be logged when the
                // request fails.
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Error generating access token: {response.StatusCode} - {response.ReasonPhrase}");
                    Console.WriteLine($"Response body: {content}");
                    return false;
                }

                // No options are passed, so the snake_case keys are mapped only through the
                // JsonPropertyName attributes on TwitchTokenResponse.
                var tokenResponse = JsonSerializer.Deserialize<TwitchTokenResponse>(content);
                if (tokenResponse != null && !string.IsNullOrEmpty(tokenResponse.AccessToken))
                {
                    _accessToken = tokenResponse.AccessToken;
                    Console.WriteLine("Access token generated successfully.");
                    return true;
                }

                Console.WriteLine("Failed to parse access token response.");
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error generating access token: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns the first match for a title, or null when there is no token, no match, an HTTP
        /// error or an exception. bundle=false adds a version_parent filter to the query.
        /// </summary>
        public async Task<GameDetails> FetchGameDetailsAsync(string title, bool bundle = false)
        {
            // Ensure we have a valid access token before each call
            if (string.IsNullOrEmpty(_accessToken))
            {
                Console.WriteLine("No access token available. Attempting to generate one...");
                if (!await GenerateAccessTokenAsync())
                {
                    return null;
                }
            }

            // A new client is created and disposed on every call, so the headers set below apply
            // only to this request.
            using var client = new HttpClient();

            // Set required headers for each request
            client.DefaultRequestHeaders.Add("Client-ID", _clientId);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

            // Build the search query
            string searchConditions = $"name ~ \"{EscapeQueryValue(title)}\"";

            // Handle variations of apostrophes (' and ’)
            if (title.Contains("'"))
            {
                searchConditions += $" | name ~ \"{EscapeQueryValue(title.Replace("'", "’"))}\"";
            }
            else if (title.Contains("’"))
            {
                searchConditions += $" | name ~ \"{EscapeQueryValue(title.Replace("’", "'"))}\"";
            }


            // The where clause is deliberately left without its semicolon so that the version
            // filter can be appended before it is closed.
            var requestBody = $@"
fields name, summary, genres.name,
involved_companies.company.name, involved_companies.developer, involved_companies.publisher, 
first_release_date, cover.image_id, artworks.image_id;
where {searchConditions}";


            // Example with bundle false: the query ends in where name ~ "Halo" & version_parent =
            // null;limit 1;. With bundle true, records that have a version_parent can also match.
            if (!bundle)
            {
                requestBody += " & version_parent = null";
            }
            requestBody += ";limit 1;";

            var content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json");

            try
            {
                var response = await client.PostAsync(ApiUrl, content);

                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Error fetching game details: {response.StatusCode} - {response.ReasonPhrase}");
                    return null;
                }
                        
                string jsonResponse = await response.Content.ReadAsStringAsync();

                // Case-insensitive matching lets the plain Name, Summary, Genres, Cover and
                // Artworks properties bind to IGDB's lowercase keys; the snake_case keys rely on
                // the attributes.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                var games = JsonSerializer.Deserialize<List<GameDetails>>(jsonResponse, options);
                // An empty array also yields null, so callers cannot tell "no match" apart from a
                // failed request.
                return games?.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching game details: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Same flow as the title lookup, but matches on an exact id and never adds the
        /// version_parent filter. Example: igdbId 1942 sends where id = 1942; limit 1;.
        /// </summary>
        public async Task<GameDetails> FetchGameDetailsByIDAsync(int igdbId)
        {
            // Ensure we have a valid access token before each call
            if (string.IsNullOrEmpty(_accessToken))
            {
                Console.WriteLine("No access token available. Attempting to generate one...");
                if (!await GenerateAccessTokenAsync())
                {
                    return null;
                }
            }

            using var client = new HttpClient();

            // Set required headers for each request
            client.DefaultRequestHeaders.Add("Client-ID", _clientId);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

            // Build the search query
            string queryConditions = $"id = {igdbId}";

            var requestBody = $@"
fields name, summary, genres.name,
involved_companies.company.name, involved_companies.developer, involved_companies.publisher, 
first_release_date, cover.image_id, artworks.image_id;
where {queryConditions};
limit 1;";

            var content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json");

            try
            {
                var response = await client.PostAsync(ApiUrl, content);

                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Error fetching game details: {response.StatusCode} - {response.ReasonPhrase}");
                    return null;
                }

                string jsonResponse = await response.Content.ReadAsStringAsync();

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                var games = JsonSerializer.Deserialize<List<GameDetails>>(jsonResponse, options);
                return games?.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching game details: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Uses IGDB's search clause and returns up to 10 results; an empty list means nothing
        /// matched, and null means a failure. Only name, id, cover and artworks are requested, so
        /// Summary, Genres, InvolvedCompanies and FirstReleaseDate stay null on these results.
        /// </summary>
        public async Task<List<GameDetails>> SearchGamesAsync(string gameName)
        {
            // Ensure we have a valid access token before making a request
            if (string.IsNullOrEmpty(_accessToken))
            {
                if (!await GenerateAccessTokenAsync())
                {
                    Console.WriteLine("Failed to generate access token. Aborting request.");
                    return null;
                }
            }

            using var client = new HttpClient();

            // Set required headers
            client.DefaultRequestHeaders.Add("Client-ID", _clientId);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

            // Unlike the detail queries, there is no where clause and no apostrophe variant; the
            // escaped name is the only search term.
            var requestBody = $@"
fields name, id, cover.image_id, artworks.image_id;
search ""{EscapeQueryValue(gameName)}"";
limit 10;";

            var content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/json");

            try
            {
                var response = await client.PostAsync(ApiUrl, content);

                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Error searching for games: {response.StatusCode} - {response.ReasonPhrase}");
                    return null;
                }

                string jsonResponse = await response.Content.ReadAsStringAsync();

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                };

                var games = JsonSerializer.Deserialize<List<GameDetails>>(jsonResponse, options);

                return games;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error searching for games: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// Maps the token endpoint's JSON reply; GenerateAccessTokenAsync reads only AccessToken from
    /// it.
    /// </summary>
    public class TwitchTokenResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("token_type")]
        public string TokenType { get; set; }
    }


    /// <summary>
    /// Deserialization target for every IGDB query here. Fields that a query did not request stay
    /// null, which is why the value-type properties are nullable.
    /// </summary>
    public class GameDetails
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public int? Id { get; set; }
        public string Name { get; set; }
        public string Summary { get; set; }
        public List<Genre> Genres { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("involved_companies")]
        public List<InvolvedCompany> InvolvedCompanies { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("first_release_date")]
        public long? FirstReleaseDate { get; set; }
        public Cover Cover { get; set; }
        public List<Artwork> Artworks { get; set; }
    }

    /// <summary>
    /// Holds only the image id that comes from requesting artworks.image_id.
    /// </summary>
    public class Artwork
    {
        [System.Text.Json.Serialization.JsonPropertyName("image_id")]
        public string ImageId { get; set; }
    }



    /// <summary>
    /// Holds only the image id that comes from requesting cover.image_id.
    /// </summary>
    public class Cover
    {
        [System.Text.Json.Serialization.JsonPropertyName("image_id")]
        public string ImageId { get; set; }
    }

    public class Genre
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Produced from the involved_companies.* fields requested by the detail queries; the developer
    /// and publisher flags are null when they are absent from the response.
    /// </summary>
    public class InvolvedCompany
    {
        [System.Text.Json.Serialization.JsonPropertyName("company")]
        public Company Company { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("publisher")]
        public bool? Publisher { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("developer")]
        public bool? Developer { get; set; }
    }

    public class Company
    {
        public string Name { get; set; }
    }
}
