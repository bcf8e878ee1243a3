namespace RaceDirector.Classes
{
    /// <summary>
    /// Tri-state snapshot of whether the currently bound sim is running and the player is
    /// seated in a car on track.
    /// </summary>
    internal enum SimPresenceState
    {
        NoSim,
        NotInCar,
        InCar,
    }
}
