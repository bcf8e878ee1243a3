/*
 * Turns all target colours on and off in alternating phases of at least frequency milliseconds
 * each. It starts in the on phase and ignores Binding, Expression and preview.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace RaceDirector.Classes.LedEffects
{
    public class FlashingEffect : LedEffect
    {
        public override string EffectName => "Flashing Effect";

        [JsonProperty]
        private int frequency;

        private DateTime lastUpdate = DateTime.Now;
        private bool isActive = true;

        public FlashingEffect(ObservableCollection<KeyValuePair<int, Color>> targetColours, int frequency)
        {
            TargetColours = targetColours;
            this.frequency = frequency;
        }

        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            // The toggle is only checked when Update is called, so how long each phase lasts
            // depends on the call rate. Each call flips the state at most once.
            if ((DateTime.Now - lastUpdate).TotalMilliseconds >= frequency)
            {
                isActive = !isActive;
                lastUpdate = DateTime.Now;
            }

            if (!isActive)
            {
                return new ObservableCollection<KeyValuePair<int, Color>>();
            }

            // Copies the pairs into a new collection, so callers never hold TargetColours itself.
            return new ObservableCollection<KeyValuePair<int, Color>>(TargetColours.Select(x => new KeyValuePair<int, Color>(x.Key, x.Value)).ToList());
        }
    }
}
