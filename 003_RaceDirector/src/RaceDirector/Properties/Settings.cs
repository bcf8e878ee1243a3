/*
 * Keeps the main window's position, size and maximized state per user through
 * ApplicationSettingsBase. Each property reads and writes the base indexer under its own name, and
 * the DefaultSettingValue string is its value until one has been saved.
 */
using System.Configuration;

namespace RaceDirector.Properties
{
    /// <summary>
    /// The window's placement, kept between runs in the user's settings (user.config).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance for use from more than one thread, and every
        /// caller shares it.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double WindowLeft
        {
            // The indexer returns object, so the cast unboxes the stored value; nameof keeps the
            // key equal to the property name.
            get => (double)this[nameof(WindowLeft)];
            set => this[nameof(WindowLeft)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double WindowTop
        {
            get => (double)this[nameof(WindowTop)];
            set => this[nameof(WindowTop)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1280")]
        public double WindowWidth
        {
            get => (double)this[nameof(WindowWidth)];
            set => this[nameof(WindowWidth)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("860")]
        public double WindowHeight
        {
            get => (double)this[nameof(WindowHeight)];
            set => this[nameof(WindowHeight)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool WindowMaximized
        {
            get => (bool)this[nameof(WindowMaximized)];
            set => this[nameof(WindowMaximized)] = value;
        }
    }
}
