namespace RaceDirector.Classes.LedEffects
{
    /// <summary>Rotation and push actions of a rotary encoder.</summary>
    public enum EncoderAction
    {
        Clockwise,
        CounterClockwise,
        Push,
    }
}
