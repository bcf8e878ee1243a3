namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// How a Text animation cycles through its phrases.
    /// </summary>
    public enum TextDisplayMode
    {
        /// <summary>Marquee: the phrases scroll across the ring.</summary>
        Scroll,

        /// <summary>Sequential: each phrase is shown in turn.</summary>
        Static,
    }
}
