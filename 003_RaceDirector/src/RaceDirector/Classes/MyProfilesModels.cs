using System.Collections.Generic;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Hub profile entry from GET /api/v1/profiles/mine.
    /// Full data including status, reject info, timestamps, and ratings.
    /// </summary>
    public class MyProfileEntry
    {
        public int id { get; set; }
        public string profile_name { get; set; }
        public string simulator { get; set; }
        public string car_series { get; set; }
        public string description { get; set; }
        public int download_count { get; set; }
        public double avg_rating { get; set; }
        public int rating_count { get; set; }
        public string created_at { get; set; }
        public string status { get; set; }
        public string reject_reason { get; set; }
        public bool status_seen { get; set; }
    }

    public class MyProfilesResult
    {
        public List<MyProfileEntry> profiles { get; set; }
    }
}
