using System;
using System.Globalization;
using System.Threading.Tasks;
using RaceDirector.Views.popups;
using P = RaceDirector.Views.DDS.DDS_controller.Parameters;

namespace RaceDirector.Classes
{
    /// <summary>
    /// The torque->current sync (register 0x41, 0-1) shared by the DDS pages, the tuning overlay and the autotune.
    /// The slider shows it in percent.
    /// </summary>
    public static class DdsTorqueSync
    {
        private static double _current;

        /// <summary>A new value is on the drive: (value 0-1, source).</summary>
        public static event Action<double, string> Changed;

        public static double RealToSlider(double real) => real * 100.0;
        public static double SliderToReal(double slider) => slider / 100.0;

        /// <summary>The value the drive holds.</summary>
        public static double Current => _current;
        public static double CurrentSlider => RealToSlider(_current);

        /// <summary>This machine's manual value (settings.json), used while the autotune is off.</summary>
        public static double ManualReal => SettingsManager.ActiveSettings?.DdsTorqueSyncManualReal ?? 0.2;

        /// <summary>Writes the value to the drive; a manual value (autotune off) is kept in the settings even while no drive is connected.</summary>
        public static async Task<bool> SetAsync(double value01, string source, bool notifyUi)
        {
            if (!SettingsManager.ActiveSettings.DdsTorqueSyncAutotune && source != "autotune")
            {
                SettingsManager.ActiveSettings.DdsTorqueSyncManualReal = value01;
                SettingsManager.Save();
            }
            if (!await SoloManager.WriteParameterAsync(P.TorqueSyncSet, value01, P.TorqueSyncDataType))
            {
                Logging.Warn($"DdsTorqueSync: write of {value01.ToString("0.000", CultureInfo.InvariantCulture)} from {source} failed");
                return false;
            }
            AdoptWithoutWrite(value01, source);
            if (notifyUi) OverlayNotification.Show($"TorqueSync {value01.ToString("0.000", CultureInfo.InvariantCulture)}", false);
            return true;
        }

        /// <summary>Takes a value the drive already holds.</summary>
        public static void AdoptWithoutWrite(double value01, string source)
        {
            _current = value01;
            Changed?.Invoke(value01, source);
        }
    }
}
