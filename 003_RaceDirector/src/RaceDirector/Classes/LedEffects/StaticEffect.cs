/*
 * Shows the target colours while the effect is previewed, while Binding contains "alwaysOn", or
 * while Expression is true. When Frequency is 0 the colours stay lit. Otherwise, while the effect
 * is active, they toggle on and off every Frequency milliseconds. It returns the TargetColours
 * instance itself rather than a copy.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace RaceDirector.Classes.LedEffects
{
    public class StaticEffect : LedEffect
    {
        public override string EffectName => "Static Effect";

        [JsonIgnore]
        public override bool SupportsDevicePreview => true;

        /// <summary>
        /// These keep their values between calls. While the condition is false, timing is skipped,
        /// so the first call after it turns true again will usually toggle at once.
        /// </summary>
        private System.DateTime lastUpdate = System.DateTime.Now;
        private bool isActive = true;

        [JsonProperty]
        private int Frequency;

        public StaticEffect(ObservableCollection<KeyValuePair<int, Color>> targetColours, string binding, string name, int frequency)
        {
            TargetColours = targetColours;
            Binding = binding;
            Name = name;
            Frequency = frequency;
        }

        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            if(Frequency == 0)
            {
                // Here the value is cast directly to bool. The blinking branch below treats a
                // non-bool value as false instead.
                if (Previewing || (Binding.Contains("alwaysOn") || (Expression != null && (bool)Expression.GetValue())))
                    return TargetColours;
                else
                    return new ObservableCollection<KeyValuePair<int, Color>>();
            }
            else
            {
                // The conditional operator binds more loosely than ||, so this reads as
                // (Previewing || alwaysOn) ? true : the expression's bool value.
                var is_expression_true = Previewing || Binding.Contains("alwaysOn")? true : (Expression?.GetValue() is bool value ? value : false);

                if (!is_expression_true)
                    return new ObservableCollection<KeyValuePair<int, Color>>();
                var elapsedTime = System.DateTime.Now - lastUpdate;
                if (elapsedTime.TotalMilliseconds >= Frequency)
                {
                    isActive = !isActive;
                    lastUpdate = System.DateTime.Now;
                }

                if (!isActive)
                {
                    return new ObservableCollection<KeyValuePair<int, Color>>();
                }
                // Callers receive the live TargetColours collection, so changes they make to it
                // alter the effect's settings.
                return TargetColours;
            }
        }
    }
}
