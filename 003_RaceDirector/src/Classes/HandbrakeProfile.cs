/*
 * Two serializable profile shapes with identical members: a name, a protected flag defaulting to
 * false, and a list of pedal curves.
 */
using System.Collections.Generic;

namespace RaceDirector.Classes
{
    public class PedalProfile
    {
        public string ProfileName { get; set; }
        public bool IsProtected { get; set; } = false;
        public List<Pedal> Pedals { get; set; }
    }

    public class HandbrakeProfile
    {
        public string ProfileName { get; set; }
        public bool IsProtected { get; set; } = false;
        public List<Pedal> Pedals { get; set; }
    }
}
