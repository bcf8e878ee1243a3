/*
 * Lights each target LED whose threshold in ValueArray is exceeded by the bound value, like a
 * rev-based shift bar. Thresholds pair with targets by list position. Output is empty without an
 * expression or thresholds.
 */
namespace RaceDirector.Classes.LedEffects;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using Newtonsoft.Json;

public class ShiftLightsEffect : LedEffect
{
    [JsonProperty]
    private double[] ValueArray;
    
    public override string EffectName => "Shift Lights";

    public ShiftLightsEffect(ObservableCollection<KeyValuePair<int, Color>> targetColours, string binding)
    {
        TargetColours = targetColours;
        Binding = binding;
    }

    public override ObservableCollection<KeyValuePair<int, Color>> Update()
    {
        if (Expression == null)
            return new ObservableCollection<KeyValuePair<int, Color>>();

        if (ValueArray == null || ValueArray.Length == 0)
            return new ObservableCollection<KeyValuePair<int, Color>>();
        
        // Only float, int and numeric strings are read. Any other type, or an unparsable string,
        // leaves the value at 0.
        var evaluated = Expression.GetValue();
        float bindingValue = 0f;
        if (evaluated is float floatValue)
            bindingValue = floatValue;
        else if (evaluated is int intValue)
            bindingValue = intValue;
        else if (evaluated is string text)
            float.TryParse(text, out bindingValue);
        
        return new ObservableCollection<KeyValuePair<int, Color>>(TargetColours
            .Select(target => new KeyValuePair<int, Color>(target.Key, target.Value))
            .Where((x, i) => 
            {
                var idx = i;
                // Threshold comparison is strict, and targets beyond the array's length never
                // light. With thresholds [5000, 6000, 7000] and a value of 6500, the first two
                // LEDs light.
                return idx < ValueArray.Length && bindingValue > ValueArray[idx];
            })
            .ToList());
    }
}
