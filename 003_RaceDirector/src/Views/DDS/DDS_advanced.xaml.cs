using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

using RaceDirector.Classes;

namespace RaceDirector.Views.DDS
{
  /// <summary>The Advanced tab: Tune (Kp/Ki, the live response pad, the
  /// default motor test), the drive commands (speed limit, slew) and Torque
  /// Sync.</summary>
  internal partial class DDS_advanced : System.Windows.Controls.UserControl
  {
    // The one write provenance for every setting on this page.
    private const string WriteSource = "advanced page";

    private readonly DDS_controller _controller;
    private bool _padDragging;

    public DDS_advanced() : this(null) {}

    public DDS_advanced( DDS_controller controller )
    {
      _controller = controller;
      InitializeComponent();
      Resources["DdsPageFont"] = DdsPageHost.Font;

      var host = new DdsPageHost(this, controller, ProfileBarHost, WriteSource,
                                 false);
      host.Shown += ApplyDebugVisibility;

      // How the committed values read back on the rows.
      KpRow.Formatter          = DdsFormat.Percent;
      KiRow.Formatter          = DdsFormat.Percent;
      SpeedLimitRow.Formatter  = DdsFormat.Rpm;
      SlewRateRow.Formatter    = DdsFormat.SlewRate;
      TorqueSyncRow.Formatter  = DdsFormat.Percent;
      SlewRateRow.TypedToValue = DDS_controller.RealToSliderSlewRate;
      SlewRateRow.ValueToTyped = DDS_controller.SliderToRealSlewRate;

      MotorTestHzRow.Formatter        = DdsFormat.Hertz;
      MotorTestForceRow.Formatter     = DdsFormat.NewtonMetres;
      MotorTestDirectionRow.Formatter = DdsFormat.Seconds;
      TsDeadbandRow.Formatter         = DdsFormat.Milliseconds;
      TsCornerGateRow.Formatter       = DdsFormat.TwoDecimals;

      host.BindDrive( KpRow, DdsDriveState.TorqueControllerKp );
      host.BindDrive( KiRow, DdsDriveState.TorqueControllerKi );
      host.BindDrive( SpeedLimitRow, DdsDriveState.SpeedLimit );
      host.BindDrive( SlewRateRow, DdsDriveState.SlewRate );
      ApplyDebugVisibility();

      if (controller == null) return;

      // The response pad mirrors Kp/Ki, so the thumb follows the spinners too.
      controller.TorqueControllerKpSlider.ValueChanged += (s, e) => UpdatePadThumb();
      controller.TorqueControllerKiSlider.ValueChanged += (s, e) => UpdatePadThumb();

      host.BindLive( TorqueSyncRow, controller.TorqueSyncSlider );
      host.ShowSent( TorqueSyncRow, DdsTorqueSync.SliderToReal );
      DdsPageHost.Mirror( TorqueSyncRow, ToolTipProperty, controller.TorqueSyncSlider, nameof(ToolTip) );
      host.BindToggle( AutotuneRow, controller.TorqueSyncAutotuneCheck );

      host.BindLive( MotorTestHzRow, controller.TfbMotorTestHzSlider );
      host.BindLive( MotorTestForceRow, controller.TfbMotorTestForceSlider );
      host.BindLive( MotorTestDirectionRow, controller.TfbMotorTestDirectionSlider );
      DdsPageHost.Mirror( MotorCurrentText, TextBlock.TextProperty, controller.MotorCurrentReadout, nameof(TextBlock.Text) );
      DdsPageHost.Mirror( BoardTempText, TextBlock.TextProperty, controller.BoardTempReadout, nameof(TextBlock.Text) );

      host.BindLive( TsDeadbandRow, controller.TsDeadbandSlider );
      host.BindLive( TsCornerGateRow, controller.TsCornerGateSlider );
      // The deadband and corner gate rows apply on commit too.
      TsDeadbandRow.Committed += row => _controller.CommitServoKnobs();
      TsCornerGateRow.Committed += row => _controller.CommitServoKnobs();
    }

    /// <summary>The Debug Mode setting gates the engineering-only rows: the
    /// default motor test and the autotune sub-rows.</summary>
    private void ApplyDebugVisibility()
    {
      var state = SettingsManager.ActiveSettings?.DebugMode == true
                    ? Visibility.Visible : Visibility.Collapsed;
      MotorTestBlock.Visibility = state;
      AutotuneBlock.Visibility  = state;
    }

    // -----------------------------------------------------------------
    // Layout
    // -----------------------------------------------------------------

    private void ContentArea_SizeChanged( object sender, SizeChangedEventArgs e )
    {
      BaseRender.Place( ContentArea.ActualHeight,
                        CenterColumn.Offset + CenterColumn.ActualWidth / 2,
                        CenterColumn.ActualWidth );
    }

    internal static double PadToSlider( double distance, double length )
    {
      if (length <= 0) return 0;
      double value = Math.Max(0, Math.Min(1, distance / length)) * 100;
      return Math.Round(value, 1);
    }

    // -----------------------------------------------------------------
    // Tune -- drag-on-release
    // -----------------------------------------------------------------

