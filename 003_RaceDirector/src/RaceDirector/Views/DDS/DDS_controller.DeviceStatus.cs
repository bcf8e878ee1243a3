/*
 * Handles rating a downloaded hub profile, reading drive parameters and device extras, flagging
 * unsaved slider changes, and stepping sliders with buttons on the controller page. Parameter
 * values come from one batch read into DdsDriveState, while drive status and the error register
 * are read separately and a session flag is set once both reads finish. Slider edits mark the
 * profile unsaved and push a profile built from the sliders to the tuning overlay; both steps are
 * skipped before the page has loaded and while _isUpdatingSliders is set. Every status message
 * goes through UpdateStatus, which runs on the UI dispatcher and prefixes the local time.
 */
using HidSharp;
using RaceDirector.Classes;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RaceDirector.Views.popups;

namespace RaceDirector.Views.DDS
{
    /// <summary>
    /// Direct Drive Solo Controller page
    /// </summary>
    internal partial class DDS_controller : UserControl, INotifyPropertyChanged
    {
        private async void RatingStar_Click(object sender, MouseButtonEventArgs e)
        {
            if (_loadedProfile == null) return;

            // Only profiles that the tracker maps to a hub id can be rated; a result of -1 ends
            // the handler with no feedback.
            int hubId = ProfileHubDownloadTracker.GetHubProfileId(_loadedProfile.ProfileName);
            if (hubId == -1) return;

            // Rating is time-gated per hub id, and the status text shows the remaining minutes
            // instead of sending a request.
            if (!ProfileHubDownloadTracker.CanRate(hubId))
            {
                int mins = ProfileHubDownloadTracker.MinutesUntilCanRate(hubId);
                RatingStatusText.Text = $"Rate in {mins} min";
                return;
            }

            // Each star carries its rating value in Tag, so one handler serves all of them; the
            // stars are coloured before the request returns.
            if (sender is TextBlock star && star.Tag != null)
            {
                int rating = int.Parse(star.Tag.ToString());
                ApplyStarColors(rating);
                RatingStatusText.Text = "Submitting...";
                var result = await ProfileHubApiClient.RateProfileAsync(hubId, rating);
                // A null result means the submission failed, and the client's LastRatingError
                // supplies the reason; the rating is stored locally only on success.
                if (result != null)
                {
                    ProfileHubDownloadTracker.SetUserRating(hubId, rating);
                    RatingStatusText.Text = $"Your rating: {rating}/5";
                    UpdateStatus($"Rated profile {rating}/5");
                }
                else
                {
                    Logging.Info("[DDS] RatingStar_Click: FAILED - result was null");
                    RatingStatusText.Text = $"Rating failed: {ProfileHubApiClient.LastRatingError ?? "unknown error"}";
                    UpdateStatus("Failed to submit rating");
                }
            }
        }

