using System.Collections.Generic;
using JsonKnownTypes;
using Newtonsoft.Json;

namespace DDU10Display
{
    /// <summary>
    /// A dash file of RaceDirector's Settings\Dash folder (Name, author, version, preview and pages; DashManager
    /// reads the same file): its pages of items. DashElements draws them.
    /// </summary>
    public class GridDash
    {
        public List<Page> pages { get; set; }
    }

    public class Page
    {
        public int page { get; set; }
        [JsonProperty(ItemConverterType = typeof(JsonKnownTypesConverter<PageItem>))]
        public List<PageItem> items { get; set; } = new List<PageItem>();
    }

    /// <summary>
    /// One drawn item; "type" names its kind. X and Y place it on its page (or in its component). The item lists
    /// convert by "type" (a converter on PageItem itself would pass to its kinds and fail on nested items).
    /// </summary>
    [JsonDiscriminator(Name = "type")]
    [JsonKnownType(typeof(PageText), "text")]
    [JsonKnownType(typeof(PageRectangle), "rectangle")]
    [JsonKnownType(typeof(PageGroup), "group")]
    [JsonKnownType(typeof(PageComponent), "component")]
    [JsonKnownType(typeof(PageInstance), "instance")]
    public abstract class PageItem
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double width { get; set; } = double.NaN;
        public double height { get; set; } = double.NaN;
        public double rotation { get; set; }
        public double opacity { get; set; } = 1;
        public List<PropertyBinding> bindings { get; set; } = new List<PropertyBinding>();
    }

    public class PageText : PageItem
    {
        public string text { get; set; }
        public string font { get; set; } = "Segoe UI";
        public double fontSize { get; set; } = 12;
        public string color { get; set; } = "#FFFFFF";
    }

    public class PageRectangle : PageItem
    {
        public string fill { get; set; } = "Transparent";
        public string stroke { get; set; } = "Transparent";
        public double strokeThickness { get; set; }
    }

    /// <summary>
    /// Items drawn together on one canvas; a group's items are placed on the page, so HandleData moves them into
    /// the group.
    /// </summary>
    public class PageGroup : PageItem
    {
        [JsonProperty(ItemConverterType = typeof(JsonKnownTypesConverter<PageItem>))]
        public List<PageItem> items { get; set; } = new List<PageItem>();
    }

    /// <summary>
    /// A group whose items are placed relative to itself.
    /// </summary>
    public class PageComponent : PageGroup
    {
    }

    /// <summary>
    /// A placed copy of a component: its items are placed relative to itself.
    /// </summary>
    public class PageInstance : PageGroup
    {
    }

    /// <summary>
    /// Binds one property of an item ("x", "y", "rotation", "width", "height", "text", "visibility", "opacity",
    /// "fill", "stroke") to an NCalc expression over the telemetry ("[dd.RPM] / 100").
    /// </summary>
    public class PropertyBinding
    {
        public string expression { get; set; }
        public string property { get; set; }
        public string format { get; set; }
        public int updateInterval { get; set; }
        public object fallback { get; set; }
    }
}
