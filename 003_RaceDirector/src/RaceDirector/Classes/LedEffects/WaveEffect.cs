/*
 * Pulses each target LED between black and its stored colour on a repeating triangle wave. Time is
 * measured from construction, and every LED lags its predecessor by an equal share of the period,
 * so the pulse travels along the list. The effect shows while previewing, while the binding
 * contains 'alwaysOn', or while the expression is true.
 */
namespace RaceDirector.Classes.LedEffects;

using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Media;
using Newtonsoft.Json;

public class WaveEffect : LedEffect
{
    [JsonProperty]
    private int frequency;
    [JsonProperty]
    private readonly double exponent;
    /// <summary>
    /// Set once in the constructor. Every LED's phase is measured from this instant.
    /// </summary>
    private DateTime _startTime;

    public override string EffectName => "Wave Effect";

    [JsonIgnore]
    public override bool SupportsDevicePreview => true;

    public WaveEffect(ObservableCollection<KeyValuePair<int, Color>> targetColours, string binding, int frequency, double exponent)
    {
        TargetColours = targetColours;
        Binding = binding;
        this.frequency = frequency;
        this.exponent = exponent;
        _startTime = DateTime.Now;
    }
    public override ObservableCollection<KeyValuePair<int, Color>> Update()
    {
        if (!Previewing && !Binding.Contains("alwaysOn") && (Expression == null || !(bool)Expression.GetValue()))
            return new ObservableCollection<KeyValuePair<int, Color>>();

        var currentTime = (DateTime.Now - _startTime).TotalMilliseconds;
        var ledValues = new ObservableCollection<KeyValuePair<int, Color>>();

        // Calculate the time offset for each LED
        double timeOffsetPerLed = TargetColours.Count > 0 ? (double)frequency / TargetColours.Count : 0;

        // Here frequency acts as the period in milliseconds. With a value of 1000 and 10 LEDs,
        // each LED lags 100 ms. An adjusted time of 750 gives 750 / 500 = 1.5, which folds to 0.5.
        // While the lag exceeds the elapsed time, the remainder is negative, and the dimming clamp
        // holds that LED black.
        for (int i = 0; i < TargetColours.Count; i++)
        {
            var ledId = TargetColours[i].Key;
            var baseColor = TargetColours[i].Value;

            // Apply time offset to create wave effect
            double adjustedTime = currentTime - (i * timeOffsetPerLed);
            
            // Calculate position within the period as a triangle wave
            double normalizedTime = (adjustedTime % frequency) / (frequency / 2.0); // 0→1→0 per period

            // Ensure it's between 0 and 1 before using logarithmic dimming
            if (normalizedTime > 1) normalizedTime = 2 - normalizedTime;

            // Apply logarithmic dimming
            double dimFactor = LogarithmicDimming(normalizedTime, exponent);

            // Apply dimming effect by interpolating toward black
            Color oscillatedColor = InterpolateColor(Color.FromRgb(0, 0, 0), baseColor, dimFactor);

            ledValues.Add(new KeyValuePair<int, Color>(ledId, oscillatedColor));
        }

        return ledValues;
    }

    /// <summary>
    /// Linear blend from color1 (factor 0) to color2 (factor 1). Each channel is truncated to a
    /// byte.
    /// </summary>
    private static Color InterpolateColor(Color color1, Color color2, double factor)
    {
        factor = Math.Max(0, Math.Min(1, factor)); // Clamp factor between 0 and 1
        
        byte r = (byte)(color1.R + (color2.R - color1.R) * factor);
        byte g = (byte)(color1.G + (color2.G - color1.G) * factor);
        byte b = (byte)(color1.B + (color2.B - color1.B) * factor);

        return Color.FromRgb(r, g, b);
    }

    /// <summary>
    /// Power curve on the clamped ramp. An exponent of 1 is linear, and above 1 the LED stays
    /// darker for longer; 0.5 with exponent 2 gives 0.25.
    /// </summary>
    private static double LogarithmicDimming(double normalizedTime, double exponent)
    {
        normalizedTime = Math.Max(0, Math.Min(1, normalizedTime)); // Ensure it's within [0, 1]
        return Math.Pow(normalizedTime, exponent); // Apply logarithmic dimming
    }
}
