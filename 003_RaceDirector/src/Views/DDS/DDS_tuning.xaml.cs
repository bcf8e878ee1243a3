/*
 * Builds the tuning page on a DdsPageHost. Each drive row gets a formatter and a DdsDriveState
 * binding, and both steps run even when no controller is given. With a controller, the wheel art
 * and the live steering angle both read the Angle of the controller's WheelRotateTransform. In
 * that case the calibration link, overlay toggles and pedals row also follow the controller's own
 * elements. Click handlers forward to controller buttons through DdsPageHost.Click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RaceDirector.Classes;

namespace RaceDirector.Views.DDS
{
    /// <summary>
    /// DDS tuning page: torque limit, steering angle and the drive effect settings,
    /// built on the shared page host, plus the overlay toggles.
    /// </summary>
    internal partial class DDS_tuning : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// May be null; both click handlers pass it with ?., so in that case DdsPageHost.Click
        /// receives null.
        /// </summary>
        private readonly DDS_controller _controller;

        /// <summary>
        /// Chains with a null controller, so the drive rows are still bound but nothing in the
        /// controller block is.
        /// </summary>
        public DDS_tuning() : this(null) { }

        public DDS_tuning(DDS_controller controller)
        {
            _controller = controller;
            InitializeComponent();
            Resources["DdsPageFont"] = DdsPageHost.Font;
            // Unlike the effects page, this page passes wheelImage true.
            DdsPageHost host = new DdsPageHost(this, controller, ProfileBarHost,
                                               "tuning page", wheelImage: true);

            // Torque and steering angle have their own formats, smoothing shows a plain number,
            // and the remaining drive rows show percentages.
            TorqueLimitRow.Formatter = DdsFormat.Torque;
            SteeringAngleRow.Formatter = DdsFormat.Degrees;
            BumpstopRow.Formatter = DdsFormat.Percent;
            CenterSpringRow.Formatter = DdsFormat.Percent;
            DampingRow.Formatter = DdsFormat.Percent;
            FrictionRow.Formatter = DdsFormat.Percent;
            InertiaRow.Formatter = DdsFormat.Percent;
            SmoothingRow.Formatter = DdsFormat.Plain;
            // Each time the torque row's range changes, its max label is rebuilt from the new
            // Maximum with an " Nm" suffix, so the label follows the range.
            TorqueLimitRow.RangeChanged += row =>
                row.MaxLabel = DdsFormat.Torque(row.Maximum) + " Nm";

            // These bindings sit before the controller check, so they are made even when no
            // controller is given.
            host.BindDrive(TorqueLimitRow, DdsDriveState.CurrentLimit);
            host.BindDrive(SteeringAngleRow, DdsDriveState.EndStop);
            host.BindDrive(BumpstopRow, DdsDriveState.Bumpstop);
            host.BindDrive(CenterSpringRow, DdsDriveState.SpringCentering);
            host.BindDrive(DampingRow, DdsDriveState.NonlinearDamping);
            host.BindDrive(FrictionRow, DdsDriveState.FrictionEffect);
            host.BindDrive(InertiaRow, DdsDriveState.InertiaEffect);
            host.BindDrive(SmoothingRow, DdsDriveState.SmoothingFilter);

            // Everything in this block reads controller objects, so all of it is skipped without
            // one.
            if (controller != null)
            {
                // The wheel art turns with the DDS's reported position.
                BindingOperations.SetBinding(WheelRotate, RotateTransform.AngleProperty,
                    new Binding("Angle") { Source = controller.WheelRotateTransform,
                                           Mode = BindingMode.OneWay });
                // The live steering angle reads straight off the DDS position.
                SteeringAngleRow.SetBinding(DdsParamRow.LiveAngleProperty,
                    new Binding("Angle") { Source = controller.WheelRotateTransform,
                                           Mode = BindingMode.OneWay });
                // The calibration link is shown or hidden exactly as the controller's calibration
                // button is.
                DdsPageHost.Mirror(WindowsCalibrationLink, UIElement.VisibilityProperty,
                                   controller.BtnWindowsCalibration, "Visibility");

                // Each overlay row is tied through the host to the matching controller toggle.
                host.BindToggle(OverlayNotificationsRow, controller.OverlayNotificationsToggle);
                host.BindToggle(OverlayGraphRow, controller.OverlayGraphToggle);
                host.BindToggle(OverlayPedalsRow, controller.OverlayPedalsToggle);
                host.BindToggle(TuningOverlayRow, controller.TuningOverlayToggle);
                // The pedals row follows the visibility of the controller's pedals row.
                DdsPageHost.Mirror(OverlayPedalsRow, UIElement.VisibilityProperty,
                                   controller.OverlayPedalsRow, "Visibility");
            }
        }

        /// <summary>
        /// Forwards to the controller's reset-position button.
        /// </summary>
        private void ResetPosition_Click(object sender, MouseButtonEventArgs e)
            => DdsPageHost.Click(_controller?.BtnResetPosition);

        /// <summary>
        /// Forwards to the same calibration button whose visibility the link mirrors.
        /// </summary>
        private void WindowsCalibration_Click(object sender, MouseButtonEventArgs e)
            => DdsPageHost.Click(_controller?.BtnWindowsCalibration);

        /// <summary>Keeps the wheel block centred on the center column.</summary>
        private void ContentArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Uses the same centring as the effects page: the column's offset plus half its width.
            BaseRender.Place(ContentArea.ActualHeight,
                             CenterColumn.Offset + CenterColumn.ActualWidth / 2,
                             CenterColumn.ActualWidth);
        }
    }
}
