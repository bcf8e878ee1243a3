/*
 * Declares Rennsport with its name, banner and process names, but Connect always reports false and
 * Disconnect only returns a completed task, so no data is ever read.
 */
using System.Threading.Tasks;

namespace RaceDirector.Classes.Sims
{
    internal class Rennsport : SimConnector
    {
        public sealed override string Name { get; protected set; } = "RENNSPORT";
        public override string Banner => "/Assets/simulator_banners/RENNSPORT.png";

        protected override string[] ProcessNames => new[] { "Rennsport", "Rennsport-Win64-Shipping" };

        internal override Task<bool> Connect()
        {
            return Task.FromResult(false);
        }

        internal override Task Disconnect()
        {
            return Task.FromResult(false);
        }
    }
}
