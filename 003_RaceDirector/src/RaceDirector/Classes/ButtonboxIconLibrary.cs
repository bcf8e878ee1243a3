using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Icon library for custom Buttonbox buttons. Each icon carries its PNG data as a
    /// Base64 string. The image is decoded once into a frozen ImageSource and cached by key,
    /// so many tiles that use the same icon share one image.
    /// </summary>
    internal static class ButtonboxIconLibrary
    {
        // Icon categories. Each icon belongs to exactly one.
        public const string CategoryRace = "race";
        public const string CategoryFarm = "farm";
        public const string CategoryTruck = "truck";
        public const string CategoryVehicle = "veh";
        public const string CategoryGeneral = "gen";
        public static string[] Categories => ButtonboxCategoryStore.Keys;
        public static string DefaultCategory => ButtonboxCategoryStore.DefaultKey;
        public static string CategoryDisplayName(string category) => ButtonboxCategoryStore.DisplayName(category);
        public static string NormalizeCategory(string category)
            => ButtonboxCategoryStore.Contains(category) ? category : DefaultCategory;

        private static readonly List<ButtonboxIconDef> _icons = new List<ButtonboxIconDef>();
        private static readonly Dictionary<string, ButtonboxIconDef> _byKey = new Dictionary<string, ButtonboxIconDef>();

        public static IReadOnlyList<ButtonboxIconDef> Icons => _icons;

        /// <summary>Returns the icon definition for a key, or null when unknown.</summary>
        public static ButtonboxIconDef Get(string key)
            => key != null && _byKey.TryGetValue(key, out var def) ? def : null;

        /// <summary>Icons belonging to one category, in definition order.</summary>
        public static IEnumerable<ButtonboxIconDef> ForCategory(string category)
            => _icons.Where(i => i.Category == category);

        /// <summary>Key prefix that marks a user-imported (custom) icon.</summary>
        public static string CustomKeyPrefix => "user.";

        /// <summary>True when the key refers to a user-imported icon.</summary>
        public static bool IsCustomKey(string key)
            => key != null && key.StartsWith(CustomKeyPrefix, StringComparison.Ordinal);

        /// <summary>True when the key is one of the built-in library icons.</summary>
        public static bool IsBuiltIn(string key)
            => ButtonboxDefaultIcons.IsBuiltIn(key);

        /// <summary>
        /// Replaces all icons with the supplied set, in the given order. Entries without a key
        /// or image data, and duplicate keys, are skipped. The image cache is cleared.
        /// </summary>
        public static void SetCustomIcons(IEnumerable<ButtonboxCustomIcon> icons)
        {
            _icons.Clear();
            _byKey.Clear();
            _bitmaps.Clear();
            if (icons == null) return;

            foreach (var c in icons)
            {
                if (c == null || string.IsNullOrEmpty(c.Key) || string.IsNullOrEmpty(c.PngBase64)) continue;
                if (_byKey.ContainsKey(c.Key)) continue;
                var def = new ButtonboxIconDef
                {
                    Key = c.Key,
                    Name = string.IsNullOrWhiteSpace(c.Name) ? "Icon" : c.Name.Trim(),
                    Category = NormalizeCategory(c.Category),
                    PngBase64 = c.PngBase64,
                };
                _icons.Add(def);
                _byKey[def.Key] = def;
            }
        }

        // ---- Rendering ----

        private static readonly Dictionary<string, ImageSource> _bitmaps = new Dictionary<string, ImageSource>();

        private static ImageSource GetBitmap(ButtonboxIconDef def)
        {
            if (def?.PngBase64 == null) return null;   // unknown icons are skipped, never a placeholder
            if (_bitmaps.TryGetValue(def.Key, out var cached)) return cached;

            ImageSource img = null;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(Convert.FromBase64String(def.PngBase64));
                bmp.EndInit();
                bmp.Freeze();
                img = bmp;
            }
            catch { /* malformed icon data -> no image; caller treats null as "skip" */ }

            _bitmaps[def.Key] = img;
            return img;
        }

        /// <summary>
        /// Builds a fresh element rendering a library icon scaled to the requested pixel size.
        /// Returns null when the key is unknown OR the icon png is missing -- callers skip the
        /// placeholder instead of showing a "?" icon.
        /// </summary>
        public static FrameworkElement CreateElement(string key, double size)
        {
            var img = GetBitmap(Get(key));
            if (img == null) return null;   // unknown icon -> skip placeholder
            return new Image
            {
                Source = img,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                SnapsToDevicePixels = true,
            };
        }
    }
}
