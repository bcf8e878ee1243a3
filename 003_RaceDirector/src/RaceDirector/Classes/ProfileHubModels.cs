/*
 * Data shapes that Newtonsoft.Json fills from the hub's JSON bodies, with snake_case property
 * names mirroring the wire field names. AuthStorageModel uses PascalCase and is the shape
 * ProfileHubAuthManager saves to auth.json, filled from AuthTokenResponse in SaveLogin. No member
 * has logic, and fields absent from a response keep their defaults: null, 0 or false.
 */
using System.Collections.Generic;

namespace RaceDirector.Classes
{
    // --- Auth ---

    public class AuthTokenResponse
    {
        public string token { get; set; }
        public string username { get; set; }
        /// <summary>
        /// Copied into AuthStorageModel.UserId when a login is saved.
        /// </summary>
        public int user_id { get; set; }
    }

    public class AuthStorageModel
    {
        public string Token { get; set; }
        public string Username { get; set; }
        public int UserId { get; set; }
    }

    // --- Profile Search Results ---

    public class SharedProfileSummary
    {
        public int id { get; set; }
        public string profile_name { get; set; }
        public string simulator { get; set; }
        public string car_series { get; set; }
        public string description { get; set; }
        public int download_count { get; set; }
        public double avg_rating { get; set; }
        public int rating_count { get; set; }
        /// <summary>
        /// Kept as the raw string from the response; nothing here parses it into a date.
        /// </summary>
        public string created_at { get; set; }
        public string author { get; set; }
    }

    public class ProfileSearchResult
    {
        /// <summary>
        /// Null rather than empty if the response omits the field.
        /// </summary>
        public List<SharedProfileSummary> profiles { get; set; }
        public PaginationInfo pagination { get; set; }
    }

    public class PaginationInfo
    {
        public int page { get; set; }
        public int per_page { get; set; }
        public int total { get; set; }
        /// <summary>
        /// Page count reported by the hub, used alongside page to tell whether more results exist.
        /// </summary>
        public int total_pages { get; set; }
    }

    // --- Profile Download ---

    public class SharedProfileDownload
    {
        public int id { get; set; }
        public string profile_name { get; set; }
        public string simulator { get; set; }
        public string car_series { get; set; }
        public string description { get; set; }
        /// <summary>
        /// The embedded profile is deserialized straight into a DDSProfile object, not kept as
        /// text.
        /// </summary>
        public DDSProfile profile_data { get; set; }
        public int download_count { get; set; }
        public double avg_rating { get; set; }
        public int rating_count { get; set; }
        public string author { get; set; }
    }

    // --- Rating ---

    public class RatingResponse
    {
        public double avg_rating { get; set; }
        public int rating_count { get; set; }
        /// <summary>
        /// The caller's own rating as the hub reports it, returned together with the updated
        /// average and count.
        /// </summary>
        public int your_rating { get; set; }
    }

    // --- Error ---

    public class ApiErrorResponse
    {
        public string error { get; set; }
    }

    public class ApiMessageResponse
    {
        public string message { get; set; }
    }

    // --- Profile Upload ---

    public class ProfileUploadResponse
    {
        public int id { get; set; }
        public string message { get; set; }
        /// <summary>
        /// Hub-side state of the upload, returned with the new profile's id.
        /// </summary>
        public string status { get; set; }
    }
}
