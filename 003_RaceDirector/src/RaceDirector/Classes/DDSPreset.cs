using System;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Preset that matches simulator/car/track combos to DDS profiles.
    /// Uses wildcards ("Any") for any value.
    /// </summary>
    public class DDSPreset
    {
        /// <summary>
        /// Unique identifier for this preset.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Simulator name to match (e.g., "iRacing", "Project Motor Racing", "Any").
        /// </summary>
        public string Simulator { get; set; } = "Any";

        /// <summary>
        /// Car name to match (e.g., "ferrari_488_gte", "Any").
        /// </summary>
        public string Car { get; set; } = "Any";

        /// <summary>
        /// Track name to match (e.g., "monza", "Any").
        /// </summary>
        public string Track { get; set; } = "Any";

        /// <summary>
        /// Profile name to activate when this preset matches.
        /// </summary>
        public string ProfileName { get; set; }

        /// <summary>
        /// Whether the preset is enabled.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Checks if this preset matches the given combo.
        /// </summary>
        public bool Matches(string simulator, string car, string track)
        {
            if (!Enabled)
                return false;

            bool simulatorMatch = string.Equals(Simulator, "Any", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(Simulator, simulator, StringComparison.OrdinalIgnoreCase);

            bool carMatch = string.Equals(Car, "Any", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(Car, car, StringComparison.OrdinalIgnoreCase);

            bool trackMatch = string.Equals(Track, "Any", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(Track, track, StringComparison.OrdinalIgnoreCase);

            return simulatorMatch && carMatch && trackMatch;
        }
    }
}
