using System.Threading.Tasks;

namespace RaceDirector.Hardware
{
    /// <summary>
    /// A device whose LED profiles the LED pages edit and reload.
    /// </summary>
    public interface ILedProfileDevice
    {
        Task<bool> reloadProfiles();
    }
}
