namespace RaceDirector.Classes.LedEffects
{
    /// <summary>Which numeric value the lap timer arc represents.</summary>
    internal enum LapTimerDisplayKind
    {
        /// <summary>Session timer.</summary>
        Timer,

        /// <summary>Lap delta in seconds.</summary>
        Delta,

        /// <summary>Most recent lap time in seconds.</summary>
        LapTime,
    }
}
