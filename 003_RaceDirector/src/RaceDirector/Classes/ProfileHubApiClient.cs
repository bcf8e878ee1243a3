/*
 * Wraps the profile hub's REST endpoints behind static methods that share one HttpClient with a
 * 15-second timeout. Each method checks ConnectivityManager first, then builds a JSON body or a
 * query string, sends the request and turns the reply into a success/message tuple, a deserialized
 * model or null. LoginAsync passes the token response to ProfileHubAuthManager.SaveLogin, and the
 * upload, my-profiles, acknowledge and delete calls read ProfileHubAuthManager.Token. Those calls
 * therefore return early, without sending anything, until a login has succeeded. Exceptions are
 * caught, logged and turned into messages or null rather than rethrown. Rating failures are also
 * exposed through LastRatingError.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RaceDirector.Classes
{
    internal static class ProfileHubApiClient
    {
        /// <summary>
        /// Every endpoint path is appended to this base after a slash, so it must not end with one.
        /// </summary>
        private const string ApiBaseUrl = "https://profilehub.example/srd/api/v1";
        /// <summary>
        /// One static client serves all calls. When the 15-second timeout expires it throws, and
        /// each method's catch turns that into its "Connection error" message or null.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        // --- Auth endpoints ---

        internal static async Task<(bool success, string message)> RegisterAsync(string username, string email, string password)
        {
            try
            {
                // When offline the method returns before any request is built, so nothing is
                // logged.
                if (!ConnectivityManager.IsConnectedToInternet)
                    return (false, "No internet connection");

                // The anonymous object's property names become the JSON keys username, email and
                // password.
                var payload = new { username, email, password };
                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{ApiBaseUrl}/auth/register", content);
                // The body is read before the status check so both branches can parse it.
                var body = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // A body without a message field yields null, and the fixed fallback text is
                    // used. A body that is not valid JSON makes DeserializeObject throw, which
                    // lands in the catch below.
                    var result = JsonConvert.DeserializeObject<ApiMessageResponse>(body);
                    return (true, result?.message ?? "Registration successful");
                }
                else
                {
                    // The server's error text is expected in an "error" field. An empty body
                    // deserializes to null and falls back to the fixed message.
                    var error = JsonConvert.DeserializeObject<ApiErrorResponse>(body);
                    return (false, error?.error ?? "Registration failed");
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the caller gets a generic message instead
                // of the exception details.
                Logging.Error("ProfileHubApiClient: Register failed: " + ex.Message);
                return (false, "Connection error. Please try again.");
            }
        }

        internal static async Task<(bool success, string message)> LoginAsync(string email, string password)
        {
            try
            {
                if (!ConnectivityManager.IsConnectedToInternet)
                    return (false, "No internet connection");

                var payload = new { email, password };
                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{ApiBaseUrl}/auth/login", content);
                var body = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // The whole token response is handed to ProfileHubAuthManager. This must
                    // happen before the authenticated methods below can pass their token checks.
                    var result = JsonConvert.DeserializeObject<AuthTokenResponse>(body);
                    ProfileHubAuthManager.SaveLogin(result);
                    return (true, "Welcome, " + result.username + "!");
                }
                else
                {
                    var error = JsonConvert.DeserializeObject<ApiErrorResponse>(body);
                    return (false, error?.error ?? "Login failed");
                }
            }
            catch (Exception ex)
            {
                Logging.Error("ProfileHubApiClient: Login failed: " + ex.Message);
                return (false, "Connection error. Please try again.");
            }
        }

        // --- Profile endpoints ---

        internal static async Task<ProfileSearchResult> SearchProfilesAsync(string query = "", string simulator = "", string sort = "newest", int page = 1, int perPage = 20, string author = "", string carSeries = "")
        {
            try
            {
                if (!ConnectivityManager.IsConnectedToInternet)
                    return null;

                // page, per_page and sort are always sent, and each other filter is appended only
                // when non-empty, with every value escaped. For example, query "gt3 cars" with
                // defaults gives "/profiles?page=1&per_page=20&sort=newest&q=gt3%20cars".
                var url = $"{ApiBaseUrl}/profiles?page={page}&per_page={perPage}&sort={Uri.EscapeDataString(sort)}";
                if (!string.IsNullOrEmpty(query))
                    url += $"&q={Uri.EscapeDataString(query)}";
                if (!string.IsNullOrEmpty(simulator))
                    url += $"&simulator={Uri.EscapeDataString(simulator)}";
                if (!string.IsNullOrEmpty(author))
                    url += $"&author={Uri.EscapeDataString(author)}";
                if (!string.IsNullOrEmpty(carSeries))
                    url += $"&car_series={Uri.EscapeDataString(carSeries)}";

                // Search sends no Authorization header, so it works while logged out.
                var searchResponse = await _httpClient.GetAsync(url);

                // The body is read only on success. Offline, an HTTP error and an exception all
                // return null, so callers cannot tell them apart.
                if (searchResponse.IsSuccessStatusCode)
                {
                    var body = await searchResponse.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<ProfileSearchResult>(body);
                }
                else
                {
                    Logging.Error($"ProfileHubApiClient: Search failed with status {searchResponse.StatusCode}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logging.Error("ProfileHubApiClient: Search failed: " + ex.Message);
                return null;
            }
        }

        internal static async Task<SharedProfileDownload> DownloadProfileAsync(int profileId)
        {
            try
            {
                if (!ConnectivityManager.IsConnectedToInternet)
                    return null;

                // The POST carries no body and no token; the profile id in the path is the only
                // input.
                var dlResponse = await _httpClient.PostAsync(
                    $"{ApiBaseUrl}/profiles/{profileId}/download", null);

                if (dlResponse.IsSuccessStatusCode)
                {
                    var body = await dlResponse.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<SharedProfileDownload>(body);
                }
                else
                {
                    Logging.Error($"ProfileHubApiClient: Download failed with status {dlResponse.StatusCode}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logging.Error("ProfileHubApiClient: Download failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// On success the third tuple item carries the server's status for the upload; on any
        /// failure it is null.
        /// </summary>
        internal static async Task<(bool success, string message, string status)> UploadProfileAsync(
            string profileName, string simulator, string carSeries, string description,
            DDSProfile profileData)
        {
            try
            {
                if (!ConnectivityManager.IsConnectedToInternet)
                    return (false, "No internet connection", null);

                // The token is checked before the payload is built, so a logged-out user causes no
                // request.
                var token = ProfileHubAuthManager.Token;
                if (string.IsNullOrEmpty(token))
                    return (false, "Please log in first", null);

                // These snake_case names become the JSON keys. profileData is serialized as a
                // nested object with Json.NET's default settings.
                var payload = new
                {
                    profile_name = profileName,
                    simulator = simulator,
                    car_series = carSeries,
                    description = description,
                    profile_data = profileData
                };
                var json = JsonConvert.SerializeObject(payload);
                // An HttpRequestMessage is used so the Authorization header belongs to this
                // request only and is never added to the shared client's default headers.
                var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiBaseUrl}/profiles")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                request.Headers.Add("Authorization", "Bearer " + token);

                var response = await _httpClient.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ProfileUploadResponse>(body);
                    // When the reply has no status, "pending" is reported.
                    return (true, result?.message ?? "Profile uploaded", result?.status ?? "pending");
                }
                else
                {
                    var error = JsonConvert.DeserializeObject<ApiErrorResponse>(body);
                    return (false, error?.error ?? "Upload failed", null);
                }
            }
            catch (Exception ex)
            {
                Logging.Error("ProfileHubApiClient: Upload failed: " + ex.Message);
                return (false, "Connection error. Please try again.", null);
            }
        }

        /// <summary>
        /// Holds the reason for the latest null result from RateProfileAsync. It is a single static
        /// value, so overlapping rate calls overwrite each other's message.
        /// </summary>
        internal static string LastRatingError { get; private set; }

        internal static async Task<RatingResponse> RateProfileAsync(int profileId, int rating)
        {
            // Clearing it first means a caller that sees a successful result never finds a stale
            // message from an earlier call.
            LastRatingError = null;
            try
            {
                if (!ConnectivityManager.IsConnectedToInternet)
                {
                    LastRatingError = "No internet connection";
                    return null;
                }

                // Sends {"rating": n} with no range check here; the server decides whether the
                // value is valid.
                var payload = new { rating = rating };
                var json = JsonConvert.SerializeObject(payload);
                var body = new StringContent(json, Encoding.UTF8, "application/json");

                var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    $"{ApiBaseUrl}/profiles/{profileId}/rate")
                {
                    Content = body
                };

                // The token is optional for rating, so anonymous users can still rate and are
                // identified by the device id header alone.
                var token = ProfileHubAuthManager.Token;
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Add("Authorization", "Bearer " + token);
                }
                // The device id header is added on every rate request, with or without a token.
                request.Headers.Add("X-Device-Id", DeviceIdManager.DeviceId);

                var response = await _httpClient.SendAsync(request);
                var responseBody = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<RatingResponse>(responseBody);
                }
                else
                {
                    // Try to parse server error message
                    try
                    {
                        // A body that is not JSON, such as an HTML error page, throws here and
                        // falls back below. A JSON body without an error field also falls back.
                        // Both give text such as "HTTP Forbidden", because the status enum formats
                        // as its name.
                        var err = JsonConvert.DeserializeObject<ApiErrorResponse>(responseBody);
                        LastRatingError = err?.error ?? $"HTTP {response.StatusCode}";
                    }
                    catch
                    {
                        LastRatingError = $"HTTP {response.StatusCode}";
                    }
                    // Unlike the other methods, this log line includes the full response body.
                    Logging.Error($"ProfileHubApiClient: Rate failed with status {response.StatusCode}: {responseBody}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // The raw exception message, such as a timeout, becomes the user-visible error.
                LastRatingError = ex.Message;
                Logging.Error("ProfileHubApiClient: Rate EXCEPTION: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null when offline, logged out, on an HTTP error or on an exception.
        /// </summary>
        internal static async Task<MyProfilesResult> GetMyProfilesAsync()
        {
            try
            {
                if (!ConnectivityManager.IsConnectedToInternet)
                    return null;

                var token = ProfileHubAuthManager.Token;
                if (string.IsNullOrEmpty(token))
                    return null;

                // The reply is deserialized straight into MyProfilesResult, whose profiles list
                // carries status, reject reason and status_seen for each entry.
                var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}/profiles/mine");
                request.Headers.Add("Authorization", "Bearer " + token);

                var response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<MyProfilesResult>(body);
                }
                else
                {
                    Logging.Error($"ProfileHubApiClient: GetMyProfiles failed with status {response.StatusCode}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logging.Error("ProfileHubApiClient: GetMyProfiles failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sends a bodiless POST and returns nothing; failures are only logged, so the caller never
        /// learns whether the acknowledgement reached the server.
        /// </summary>
        internal static async Task AcknowledgeMyProfileStatusAsync()
        {
            try
            {
                if (!ConnectivityManager.IsConnectedToInternet)
                    return;

                var token = ProfileHubAuthManager.Token;
                if (string.IsNullOrEmpty(token))
                    return;

                var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiBaseUrl}/profiles/mine/ack");
                request.Headers.Add("Authorization", "Bearer " + token);
                var response = await _httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                    Logging.Error($"ProfileHubApiClient: Status ack failed with status {response.StatusCode}");
            }
            catch (Exception ex)
            {
                Logging.Error("ProfileHubApiClient: Status ack failed: " + ex.Message);
            }
        }

        internal static async Task<(bool success, string message)> DeleteProfileAsync(int profileId)
        {
            try
            {
                if (!ConnectivityManager.IsConnectedToInternet)
                    return (false, "No internet connection");

                var token = ProfileHubAuthManager.Token;
                if (string.IsNullOrEmpty(token))
                    return (false, "Please log in first");

                // Deletes by hub id with the caller's token; whether the caller may delete that
                // profile is left to the server's error reply.
                var request = new HttpRequestMessage(HttpMethod.Delete, $"{ApiBaseUrl}/profiles/{profileId}");
                request.Headers.Add("Authorization", "Bearer " + token);

                var response = await _httpClient.SendAsync(request);
                var body = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<ApiMessageResponse>(body);
                    return (true, result?.message ?? "Profile deleted");
                }
                else
                {
                    // A refusal from the server comes back as its error text, or "Delete failed"
                    // when the body has none.
                    var error = JsonConvert.DeserializeObject<ApiErrorResponse>(body);
                    return (false, error?.error ?? "Delete failed");
                }
            }
            catch (Exception ex)
            {
                // As in the other methods, any exception, including an unparseable body on a
                // success status, reports a connection error.
                Logging.Error("ProfileHubApiClient: Delete failed: " + ex.Message);
                return (false, "Connection error. Please try again.");
            }
        }
    }
}
