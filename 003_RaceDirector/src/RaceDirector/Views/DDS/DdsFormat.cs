using System.Globalization;

namespace RaceDirector.Views.DDS
{
    /// <summary>
    /// Formatting for the DDS pages' readouts, in one place.
    /// </summary>
    internal static class DdsFormat
    {
        /// <summary>
        /// Newton-metres, to at most one decimal.
        /// </summary>
        public static string Torque(double nm)
        {
            return nm.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The slew rate, mapped through DDS_controller's
        /// SliderToRealSlewRate: Off at zero or below, whole numbers above it.
        /// </summary>
        public static string SlewRate(double sliderPosition)
        {
            var real = DDS_controller.SliderToRealSlewRate(sliderPosition);
            return real <= 0.0
                ? "Off"
                : real.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Degrees.
        /// </summary>
        public static string Degrees(double degrees)
        {
            return Whole(degrees);
        }

        /// <summary>
        /// A percentage.
        /// </summary>
        public static string Percent(double percent)
        {
            return Whole(percent);
        }

        /// <summary>
        /// A unitless value.
        /// </summary>
        public static string Plain(double value)
        {
            return Whole(value);
        }

        /// <summary>
        /// Hertz, whole.
        /// </summary>
        public static string Hertz(double hz)
        {
            return Whole(hz);
        }

        /// <summary>
        /// Revolutions per minute.
        /// </summary>
        public static string Rpm(double rpm)
        {
            return Whole(rpm);
        }

        /// <summary>
        /// Newton-metres.
        /// </summary>
        public static string NewtonMetres(double nm)
        {
            return Whole(nm);
        }

        /// <summary>
        /// Seconds, whole.
        /// </summary>
        public static string Seconds(double seconds)
        {
            return Whole(seconds);
        }

        /// <summary>
        /// Milliseconds, to 0.1 ms.
        /// </summary>
        public static string Milliseconds(double ms)
        {
            return ms.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Two decimal places.
        /// </summary>
        public static string TwoDecimals(double value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Whole(double v)
        {
            return Round(v).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Round-half-away-from-zero, rather than round-half-to-even.
        /// </summary>
        private static double Round(double v)
        {
            return System.Math.Round(v, System.MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// DDS pages' shared show/hide bookkeeping: a page is live while it is
    /// on screen or at least one host shows it. Each signal returns the step
    /// the caller is to carry out rather than performing it.
    /// </summary>
    internal sealed class DdsPageLiveness
    {
        /// <summary>
        /// The outcome of one signal, for the caller to carry out.
        /// </summary>
        internal enum Step
        {
            /// <summary>Nothing changed.</summary>
            None,
            /// <summary>From not live to live.</summary>
            Activate,
            /// <summary>Already live.</summary>
            Refresh,
            /// <summary>
            /// Stays live: the page is still on screen or still has a host.
            /// </summary>
            StayLive,
            /// <summary>From live to not live.</summary>
            Deactivate
        }

        /// <summary>
        /// Whether the page is live.
        /// </summary>
        internal bool IsLive { get; private set; }

        /// <summary>
        /// Whether the page is on screen, as last reported.
        /// </summary>
        internal bool OnScreen { get; private set; }

        /// <summary>
        /// How many hosts show this page.
        /// </summary>
        internal int HostCount
        {
            get => _hosts.Count;
        }

        /// <summary>
        /// Records the page showing and returns the step to take.
        /// </summary>
        internal Step PageShown()
        {
            OnScreen = true;
            return GoLive();
        }

        /// <summary>
        /// Records the page hiding; see PageShown.
        /// </summary>
        internal Step PageHidden()
        {
            OnScreen = false;
            return Leave();
        }

        /// <summary>
        /// Records a host showing the page. A host is counted once.
        /// </summary>
        internal Step HostShown(object host)
        {
            if (host == null || !_hosts.Add(host))
            {
                return Step.None;
            }
            return GoLive();
        }

        /// <summary>
        /// Records the host leaving the page; see HostShown.
        /// </summary>
        internal Step HostHidden(object host)
        {
            if (host == null || !_hosts.Remove(host))
            {
                return Step.None;
            }
            return Leave();
        }

        /// <summary>
        /// The page went from not being live to being live.
        /// </summary>
        private Step GoLive()
        {
            if (IsLive)
            {
                return Step.Refresh;
            }
            IsLive = true;
            return Step.Activate;
        }

        /// <summary>
        /// The page went from being live to not being live, unless it is
        /// still on screen or still has a host.
        /// </summary>
        private Step Leave()
        {
            if (!IsLive)
            {
                return Step.None;
            }
            if (OnScreen || _hosts.Count > 0)
            {
                return Step.StayLive;
            }
            IsLive = false;
            return Step.Deactivate;
        }

        private readonly System.Collections.Generic.HashSet<object> _hosts =
            new System.Collections.Generic.HashSet<object>();
    }
}
