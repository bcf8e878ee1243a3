/*
 * Lights a leading run of the target LEDs in proportion to a value, taken from the bound
 * expression clamped into [min, max], or from a looping time ramp while previewing. Only the lit
 * entries are returned, each keeping its stored colour.
 */
namespace RaceDirector.Classes.LedEffects;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using Newtonsoft.Json;

public class SequentialEffect : LedEffect
{
    [JsonProperty]
    private double min;
    [JsonProperty]
    private double max;
    [JsonProperty]
    private bool reverse;

    public override string EffectName => "Sequential Effect";

    [JsonIgnore]
    public override bool SupportsDevicePreview => true;

    public SequentialEffect(ObservableCollection<KeyValuePair<int, Color>> targetColours, string binding, double min, double max, bool reverse = false)
    {
        TargetColours = targetColours;
        Binding = binding;
        this.min = min;
        this.max = max;
        this.reverse = reverse;
    }

    public override ObservableCollection<KeyValuePair<int, Color>> Update()
    {
        double step;
        if (Previewing)
        {
            var elapsedSeconds = DateTime.Now.TimeOfDay.TotalMilliseconds % 2000d / 1000d;
            // The two-second cycle position is folded into a 0→1→0 ramp, stretched by 1.15 and
            // capped at 1, so every LED holds lit briefly at the peak; at 1.5 s the ramp is 0.5
            // and step 0.575.
            step = Math.Min(1d, (elapsedSeconds > 1d ? 2d - elapsedSeconds : elapsedSeconds) * 1.15);
        }
        else
        {
            if (Expression == null) return new ObservableCollection<KeyValuePair<int, Color>>();
            var raw = Convert.ToDouble(Expression.GetValue());
            raw = Math.Max(min, Math.Min(raw, max));
            step = (raw - min) / (max - min);
        }

        // The count truncates. For min 1000, max 8000 and a value of 4500, step is 0.5, so 5 of 10
        // targets light. With reverse set, they light from the end of the list.
        var stepCount = (int)(step * TargetColours.Count);
        var orderedColours = reverse ? TargetColours.Reverse() : (IEnumerable<KeyValuePair<int, Color>>)TargetColours;
        return new ObservableCollection<KeyValuePair<int, Color>>(orderedColours.Select((x, index) => new KeyValuePair<int, Color>(x.Key, x.Value)).Where((x, index) => index < stepCount).ToList());
    }
}
