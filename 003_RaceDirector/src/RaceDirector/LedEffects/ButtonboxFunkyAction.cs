namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// Logical actions read from a Funky Switch on the button box port.
    /// </summary>
    public enum ButtonboxFunkyAction
    {
        Up,
        Right,
        Down,
        Left,
        Push,
        RotateRight,
        RotateLeft
    }
}
