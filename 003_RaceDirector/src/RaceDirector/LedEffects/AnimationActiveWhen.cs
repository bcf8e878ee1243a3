namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// When an LED animation preset is active.
    /// </summary>
    public enum AnimationActiveWhen
    {
        /// <summary>Only render when the user has the Preview toggle on.</summary>
        PreviewOnly,

        /// <summary>No sim is bound.</summary>
        NoSim,

        /// <summary>Sim bound but the player is not in a car.</summary>
        NotInCar,

        /// <summary>Player in a car but not actively driving.</summary>
        NotDriving,

        /// <summary>Active regardless of sim state.</summary>
        Always,

        /// <summary>Active only when the preset's condition evaluates true.</summary>
        OnCondition,
    }

    /// <summary>
    /// Picks which LED animation plays.
    /// </summary>
    public enum AnimationStyle
    {
        /// <summary>Startup animation that fills the ring.</summary>
        StartupLoop,

        /// <summary>Start-light countdown.</summary>
        RaceStart,

        /// <summary>Demo: REV light bar.</summary>
        RevDemo,

        /// <summary>Demo: bouncing scanner bar.</summary>
        Scanner,

        /// <summary>Demo: rainbow.</summary>
        Rainbow,

        /// <summary>Demo: code-rain effect.</summary>
        MatrixRain,

        /// <summary>Demo: fire effect.</summary>
        Fire,

        /// <summary>Demo: twinkling stars.</summary>
        Twinkle,

        /// <summary>Demo: ripples across the ring.</summary>
        Ripple,

        /// <summary>Demo: clock face.</summary>
        Clock,

        /// <summary>Yellow flag animation.</summary>
        YellowFlag,

        /// <summary>Checkered flag animation.</summary>
        CheckeredFlag,

        /// <summary>Demo: Pacman-style wedge orbiting the ring.</summary>
        Pacman,

        /// <summary>Lap timer display.</summary>
        LapTimer,

        /// <summary>Text shown on the ring.</summary>
        Text,

        /// <summary>Composite of several effects.</summary>
        Mixed,
    }
}
