/*
 * Builds the effects page on a DdsPageHost by giving every row a value formatter first and then,
 * only when a controller is supplied, binding each row live to its matching controller slider. The
 * formatters are set before the null check, so a page built without a controller still formats its
 * rows but has no bindings. The mute button copies its content from the controller's mute bind
 * button, and clicks on it are forwarded back to that button.
 */
using System.Windows;
using System.Windows.Controls;

namespace RaceDirector.Views.DDS
{
    /// <summary>
    /// The DDS effects page: the force and vibration effect strengths, each bound live
    /// to its controller slider, and the mute toggle key binding.
    /// </summary>
    internal partial class DDS_effects : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Null when the page is built through the parameterless constructor; the mute click
        /// handler checks for this before forwarding.
        /// </summary>
        private readonly DDS_controller _controller;

        /// <summary>
        /// Chains to the main constructor with no controller, giving formatted rows but no live
        /// bindings.
        /// </summary>
        public DDS_effects() : this(null) { }

        public DDS_effects(DDS_controller controller)
        {
            _controller = controller;
            // Named rows such as MasterGainRow are only assigned by InitializeComponent, so every
            // later step depends on it running first.
            InitializeComponent();
            Resources["DdsPageFont"] = DdsPageHost.Font;
            // The host is created even without a controller; unlike the tuning page, this page
            // passes wheelImage false.
            DdsPageHost host = new DdsPageHost(this, controller, ProfileBarHost,
                                               "effects page", wheelImage: false);

            // Every strength row shows a percentage; the two frequency rows are left out of this
            // list and get Hertz below.
            foreach (DdsParamRow row in new[]
                     { MasterGainRow, RoadGroupRow, RoadTextureRow, RumbleStripRow,
                       SurfaceRumbleRow, BottomingRow, CarGroupRow, EngineVibrationRow,
                       GearChangeRow, RevLimiterRow, PitLimiterRow, TireGroupRow, AbsRow,
                       TractionControlRow, LockupRow, WheelSpinRow, ForceGroupRow,
                       UndersteerRow, OversteerRow, TireLoadRow })
                row.Formatter = DdsFormat.Percent;
            PitLimiterFreqRow.Formatter = DdsFormat.Hertz;
            AbsFreqRow.Formatter = DdsFormat.Hertz;

            // Without a controller the page stops here, and the mute button keeps the content set
            // in markup.
            if (controller == null) return;
            // The ShowSent mapping below divides by 100 and clamps to 0-1, so 75 shows as 0.75,
            // 150 as 1 and -5 as 0.
            host.BindLive(MasterGainRow, controller.TfbMasterGainSlider);
            // The master gain row also shows the sent value as a 0-1 fraction.
            host.ShowSent(MasterGainRow, v => System.Math.Max(0.0, System.Math.Min(1.0, v / 100.0)));
            host.BindLive(RoadGroupRow, controller.TfbRoadGroupSlider);
            host.BindLive(RoadTextureRow, controller.TfbRoadTextureSlider);
            host.BindLive(RumbleStripRow, controller.TfbRumbleStripSlider);
            host.BindLive(SurfaceRumbleRow, controller.TfbSurfaceRumbleSlider);
            host.BindLive(BottomingRow, controller.TfbBottomingSlider);
            host.BindLive(CarGroupRow, controller.TfbCarGroupSlider);
            host.BindLive(EngineVibrationRow, controller.TfbEngineVibrationSlider);
            host.BindLive(GearChangeRow, controller.TfbGearChangeSlider);
            host.BindLive(RevLimiterRow, controller.TfbRevLimiterSlider);
            host.BindLive(PitLimiterRow, controller.TfbPitLimiterSlider);
            // This frequency row is bound like the strength rows and shows its value in Hertz.
            host.BindLive(PitLimiterFreqRow, controller.TfbPitLimiterFreqSlider);
            host.BindLive(TireGroupRow, controller.TfbTireGroupSlider);
            host.BindLive(AbsRow, controller.TfbAbsSlider);
            host.BindLive(AbsFreqRow, controller.TfbAbsFreqSlider);
            host.BindLive(TractionControlRow, controller.TfbTractionControlSlider);
            host.BindLive(LockupRow, controller.TfbLockupSlider);
            host.BindLive(WheelSpinRow, controller.TfbWheelSpinSlider);
            host.BindLive(ForceGroupRow, controller.TfbForceGroupSlider);
            host.BindLive(UndersteerRow, controller.TfbUndersteerSlider);
            host.BindLive(OversteerRow, controller.TfbOversteerSlider);
            // Tire load is the only row whose slider name differs from the row name: it drives the
            // cornering force slider.
            host.BindLive(TireLoadRow, controller.TfbCorneringForceSlider);

            // The mute button shows the controller's bound mute key.
            DdsPageHost.Mirror(MuteBindButton, ContentControl.ContentProperty,
                               controller.BtnBindTfbMuteToggle, "Content");
        }

        /// <summary>Keeps the wheel block centred on the center column.</summary>
        private void ContentArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Centres the wheel block on the column's left offset plus half its width; an offset
            // of 200 and a width of 300 give a centre of 350.
            BaseRender.Place(ContentArea.ActualHeight,
                             CenterColumn.Offset + CenterColumn.ActualWidth / 2,
                             CenterColumn.ActualWidth);
        }

        private void MuteBind_Click(object sender, RoutedEventArgs e)
        {
            // With no controller the click does nothing.
            if (_controller != null) DdsPageHost.Click(_controller.BtnBindTfbMuteToggle);
        }
    }
}
