namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// Logical actions read from a Funky Switch: four directional buttons, a push click
    /// and encoder rotation in both directions.
    /// </summary>
    public enum FunkyAction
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
