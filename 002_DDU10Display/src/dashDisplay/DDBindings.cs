using System.Windows;
using NCalc;
using DDU10Display.SimConnector.IPCManager;

namespace DDU10Display.DashDisplay
{
    public abstract class DynamicBinding
    {
        public abstract void Update(object value);
    }
}
