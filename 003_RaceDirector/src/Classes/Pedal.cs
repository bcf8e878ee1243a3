/*
 * A named pedal whose response curve is stored as a list of integer X/Y chart points.
 */
using System.Collections.Generic;

namespace RaceDirector.Classes
{
    public class Pedal
    {
        public string PedalName { get; set; }
        public List<ChartPoints> chartPoints { get; set; }
    }

    public class ChartPoints
    {
        public int X { get; set; }
        public int Y { get; set; }
    }
}
