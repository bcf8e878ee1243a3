/*
 * Bundles pedal-related event payloads and holds the code-behind for the SimConnectors view. Each
 * args class pairs a pedal type with one kind of change: new graph points, a chosen preset with
 * its points, deadzone bounds with points, or a calibration flag. Properties have private setters
 * and are assigned only in the constructors, so handlers see fixed values, though the point lists
 * themselves are shared references.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace RaceDirector.Views
{
    /// <summary>
    /// Event args for graph data changed notifications
    /// </summary>
    internal class PedalGraphEventArgs : EventArgs
    {
        public Hardware.ButtonDevice.PedalType PedalType { get; private set; }
        public List<PedalGraph.ChartPoints> Points { get; private set; }

        public PedalGraphEventArgs(Hardware.ButtonDevice.PedalType pedalType, List<PedalGraph.ChartPoints> points)
        {
            PedalType = pedalType;
            // The list reference is kept, not copied, so later edits to that list by the sender
            // show through to every handler.
            Points = points;
        }
    }

    /// <summary>
    /// Event args for preset selection changes
    /// </summary>
    internal class PedalPresetEventArgs : EventArgs
    {
        public Hardware.ButtonDevice.PedalType PedalType { get; private set; }
        public Hardware.ButtonDevice.PresetType PresetType { get; private set; }
        public List<PedalGraph.ChartPoints> Points { get; private set; }

        public PedalPresetEventArgs(Hardware.ButtonDevice.PedalType pedalType, 
                                    Hardware.ButtonDevice.PresetType presetType,
                                    List<PedalGraph.ChartPoints> points)
        {
            PedalType = pedalType;
            PresetType = presetType;
            Points = points;
        }
    }

    /// <summary>
    /// Event args for deadzone value changes
    /// </summary>
    internal class DeadZoneEventArgs : EventArgs
    {
        public Hardware.ButtonDevice.PedalType PedalType { get; private set; }
        public int DzBottom { get; private set; }
        public int DzTop { get; private set; }
        public List<PedalGraph.ChartPoints> Points { get; private set; }

        public DeadZoneEventArgs(Hardware.ButtonDevice.PedalType pedalType, 
                                 int dzBottom, 
                                 int dzTop,
                                 List<PedalGraph.ChartPoints> points)
        {
            PedalType = pedalType;
            // Bottom and top bounds are stored exactly as given; nothing here orders, clamps or
            // checks them against each other.
            DzBottom = dzBottom;
            DzTop = dzTop;
            Points = points;
        }
    }

    /// <summary>
    /// Event args for calibration state changes
    /// </summary>
    internal class CalibrateEventArgs : EventArgs
    {
        public Hardware.ButtonDevice.PedalType PedalType { get; private set; }
        public bool Calibrate { get; private set; }

        public CalibrateEventArgs(Hardware.ButtonDevice.PedalType pedalType, bool calibrate)
        {
            PedalType = pedalType;
            // Both true and false travel through this same args type, so handlers must read this
            // flag to tell the two states apart.
            Calibrate = calibrate;
        }
    }

    /// <summary>
    /// Interaction logic for SimConnectors.xaml
    /// </summary>
    public partial class SimConnectors
    {
        public SimConnectors()
        {
            // Loads the XAML-defined layout and connects its named elements; those controls cannot
            // be used before this call returns.
            InitializeComponent();
        }
    }
}
