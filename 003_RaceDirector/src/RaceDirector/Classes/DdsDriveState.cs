/*
 * Keeps one shared copy of the drive settings together with the conversions between slider
 * positions and drive values. Each Param names a setting's set and get registers and its two
 * mappings. ReadFromDriveAsync reads the twelve params in All one after another into _values.
 * WriteAsync stores a value only after the drive accepts it and then raises Changed, while a full
 * read raises Populated instead. SliderOr and TryGetReal let callers show a drive value once one
 * is known.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Tasks;
using RaceDirector.Views.DDS;
using P = RaceDirector.Views.DDS.DDS_controller.Parameters;

namespace RaceDirector.Classes
{
    /// <summary>
    /// The drive settings as the DDS holds them: every page, the tuning overlay, the telemetry log and the
    /// wheel buttons write through here, so all of them share the last value the drive accepted or reported.
    /// </summary>
    public static class DdsDriveState
    {
        /// <summary>One drive setting: its registers and the mapping between slider position and drive value.</summary>
        public sealed class Param
        {
            /// <summary>
            /// Each setting supplies its own mappings, so callers convert with SliderToReal and
            /// RealToSlider without knowing the formula.
            /// </summary>
            private readonly Func<double, double> _sliderToReal;
            private readonly Func<double, double> _realToSlider;

            /// <summary>
            /// Internal, so Params can be built only inside this assembly.
            /// </summary>
            internal Param(string name, string setId, string getId, string dataType,
                Func<double, double> sliderToReal, Func<double, double> realToSlider)
            {
                Name = name;
                SetId = setId;
                GetId = getId;
                DataType = dataType;
                _sliderToReal = sliderToReal;
                _realToSlider = realToSlider;
            }

            public string Name { get; }
            public string SetId { get; }
            public string GetId { get; }
            public string DataType { get; }

            public double SliderToReal(double slider) => _sliderToReal(slider);
            public double RealToSlider(double real) => _realToSlider(real);
        }

        /// <summary>
        /// Rounds a slider to a whole step for mappings that take integers; Math.Round rounds
        /// halves to even, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        private static int Int(double v) => (int)Math.Round(v);

        public static readonly Param CurrentLimit = new Param("Current limit", P.CurrentLimitSet, P.CurrentLimitGet, P.CurrentLimitDataType,
            s => DDS_controller.SliderToRealCurrentLimit(s), r => DDS_controller.RealToSliderCurrentLimit(r));
        /// <summary>
        /// The slider is twice the drive value: drive 90 shows as slider 180, and slider 181 sends
        /// 90.5.
        /// </summary>
        public static readonly Param EndStop = new Param("End stop", P.EndStopSet, P.EndStopGet, P.EndStopDataType,
            s => s / 2.0, r => r * 2.0);
        public static readonly Param TorqueControllerKp = new Param("Torque controller Kp", P.TorqueControllerKpSet, P.TorqueControllerKpGet, P.TorqueControllerKpDataType,
            s => DDS_controller.SliderToRealTorqueControllerKp(Int(s)), r => DDS_controller.RealToSliderTorqueControllerKp(r));
        public static readonly Param TorqueControllerKi = new Param("Torque controller Ki", P.TorqueControllerKiSet, P.TorqueControllerKiGet, P.TorqueControllerKiDataType,
            s => DDS_controller.SliderToRealTorqueControllerKi(Int(s)), r => DDS_controller.RealToSliderTorqueControllerKi(r));
        public static readonly Param Bumpstop = new Param("Bumpstop", P.BumpstopSet, P.BumpstopGet, P.BumpstopDataType,
            s => DDS_controller.SliderToRealBumpstop(Int(s)), r => DDS_controller.RealToSliderBumpstop(r));
        public static readonly Param SpringCentering = new Param("Spring centering", P.SpringCenteringSet, P.SpringCenteringGet, P.SpringCenteringDataType,
            s => DDS_controller.SliderToRealSpringCentering(Int(s)), r => DDS_controller.RealToSliderSpringCentering(r));
        public static readonly Param NonlinearDamping = new Param("Nonlinear damping", P.NonlinearDampingSet, P.NonlinearDampingGet, P.NonlinearDampingDataType,
            s => DDS_controller.SliderToRealNonlinearDamping(Int(s)), r => DDS_controller.RealToSliderNonlinearDamping(r));
        public static readonly Param FrictionEffect = new Param("Friction", P.FrictionEffectSet, P.FrictionEffectGet, P.FrictionEffectDataType,
            s => DDS_controller.SliderToRealFriction(Int(s)), r => DDS_controller.RealToSliderFriction(r));
        public static readonly Param InertiaEffect = new Param("Inertia", P.InertiaEffectSet, P.InertiaEffectGet, P.InertiaEffectDataType,
            s => DDS_controller.SliderToRealInertia(Int(s)), r => DDS_controller.RealToSliderInertia(r));
        /// <summary>
        /// Unlike the others, the drive value is also rounded before converting back, so a reported
        /// 3.4 maps as 3.
        /// </summary>
        public static readonly Param SmoothingFilter = new Param("Smoothing filter", P.SmoothingFilterSet, P.SmoothingFilterGet, P.SmoothingFilterDataType,
            s => DDS_controller.SliderToRealSmoothingFilter(Int(s)), r => DDS_controller.RealToSliderSmoothingFilter(Int(r)));
        /// <summary>
        /// Slider and drive value are the same number.
        /// </summary>
        public static readonly Param SpeedLimit = new Param("Speed limit", P.SpeedLimitSet, P.SpeedLimitGet, P.SpeedLimitDataType,
            s => s, r => r);
        public static readonly Param SlewRate = new Param("Slew rate", P.SlewRateSet, P.SlewRateGet, P.SlewRateDataType,
            s => DDS_controller.SliderToRealSlewRate(s), r => DDS_controller.RealToSliderSlewRate(r));

        /// <summary>
        /// ReadFromDriveAsync reads only the params listed here, in this order.
        /// </summary>
        public static readonly Param[] All =
        {
            CurrentLimit, EndStop, TorqueControllerKp, TorqueControllerKi, Bumpstop, SpringCentering,
            NonlinearDamping, FrictionEffect, InertiaEffect, SmoothingFilter, SpeedLimit, SlewRate
        };

        /// <summary>
        /// Param does not override equality, so entries are keyed by instance; a missing key means
        /// the drive has not yet reported or accepted that setting.
        /// </summary>
        private static readonly ConcurrentDictionary<Param, double> _values = new ConcurrentDictionary<Param, double>();

        /// <summary>A value was written to or read from the drive: (param, drive value, source).</summary>
        public static event Action<Param, double, string> Changed;
        /// <summary>The whole set was read from the drive.</summary>
        public static event Action Populated;

        /// <summary>
        /// True after a read that got at least one value; a read that gets none sets it back to
        /// false.
        /// </summary>
        public static bool IsPopulated { get; private set; }

        public static bool TryGetReal(Param param, out double real) => _values.TryGetValue(param, out real);

        /// <summary>The slider position of the drive's value, or the fallback while the drive has not reported it.</summary>
        public static double SliderOr(Param param, double fallback)
            => TryGetReal(param, out double real) ? param.RealToSlider(real) : fallback;

        /// <summary>Writes a drive value; on success it is kept and announced.</summary>
        public static async Task<bool> WriteAsync(Param param, double real, string source)
        {
            // UINT32 settings are sent as a rounded long, so 12.6 goes as 13; other types go as
            // double.
            object value = param.DataType == "UINT32" ? (object)(long)Math.Round(real) : real;
            bool ok = await SoloManager.WriteParameterAsync(param.SetId, value, param.DataType);
            // On failure nothing is stored and Changed is not raised, so the shared value stays
            // the last one the drive accepted.
            if (!ok)
            {
                Logging.Warn($"DdsDriveState: write of {param.Name} ({param.SetId}) = {real.ToString(CultureInfo.InvariantCulture)} from {source} failed");
                return false;
            }
            _values[param] = real;
            Changed?.Invoke(param, real, source);
            return true;
        }

        /// <summary>Reads every setting from the drive; returns how many were read.</summary>
        public static async Task<int> ReadFromDriveAsync(string reason)
        {
            int read = 0;
            foreach (var param in All)
            {
                object value = await SoloManager.ReadParameterAsync(param.GetId, param.DataType);
                // A value that cannot be converted is skipped and not counted; any earlier value
                // for that param stays in _values.
                if (!SoloManager.TryToDouble(value, out double real)) continue;
                _values[param] = real;
                read++;
            }
            // If 0 of 12 are read, IsPopulated is cleared and Populated is skipped, though values
            // from an earlier read remain.
            IsPopulated = read > 0;
            Logging.Info($"DdsDriveState: read {read}/{All.Length} settings from the drive ({reason})");
            SoloCommsLog.Log($"DdsDriveState: read {read}/{All.Length} settings from the drive ({reason})");
            // Reads do not raise Changed; listeners learn of a full read through Populated.
            if (IsPopulated) Populated?.Invoke();
            return read;
        }
    }
}