        /// <summary>
        /// Legt das aktuelle Profil als Ist-Zustand auf die Ist-Tuning-Overlay.
        /// </summary>
        private void PushLiveToOverlay()
        {
            if (!_pageLoaded) return;
            try
            {
                // Falls back to the last selected name when no profile is loaded, so the overlay
                // still receives a named profile built from the current sliders.
                string name = _loadedProfile?.ProfileName ?? _lastSelectedProfileName;
                DDSTuningOverlay.FollowControllerPage(CreateProfileFromSliders(name));
            }
            catch (Exception ex)
            {
                Logging.Warn("DDS_controller: push to tuning overlay failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads all network parameters and updates UI.
        /// </summary>
        private async Task ReadAllParametersAsync()
        {
            UpdateStatus("Reading parameters...");

            try
            {
                // Source of truth: one batch read into the shared live store.
                int got = await DdsDriveState.ReadFromDriveAsync("controller page (store was empty)");
                // The count is compared with DdsDriveState.All.Length; for example 18 of 20 shows
                // "Parameters loaded (18/20)".
                UpdateStatus(got == DdsDriveState.All.Length
                    ? "Parameters loaded"
                    : $"Parameters loaded ({got}/{DdsDriveState.All.Length})");
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error reading parameters: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the device-only extras (drive status 0xC7, error register).
        /// </summary>
        private async Task ReadDeviceExtrasAsync()
        {
            try
            {
                var driveStatus = await SoloManager.ReadParameterAsync("0xC7", "UINT32");
                // The status is read as UINT32, and any value whose text is not "0" counts as
                // active.
                if (driveStatus != null) UpdateDriveStatus(driveStatus.ToString() != "0");

                // Brief pause between the requests, then the error register.
                await Task.Delay(30);
                await ReadAndUpdateErrorRegister();

                // Set only when both reads complete without an exception; a failure leaves the
                // flag unchanged.
                _deviceExtrasReadThisSession = true;
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error reading device status: {ex.Message}");
            }
        }

        private void CheckDeviceVsProfileMismatch()
        {
            if (_loadedProfile == null) return;
            bool mismatch = false;
            
            // Current limit is compared after converting the slider to its real value, while the
            // others compare raw slider values. Each check allows 0.5, so 40.4 against 40 matches
            // but 40.6 does not, and the chain stops at the first difference.
            if (Math.Abs(SliderToRealCurrentLimit(CurrentLimitSlider.Value) - _loadedProfile.CurrentLimit) > 0.5) mismatch = true;
            else if (Math.Abs(SmoothingFilterSlider.Value - _loadedProfile.SmoothingFilter) > 0.5) mismatch = true;
            else if (Math.Abs(InertiaEffectSlider.Value - _loadedProfile.InertiaEffect) > 0.5) mismatch = true;
            else if (Math.Abs(FrictionEffectSlider.Value - _loadedProfile.FrictionEffect) > 0.5) mismatch = true;
            else if (Math.Abs(SpringCenteringSlider.Value - _loadedProfile.SpringCentering) > 0.5) mismatch = true;
            else if (Math.Abs(NonlinearDampingSlider.Value - _loadedProfile.NonlinearDamping) > 0.5) mismatch = true;
            else if (Math.Abs(TorqueControllerKpSlider.Value - _loadedProfile.CurrentControllerKp) > 0.5) mismatch = true;
            else if (Math.Abs(TorqueControllerKiSlider.Value - _loadedProfile.CurrentControllerKi) > 0.5) mismatch = true;
            else if (Math.Abs(BumpstopSlider.Value - _loadedProfile.Bumpstop) > 0.5) mismatch = true;
            else if (Math.Abs(EndStopSlider.Value - _loadedProfile.EndStop) > 0.5) mismatch = true;
            else if (Math.Abs(SpeedLimitSlider.Value - _loadedProfile.SpeedLimit) > 0.5) mismatch = true;

            // This only ever shows the indicator; nothing here hides it when the values match.
            if (mismatch)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    NotSavedText.Visibility = Visibility.Visible;
                });
                Logging.Info("DDS Controller: Device values differ from profile - showing 'not saved' indicator");
            }
        }

        private void UpdateStatus(string message)
        {
            // Invoke lets background async continuations update the status text safely.
            Application.Current.Dispatcher.Invoke(() =>
            {
                StatusText.Text = $"[{DateTime.Now:HH:mm:ss}] {message}";
            });
        }
        private void MarkProfileAsChanged()
        {
            // Skipped while sliders are set in code, so loading values does not count as a user
            // change.
            if (!_isUpdatingSliders && _pageLoaded)
            {
                NotSavedText.Visibility = Visibility.Visible;
                // Keep the Ist-Tuning overlay's desired state current.
                PushLiveToOverlay();
            }
        }
        private void Help_Click(object sender, MouseButtonEventArgs e)
        {
            var element = sender as FrameworkElement;
            if (element?.ToolTip == null) return;

            // A tooltip that is already a ToolTip is simply opened.
            var tooltip = element.ToolTip as ToolTip;
            if (tooltip != null)
            {
                tooltip.IsOpen = true;
            }
            else
            {
                // Plain tooltip content is wrapped in a ToolTip that closes on its own, and it
                // replaces the original, so later clicks take the first branch.
                var newTooltip = new ToolTip
                {
                    Content = element.ToolTip,
                    IsOpen = true,
                    StaysOpen = false,
                    MaxWidth = 300
                };
                element.ToolTip = newTooltip;
            }
        }
        
        /// <summary>
        /// Decrements the slider value by one tick and commits the change to the drive.
        /// The Button tag must name an existing element of the page. A missing or
        /// unknown target is ignored — nothing is written to the drive.
        /// </summary>
        private void DecrementButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string sliderName)
            {
                if (FindName(sliderName) is Slider slider)
                {
                    // A TickFrequency of zero or less falls back to a step of 1.
                    double step = slider.TickFrequency > 0 ? slider.TickFrequency : 1;
                    // Clamped to Minimum; for example value 0.5, step 1 and minimum 0 gives 0.
                    slider.Value = Math.Max(slider.Minimum, slider.Value - step);
                    CommitDriveSlider(slider);
                }
            }
        }

        /// <summary>
        /// Increments the slider value by one tick and commits the change to the drive.
        /// The Button tag must name an existing element of the page. A missing or
        /// unknown target is ignored — nothing is written to the drive.
        /// </summary>
        private void IncrementButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string sliderName)
            {
                if (FindName(sliderName) is Slider slider)
                {
                    double step = slider.TickFrequency > 0 ? slider.TickFrequency : 1;
                    // Clamped to Maximum; for example value 9.5, step 1 and maximum 10 gives 10.
                    slider.Value = Math.Min(slider.Maximum, slider.Value + step);
                    CommitDriveSlider(slider);
                }
            }
        }
    }
}
