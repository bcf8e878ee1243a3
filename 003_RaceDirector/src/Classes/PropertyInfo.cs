/*
 * Holds the catalog of telemetry values a user can pick from, each entry giving an internal
 * property name, a display label, a type name as a string, a category and an optional map of
 * numeric values to labels. GetAllProperties builds the list on its first call, sorts it by
 * DisplayName and caches it in a static field. The category, type and category-list queries all
 * read that one cached list, so they share the same PropertyInfo objects. A change made to an
 * entry through any of them is seen by every later caller. ToString returns the label, so a list
 * bound to a combo box shows DisplayName rather than the type name.
 */
using System.Collections.Generic;
using System.Linq;

namespace RaceDirector.Classes {
    public class PropertyInfo {
        /// <summary>
        /// Stays null until the first GetAllProperties call and then holds the sorted catalog for
        /// the life of the process. Callers get this same list instance back, so adding or removing
        /// items changes what every later query returns.
        /// </summary>
        private static List<PropertyInfo> _allProperties;

        // The real property name in GenericTelemetry.cs
        public string RealPropertyName { get; set; }

        // The display name shown to users
        public string DisplayName { get; set; }

        // The data type of the property (e.g., double, bool, int)
        public string DataType { get; set; }

        // Optional: Property category for grouping
        public string Category { get; set; }

        // Optional: Predefined values for properties that have a limited set of values
        public Dictionary<int, string> PredefinedValues { get; set; }

        // Helper property to check if this property has predefined values
        public bool HasPredefinedValues => PredefinedValues != null && PredefinedValues.Count > 0;

        // Override ToString() to display just the DisplayName in ComboBoxes
        public override string ToString() {
            return DisplayName;
        }

