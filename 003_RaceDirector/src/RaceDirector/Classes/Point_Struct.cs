namespace RaceDirector.Classes
{
    /// <summary>
    /// Defines a point in 2D space
    /// </summary>
    internal struct POINTL
    {
        public long x;
        
        public long y;
    }
}
