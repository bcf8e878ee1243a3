/*
 * Holds the drive's register codes and data-type tags for each parameter, and pushes torque-sync
 * values into the slider, integer input box and three-decimal fraction text. Each UI method wraps
 * its work in an action that runs on the dispatcher thread, inline when already there. The writes
 * are bracketed by the shared _isUpdatingSliders flag, which is raised and then restored to its
 * earlier value. When autotune finishes, the button label is reset first, and the profile is
 * marked changed only if a result arrived.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Controls;
using RaceDirector.Classes;

namespace RaceDirector.Views.DDS
{
    internal partial class DDS_controller : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Each parameter has a Get code, a Set code when it is writable, and a DataType tag naming
        /// its wire format. TorqueCurrent, BoardTemperature and ErrorRegister are read-only, while
        /// TorqueSync, ResetPosition and ErrorOverwrite are write-only.
        /// </summary>
        internal static class Parameters
        {
            public const string CurrentLimitGet = "0x8C";
            public const string CurrentLimitSet = "0x03";
            public const string CurrentLimitDataType = "SFXT";
            public const string TorqueCurrentGet = "0x8D";
            public const string TorqueCurrentDataType = "SFXT";
            public const string BoardTemperatureGet = "0x93";
            public const string BoardTemperatureDataType = "INT32";
            public const double BoardTemperatureScale = 0.001;
            public const string DriveEnableGet = "0xC7";
            public const string DriveEnableSet = "0x08";
            public const string DriveEnableDataType = "UINT32";
            public const string SmoothingFilterGet = "0xAA";
            public const string SmoothingFilterSet = "0x21";
            public const string SmoothingFilterDataType = "SFXT";
            public const string InertiaEffectGet = "0xAD";
            public const string InertiaEffectSet = "0x24";
            public const string InertiaEffectDataType = "SFXT";
            public const string FrictionEffectGet = "0xAB";
            public const string FrictionEffectSet = "0x22";
            public const string FrictionEffectDataType = "SFXT";
            public const string SpringCenteringGet = "0xAE";
            public const string SpringCenteringSet = "0x25";
            public const string SpringCenteringDataType = "SFXT";
            public const string NonlinearDampingGet = "0xAC";
            public const string NonlinearDampingSet = "0x23";
            public const string NonlinearDampingDataType = "SFXT";
            public const string TorqueControllerKpGet = "0x91";
            public const string TorqueControllerKpSet = "0x17";
            public const string TorqueControllerKpDataType = "SFXT";
            public const string TorqueControllerKiGet = "0x92";
            public const string TorqueControllerKiSet = "0x18";
            public const string TorqueControllerKiDataType = "SFXT";
            public const string BumpstopGet = "0xBF";
            public const string BumpstopSet = "0x34";
            public const string BumpstopDataType = "SFXT";
            public const string EndStopGet = "0xBC";
            public const string EndStopSet = "0x31";
            public const string EndStopDataType = "UINT32";
            public const string SpeedLimitGet = "0xBD";
            public const string SpeedLimitSet = "0x32";
            public const string SpeedLimitDataType = "SFXT";
            public const string SlewRateGet = "0xD0";
            public const string SlewRateSet = "0x37";
            public const string SlewRateDataType = "SFXT";
            /// <summary>
            /// Torque sync has no Get code here, so its UI is filled from values passed in rather
            /// than from a register read.
            /// </summary>
            public const string TorqueSyncSet = "0x41";
            public const string TorqueSyncDataType = "SFXT";
            public const string ResetPositionSet = "0x1F";
            public const string ResetPositionDataType = "UINT32";
            public const string ErrorOverwriteSet = "0x20";
            public const string ErrorOverwriteDataType = "UINT32";
            public const string ErrorRegisterGet = "0xA1";
            public const string ErrorRegisterDataType = "UINT32";
        }

        /// <summary>
        /// Updates the UI only when the slider position would actually move, so repeated equal
        /// values cause no rewrites.
        /// </summary>
        private void UpdateTorqueSyncUi(double value01)
        {
            var action = new Action(() =>
            {
                // With no slider, the input box and fraction text are skipped as well, unlike
                // UpdateTorqueSyncUiFraction.
                if (TorqueSyncSlider == null) return;

                // Positions within half a step count as equal. For example, a slider at 40 and a
                // converted 40.3 differ by 0.3, so nothing is written, and the fraction text keeps
                // its older value even if value01 changed slightly.
                if (Math.Abs(TorqueSyncSlider.Value - DdsTorqueSync.RealToSlider(value01)) < 0.5)
                {
                    return;
                }

                // The previous flag value is kept rather than reset to false, so a nested call
                // leaves an outer update still marked.
                var previous = _isUpdatingSliders;
                _isUpdatingSliders = true;
                try
                {
                    var newValue = DdsTorqueSync.RealToSlider(value01);
                    TorqueSyncSlider.Value = newValue;
                    // The cast truncates, so 40.9 shows as "40". InvariantCulture keeps the digits
                    // free of locale formatting.
                    if (TorqueSyncInput != null) TorqueSyncInput.Text = ((int)newValue).ToString(CultureInfo.InvariantCulture);
                    if (TorqueSyncText != null) TorqueSyncText.Text = $"({value01:F3})";
                }
                finally
                {
                    _isUpdatingSliders = previous;
                }
            });

            // Dispatcher.Invoke blocks the calling thread until the UI thread has run the action.
            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Always rewrites all three controls with no tolerance check, and null-checks each control
        /// separately, so missing controls do not stop the others.
        /// </summary>
        private void UpdateTorqueSyncUiFraction(double value01)
        {
            var action = new Action(() =>
            {
                var previous = _isUpdatingSliders;
                _isUpdatingSliders = true;
                try
                {
                    var newValue = DdsTorqueSync.RealToSlider(value01);
                    if (TorqueSyncSlider != null) TorqueSyncSlider.Value = newValue;
                    if (TorqueSyncInput != null) TorqueSyncInput.Text = ((int)newValue).ToString(CultureInfo.InvariantCulture);
                    if (TorqueSyncText != null) TorqueSyncText.Text = $"({value01:F3})";
                }
                finally
                {
                    _isUpdatingSliders = previous;
                }
            });

            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Marshals the status text onto the UI thread; the message is dropped if the status
        /// control is absent.
        /// </summary>
        private void SetTorqueSyncAutotuneStatus(string message)
        {
            var action = new Action(() =>
            {
                if (TorqueSyncAutotuneStatus != null)
                {
                    TorqueSyncAutotuneStatus.Text = message;
                }
            });

            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.Invoke(action);
            }
        }

        /// <summary>
        /// A null result means autotune produced no value. In that case only the button label is
        /// reset and the slider keeps its position.
        /// </summary>
        private void OnTorqueSyncAutotuneFinished(double? result)
        {
            var action = new Action(() =>
            {
                if (TorqueSyncAutotuneButton != null)
                {
                    TorqueSyncAutotuneButton.Content = "Start autotune";
                }

                if (!result.HasValue)
                {
                    return;
                }

                var previous = _isUpdatingSliders;
                _isUpdatingSliders = true;
                try
                {
                    var newValue = DdsTorqueSync.RealToSlider(result.Value);
                    if (TorqueSyncSlider != null) TorqueSyncSlider.Value = newValue;
                    if (TorqueSyncInput != null) TorqueSyncInput.Text = ((int)newValue).ToString(CultureInfo.InvariantCulture);
                    if (TorqueSyncText != null) TorqueSyncText.Text = $"({result.Value:F3})";
                }
                finally
                {
                    _isUpdatingSliders = previous;
                }

                // Runs after the flag is restored, and only when a result was applied.
                MarkProfileAsChanged();
            });

            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.Invoke(action);
        }
    }
}