        // Get all available properties
        public static List<PropertyInfo> GetAllProperties() {
            // This null check is the only thing deciding when the catalog is built. Every call
            // after the first returns the cached list without rebuilding it.
            if (_allProperties == null) {
                // The entries are written in category groups, but OrderBy on DisplayName reorders
                // them. "Always on" therefore ends up beside "Brake Bias" and not in the Basic
                // block. The DRS entry is the only one with PredefinedValues, mapping 1, 2 and 3
                // to labels. Any other value, such as 0, has no label.
                _allProperties = new List<PropertyInfo> {
                    new PropertyInfo {RealPropertyName = "alwaysOn", DisplayName = "Always on", DataType = "bool", Category = "Basic"},

                    // Basic car parameters
                    new PropertyInfo {RealPropertyName = "speed", DisplayName = "Speed (km/h)", DataType = "double", Category = "Basic"},

                    new PropertyInfo {RealPropertyName = "RPM", DisplayName = "Engine RPM", DataType = "float", Category = "Basic"},
                    new PropertyInfo {RealPropertyName = "rpmPercentage", DisplayName = "Engine RPM %", DataType = "int", Category = "Basic"},

                    new PropertyInfo {RealPropertyName = "fuelLevel", DisplayName = "Fuel Level", DataType = "float", Category = "Basic"},
                    new PropertyInfo {RealPropertyName = "throttle", DisplayName = "Throttle Position", DataType = "float", Category = "Basic"},
                    new PropertyInfo {RealPropertyName = "brake", DisplayName = "Brake Position", DataType = "float", Category = "Basic"},
                    new PropertyInfo {RealPropertyName = "pitLimiterActive", DisplayName = "Pit Limiter", DataType = "bool", Category = "Basic"},

                    // Engine
                    new PropertyInfo {RealPropertyName = "waterTemp", DisplayName = "Water Temperature", DataType = "float", Category = "Engine"},
                    new PropertyInfo {RealPropertyName = "oilTemp", DisplayName = "Oil Temperature", DataType = "float", Category = "Engine"},
                    new PropertyInfo {RealPropertyName = "oilPressure", DisplayName = "Oil Pressure", DataType = "double", Category = "Engine"},
                    new PropertyInfo {RealPropertyName = "engineMap", DisplayName = "Engine Map", DataType = "int", Category = "Engine"},
                    new PropertyInfo {RealPropertyName = "fuelMix", DisplayName = "Fuel Mix", DataType = "float", Category = "Engine"},


                    // Braking
                    new PropertyInfo {RealPropertyName = "LFBrakeTemp", DisplayName = "Left Front Brake Temperature", DataType = "float", Category = "Brakes"},
                    new PropertyInfo {RealPropertyName = "RFBrakeTemp", DisplayName = "Right Front Brake Temperature", DataType = "float", Category = "Brakes"},
                    new PropertyInfo {RealPropertyName = "LRBrakeTemp", DisplayName = "Left Rear Brake Temperature", DataType = "float", Category = "Brakes"},
                    new PropertyInfo {RealPropertyName = "RRBrakeTemp", DisplayName = "Right Rear Brake Temperature", DataType = "float", Category = "Brakes"},
                    new PropertyInfo {RealPropertyName = "brakeBias", DisplayName = "Brake Bias", DataType = "float", Category = "Brakes"},

                    //Driver Aids
                    new PropertyInfo {RealPropertyName = "tc", DisplayName = "Traction Control", DataType = "float", Category = "Driver Aids"},
                    new PropertyInfo {RealPropertyName = "absLeft", DisplayName = "ABS left %", DataType = "float", Category = "Driver Aids"},
                    new PropertyInfo {RealPropertyName = "absRight", DisplayName = "ABS right %", DataType = "float", Category = "Driver Aids"},
                    new PropertyInfo {RealPropertyName = "TCActive", DisplayName = "TC active", DataType = "bool", Category = "Driver Aids"},
                    new PropertyInfo {RealPropertyName = "drs", DisplayName = "DRS Status", DataType = "int", Category = "Driver Aids", PredefinedValues = new Dictionary<int, string>() {{1, "Upcoming"}, { 2, "Available" }, { 3, "Active"}}},

                    //Warnings
                    new PropertyInfo {RealPropertyName = "ewWaterTemp", DisplayName = "Warning: Water Temperature", DataType = "bool", Category = "Warnings"},
                    new PropertyInfo {RealPropertyName = "ewFuelPressure", DisplayName = "Warning: Fuel Pressure", DataType = "bool", Category = "Warnings"},
                    new PropertyInfo {RealPropertyName = "ewOilPressure", DisplayName = "Warning: Oil Pressure", DataType = "bool", Category = "Warnings"},
                    new PropertyInfo {RealPropertyName = "ewEngineStalled", DisplayName = "Warning: Engine Stalled", DataType = "bool", Category = "Warnings"},
                    new PropertyInfo {RealPropertyName = "ewRevLimiterActive", DisplayName = "Warning: Rev Limiter", DataType = "bool", Category = "Warnings"},
                    new PropertyInfo {RealPropertyName = "lowFuelWarning", DisplayName = "Warning: Low Fuel", DataType = "bool", Category = "Warnings"},

                    //Flags
                    new PropertyInfo {RealPropertyName = "yellowActive", DisplayName = "Flag: Yellow", DataType = "bool", Category = "Flags"},
                    new PropertyInfo {RealPropertyName = "greenActive", DisplayName = "Flag: Green", DataType = "bool", Category = "Flags"},
                    new PropertyInfo {RealPropertyName = "blueActive", DisplayName = "Flag: Blue", DataType = "bool", Category = "Flags"},
                    new PropertyInfo {RealPropertyName = "blackActive", DisplayName = "Flag: Black", DataType = "bool", Category = "Flags"},
                    new PropertyInfo {RealPropertyName = "redActive", DisplayName = "Flag: Red", DataType = "bool", Category = "Flags"},
                    new PropertyInfo {RealPropertyName = "checkeredActive", DisplayName = "Flag: Checkered", DataType = "bool", Category = "Flags"},
                    new PropertyInfo {RealPropertyName = "whiteActive", DisplayName = "Flag: White", DataType = "bool", Category = "Flags"},
                    new PropertyInfo {RealPropertyName = "meatballActive", DisplayName = "Flag: Meatball", DataType = "bool", Category = "Flags"},

                    //Spotter
                    new PropertyInfo {RealPropertyName = "carLeftActive", DisplayName = "Spotter: left", DataType = "bool", Category = "Spotter"},
                    new PropertyInfo {RealPropertyName = "carRightActive", DisplayName = "Spotter: right", DataType = "bool", Category = "Spotter"},
                }.OrderBy(p => p.DisplayName).ToList();
            }
            // Returns the cached instance itself, not a copy.
            return _allProperties;
        }

        // Get properties by category
        public static List<PropertyInfo> GetPropertiesByCategory(string category) {
            // Category is matched exactly and case-sensitively, so "brakes" or an unknown name
            // gives an empty list. Where keeps the DisplayName order of the cached list. For
            // example, "Brakes" yields the four brake temperatures and Brake Bias in label order.
            return GetAllProperties().Where(p => p.Category == category).ToList();
        }

        // Get properties by type
        public static List<PropertyInfo> GetPropertiesByDataType(string dataType) {
            // DataType is compared as plain text, so types are not widened or converted. "float"
            // returns RPM, Fuel Level and the other float entries but leaves out Speed and Oil
            // Pressure, which are "double".
            return GetAllProperties().Where(p => p.DataType == dataType).ToList();
        }

        // Get all categories
        public static List<string> GetCategories() {
            // Recomputed on every call from the cached catalog. With the current entries it yields
            // seven names in ordered form: Basic, Brakes, Driver Aids, Engine, Flags, Spotter,
            // Warnings.
            return GetAllProperties()
                .Select(p => p.Category)
                .Distinct()
                .OrderBy(c => c)
                .ToList();
        }
    }
}
