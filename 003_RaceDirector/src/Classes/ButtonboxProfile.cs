using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RaceDirector.Classes
{
    /// <summary>
    /// A user icon — name, category and a PNG. Embedded in the profile that uses it, so a
    /// setup can be handed to another user and appears with its icons. The key is stable for
    /// the icon's lifetime, so renaming a profile does not orphan it.
    /// </summary>
    public class ButtonboxCustomIcon
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string PngBase64 { get; set; }
    }

    /// <summary>
    /// A complete buttonbox device setup: page mapping, per-page labels and colours, functions,
    /// the page-navigation wiring, overlay settings and LEDs, in one save-able preset.
    /// </summary>
    public class ButtonboxProfile
    {
        /// <summary>The shipped default profile.</summary>
        public const string DefaultProfileName = "DBX Dashboard Box";

        /// <summary>
        /// True for the shipped default. Derived from the name, so it is not persisted.
        /// </summary>
        [JsonIgnore]
        public bool IsProtected => string.Equals(ProfileName, DefaultProfileName, StringComparison.OrdinalIgnoreCase);

        public string ProfileName { get; set; }
        public bool AdvancedMode { get; set; } = false;

        /// <summary>Number of pages — default 1.</summary>
        public int PageCount { get; set; } = 1;

        /// <summary>Bitmask of the enabled pages.</summary>
        public int PageActiveMask { get; set; } = 1;
        public int PageNavMethod { get; set; } = 0;
        public int PageNavBtn1 { get; set; } = 0;
        public int PageNavBtn2 { get; set; } = 0;
        public bool EncoderAlsoJoystick { get; set; } = false;

        /// <summary>The page↔button mapping.</summary>
        public byte[] PageMapData { get; set; }

        /// <summary>Page names.</summary>
        public string[] PageNames { get; set; }

        /// <summary>Page colours (hex).</summary>
        public string[] PageColors { get; set; }

        /// <summary>Fixed page LED colour (hex).</summary>
        public string PageLedFixedColor { get; set; } = "#0000FF";

        /// <summary>Use the page colours instead of the fixed colour.</summary>
        public bool PageLedUsePageColors { get; set; } = false;

        /// <summary>One entry per button slot.</summary>
        public string[] ButtonLabels { get; set; }

        /// <summary>Labels per page (<c>[page][button]</c>).</summary>
        public string[][] PageButtonLabels { get; set; }

        /// <summary>
        /// Icon per button per page (<c>[page][button]</c>) — an icon's <c>Key</c>, empty for
        /// no icon.
        /// </summary>
        public string[][] PageButtonIcons { get; set; }

        /// <summary>Whether function selection is enabled.</summary>
        public bool FunctionSelectEnabled { get; set; }

        /// <summary>The user's function names.</summary>
        public string[] FunctionNames { get; set; }

        /// <summary>The user's function tag colours.</summary>
        public string[] FunctionColors { get; set; }

        public bool FunkyModEnabled { get; set; } = false;

        /// <summary>Custom icons the profile references, embedded so they travel with it.</summary>
        public List<ButtonboxCustomIcon> CustomIcons { get; set; }

        public int FunctionCount { get; set; } = 1;

        public int FunkyModCount { get; set; }

        public int[] FunkyModButtons { get; set; }

        /// <summary>Modifier LED colours (hex).</summary>
        public string[] FunkyModColors { get; set; }

        public int[] FunkyModEffects { get; set; }

        /// <summary>Whether the buttonbox shows its status overlay at all.</summary>
        public bool OverlayEnabled { get; set; } = false;

        /// <summary>Button that toggles the overlay, or -1 for no dedicated button.</summary>
        public int OverlayToggleButton { get; set; } = -1;

        /// <summary>Page the overlay toggle button lives on.</summary>
        public int OverlayTogglePage { get; set; }

        /// <summary>The toggle button works from every page instead of only on the page it lives on.</summary>
        public bool OverlayToggleAllPages { get; set; } = true;

        /// <summary>Whether the overlay was open the last time this buttonbox was used.</summary>
        public bool OverlayVisible { get; set; } = true;

        /// <summary>Whether the buttons are captioned in the overlay.</summary>
        public bool OverlayShowLabels { get; set; } = true;

        public double OverlayOpacity { get; set; } = 0.92;
        public double OverlayLeft { get; set; } = 100d;
        public double OverlayTop { get; set; } = 100d;
        public double OverlayWidth { get; set; } = 280d;
        public double OverlayHeight { get; set; } = 330d;

        /// <summary>Whether the LEDs run standalone. Null = not set.</summary>
        public bool? StandaloneLedsEnabled { get; set; }

        /// <summary>The device's full LED setup.</summary>
        public LedProfile Leds { get; set; }
    }
}
