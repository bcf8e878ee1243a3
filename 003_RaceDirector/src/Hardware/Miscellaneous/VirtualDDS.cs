/*
 * A DDS variant labelled as a demo, with no extra setup and the firmware tab never forced visible.
 */
namespace RaceDirector.Hardware.Miscellaneous
{
    internal class VirtualDDS : DDS
    {
        public override string Name { get; set; } = "Alnonor DDS TorqueSync (Demo)";
        public override string ShortName { get; set; } = "DDS TorqueSync (Demo)";

        public VirtualDDS()
        {

        }

        public override bool AlwaysShowFirmwareTab { get => false; }

        /// <summary>
        /// Left empty, so user activation adds no behaviour in this class.
        /// </summary>
        protected override void OnActivatedByUser()
        {

        }
    }
}
