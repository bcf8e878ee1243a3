namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// Funky Switch selector for <see cref="FunkyAction.RotateRight"/> /
    /// <see cref="FunkyAction.RotateLeft"/> triggers.
    /// </summary>
    public enum FunkySwitch
    {
        Left = 1,
        Right = 2
    }
}
