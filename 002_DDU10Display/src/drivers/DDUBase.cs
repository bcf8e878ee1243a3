/*
 * Abstract base that subclasses fill in to initialise a device, set brightness, render a WPF
 * Visual, identify, show a logo and shut down, while publishing connection state.
 */
using System.Windows.Media;

namespace DDU10Display.DDUDrivers
{
    public abstract class DDUBase
    {
        public abstract void Initialise();

        public bool IsConnected { get; protected set; }

        public byte Brightness { get; set; }

        /// <summary>
        /// Returns null unless a subclass overrides it, so callers must allow for null.
        /// </summary>
        public virtual string GetBufferStats()
        {
            return null;
        }

        public abstract void SetBrightness(byte brightness);

        // VOCORE

        public abstract void Render(Visual renderElement);

        public abstract void Identify();

        public abstract void DisplayLogo();

        // close connection
        public abstract void Shutdown();
    }
}
