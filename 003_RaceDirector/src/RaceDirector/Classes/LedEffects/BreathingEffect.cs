/*
 * Makes the target LEDs pulse between black and their set colours. It runs while the effect is
 * previewed, while Binding contains "alwaysOn", or while Expression evaluates true. Brightness
 * follows a triangle wave whose full period is frequency milliseconds, and exponent bends that
 * wave into a curve. The wave is timed from startTime, which is set in the constructor and not
 * serialised.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace RaceDirector.Classes.LedEffects
{
    public class BreathingEffect : LedEffect
    {
        public override string EffectName => "Breathing Effect";

        [JsonIgnore]
        public override bool SupportsDevicePreview => true;

        [JsonProperty]
        private int frequency;

        [JsonProperty]
        private double exponent;

        /// <summary>
        /// Not serialised, so a deserialised or newly built instance starts its wave at brightness
        /// zero.
        /// </summary>
        private DateTime startTime;


        public BreathingEffect(ObservableCollection<KeyValuePair<int, Color>> targetColours, string binding, int frequency, double exponent)
        {
            TargetColours = targetColours;
            Binding = binding;
            this.frequency = frequency;
            this.exponent = exponent;
            startTime = DateTime.Now;
        }

        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            // Expression's value is cast straight to bool, so this relies on the binding yielding
            // a bool.
            if (Previewing || (Binding.Contains("alwaysOn") || (Expression != null && (bool)Expression.GetValue())))
            {
                var elapsedTime = DateTime.Now - startTime;
                var elapsedMilliseconds = elapsedTime.TotalMilliseconds;

                // Example: with frequency 2000 and 2500 ms elapsed, 500 / 1000 gives 0.5. At 3500
                // ms, 1500 / 1000 gives 1.5, which is mirrored to 0.5. Brightness rises over the
                // first half of each period and falls over the second.
                var normalizedTime = elapsedMilliseconds % frequency / (frequency / 2.0);
                if (normalizedTime > 1)
                    normalizedTime = 2 - normalizedTime; // Mirrored range for breathing effect

                // An exponent above 1 keeps the LEDs dim for longer; for example, 0.5 with
                // exponent 2 gives 0.25.
                var intensity = LogarithmicDimming(normalizedTime, exponent);

                // Map the intensity value to LED colors
                return new ObservableCollection<KeyValuePair<int, Color>>(TargetColours.Select(x => new KeyValuePair<int, Color>(x.Key, InterpolateColor(Color.FromRgb(0, 0, 0), x.Value, intensity))).ToList());
            }
            else
                return new ObservableCollection<KeyValuePair<int, Color>>();
        }

        private static Color InterpolateColor(Color color1, Color color2, double factor)
        {
            factor = Math.Max(0, Math.Min(1, factor));

            // With black as color1, each channel is the target channel times factor, truncated.
            // For example, 200 * 0.25 gives 50.
            byte r = (byte)(color1.R + (color2.R - color1.R) * factor);
            byte g = (byte)(color1.G + (color2.G - color1.G) * factor);
            byte b = (byte)(color1.B + (color2.B - color1.B) * factor);

            return Color.FromRgb(r, g, b);
        }

        private static double LogarithmicDimming(double normalizedTime, double exponent)
        {
            normalizedTime = Math.Max(0, Math.Min(1, normalizedTime));
            return Math.Pow(normalizedTime, exponent);
        }
    }
}