    // The canvas is the full 0..100 PID square with Kp horizontal and Ki
    // vertical; axis lines run through the middle. These drag handlers track
    // the pointer for the visual, then write Kp and Ki on release only.

    /// <summary>Where a canvas axis line sits in DIPs. The dash offset of each
    /// line is shifted from its midpoint so the dash pattern stays centred at
    /// any length.</summary>
    private void Pad_SizeChanged( object sender, SizeChangedEventArgs e )
    {
      double w = PadCanvas.ActualWidth;
      double h = PadCanvas.ActualHeight;
      if (w <= 0 || h <= 0) return;

      double mx = Math.Round(w / 2);
      double my = Math.Round(h / 2);
      PadVLine.X1 = PadVLine.X2 = mx;
      PadVLine.Y1 = 0;
      PadVLine.Y2 = h;
      PadVLine.StrokeDashOffset =
        ((1.5 - my / PadVLine.StrokeThickness) % 6 + 6) % 6;
      PadHLine.Y1 = PadHLine.Y2 = my;
      PadHLine.X1 = 0;
      PadHLine.X2 = w;
      PadHLine.StrokeDashOffset =
        ((1.5 - mx / PadHLine.StrokeThickness) % 6 + 6) % 6;
      UpdatePadThumb();
    }

    private void Pad_MouseDown( object sender, System.Windows.Input.MouseButtonEventArgs e )
    {
      if (_controller == null) return;
      _padDragging = true;
      PadCanvas.CaptureMouse();
      ApplyPadPoint(e.GetPosition(PadCanvas));
    }

    private void Pad_MouseMove( object sender, System.Windows.Input.MouseEventArgs e )
    {
      if (!_padDragging) return;
      ApplyPadPoint(e.GetPosition(PadCanvas));
    }

    private async void Pad_MouseUp( object sender, System.Windows.Input.MouseButtonEventArgs e )
    {
      if (!_padDragging) return;
      _padDragging = false;
      PadCanvas.ReleaseMouseCapture();
      UpdatePadThumb();

      // Nothing connected means nothing written.
      if (!SoloManager.IsConnected)
      {
        return;
      }
      try
      {
        double kp = DdsDriveState.TorqueControllerKp.SliderToReal(_controller.TorqueControllerKpSlider.Value);
        double ki = DdsDriveState.TorqueControllerKi.SliderToReal(_controller.TorqueControllerKiSlider.Value);
        await DdsDriveState.WriteAsync(DdsDriveState.TorqueControllerKp, kp, WriteSource);
        await DdsDriveState.WriteAsync(DdsDriveState.TorqueControllerKi, ki, WriteSource);
      }
      catch (Exception ex)
      {
        Logging.Error("DDS advanced page: write of Kp / Ki failed: " + ex.Message);
      }
    }

    /// <summary>Convert a pointer position to the underlying Kp and Ki sliders
    /// and to the thumb position. The thumb follows the cursor exactly, so its
    /// position always matches the sliders.</summary>
    private void ApplyPadPoint( Point p )
    {
      double w = PadCanvas.ActualWidth;
      double h = PadCanvas.ActualHeight;
      if (w <= 0 || h <= 0) return;

      double x = Math.Max(0, Math.Min(w, p.X));
      double y = Math.Max(0, Math.Min(h, p.Y));

      _controller.TorqueControllerKpSlider.Value = PadToSlider(x, w);
      _controller.TorqueControllerKiSlider.Value = PadToSlider(h - y, h);

      Canvas.SetLeft(PadThumb, x - PadThumb.Width / 2);
      Canvas.SetTop(PadThumb, y - PadThumb.Height / 2);
    }

    private void UpdatePadThumb()
    {
      if (_padDragging || _controller == null) return;          // never yank it mid-drag
      double w = PadCanvas.ActualWidth;
      double h = PadCanvas.ActualHeight;
      if (w <= 0 || h <= 0) return;

      double x = _controller.TorqueControllerKpSlider.Value / 100 * w;
      double y = (1 - _controller.TorqueControllerKiSlider.Value / 100) * h;
      Canvas.SetLeft(PadThumb, x - PadThumb.Width / 2);
      Canvas.SetTop(PadThumb, y - PadThumb.Height / 2);
    }

    // -----------------------------------------------------------------
    // Shared helper actions
    // -----------------------------------------------------------------

    /// <summary>Open the help glyph's tooltip on click. A plain tooltip is
    /// wrapped in a ToolTip that closes again when it loses focus.</summary>
    private void Help_Click( object sender, System.Windows.Input.MouseButtonEventArgs e )
    {
      if (!(sender is FrameworkElement fe) || fe.ToolTip == null) return;
      if (fe.ToolTip is System.Windows.Controls.ToolTip tt)
      {
        tt.IsOpen = true;
        return;
      }
      fe.ToolTip = new System.Windows.Controls.ToolTip { Content = fe.ToolTip,
                                                         IsOpen = true,
                                                         StaysOpen = false,
                                                         MaxWidth = 300 } ;
    }
  }
}
