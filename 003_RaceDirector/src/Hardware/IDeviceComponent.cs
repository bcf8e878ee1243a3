using System.Threading.Tasks;

namespace RaceDirector.Hardware
{
    /// <summary>
    /// One USB part of a device (LEDs, buttons, display): GridDevice connects, watches and disconnects its parts through this.
    /// </summary>
    public interface IDeviceComponent
    {
        Task<bool> IsConnected();

        Task<bool> Connect();

        Task Disconnect();
    }
}
