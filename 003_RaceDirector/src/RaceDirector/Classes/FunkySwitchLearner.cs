/*
 * Walks the user through binding each Funky Switch direction and rotation to a button on the
 * enabled DDS device, one prompt at a time. LearnAllAsync steps through Sequence in order, reports
 * each prompt and its progress through the status callback, and waits on
 * DirectInputManager.DetectButtonAll. It hands each captured binding to Store, which saves
 * settings after every step. GetOrCreate supplies the binding record that Store writes into, and
 * IsLearned checks the same Sequence against the saved bindings. The static IsLearning flag stays
 * set for the whole run, so a second call returns false at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RaceDirector.Hardware.Miscellaneous;

namespace RaceDirector.Classes;

/// <summary>
/// Guided detection of the DDS Funky Switch. Each switch function is prompted
/// in turn and bound to the button the detection captures.
/// </summary>
internal static class FunkySwitchLearner
{
    internal static bool IsLearning { get; private set; }

    /// <summary>Whether every required switch function is bound to a DDS button.
    /// The push-in select is not required.</summary>
    internal static bool IsLearned
    {
        get
        {
            var device = DdsDevice();
            if(device?.ButtonActions == null)
                return false;

            // Only entries flagged required are checked, and each needs some binding for its
            // action that has a button, so an unbound push-in select still counts as learned.
            return Sequence.Where(s => s.required).All(s =>
                device.ButtonActions.Any(b => b.Action == s.action && b.Button.HasValue));
        }
    }

    /// <summary>
    /// The array order is the prompt order; the required flag decides whether a missed capture ends
    /// the run or is skipped.
    /// </summary>
    internal static readonly (DirectInputManager.Action action, string prompt, bool required)[] Sequence =
    {
        (DirectInputManager.Action.DDS_OVERLAY_UP,         "Push the switch UP",                   true),
        (DirectInputManager.Action.DDS_OVERLAY_DOWN,       "Push the switch DOWN",                 true),
        (DirectInputManager.Action.DDS_OVERLAY_LEFT,       "Push the switch LEFT",                 true),
        (DirectInputManager.Action.DDS_OVERLAY_RIGHT,      "Push the switch RIGHT",                true),
        (DirectInputManager.Action.DDS_OVERLAY_VALUE_UP,   "Turn the switch to INCREASE a value",  true),
        (DirectInputManager.Action.DDS_OVERLAY_VALUE_DOWN, "Turn the switch to DECREASE a value",  true),
        (DirectInputManager.Action.DDS_OVERLAY_SELECT,     "PUSH the switch in (or wait to skip)", false),
    };

    internal static async Task<bool> LearnAllAsync(Action<string, string> status, CancellationToken ct)
    {
        if(IsLearning)
            return false;

        var device = DdsDevice();
        if(device == null)
        {
            status?.Invoke("DDS device is not enabled", "");
            return false;
        }
        // GetOrCreate and Store search and add to this list, so it must exist before the loop.
        if(device.ButtonActions == null)
            device.ButtonActions = new List<DirectInputManager.ControllerBinding>();

        IsLearning = true;
        // Cancelling the token also cancels button detection, so the awaited DetectButtonAll can
        // return without waiting for a press.
        using var registration = ct.Register(DirectInputManager.CancelButtonDetection);
        try
        {
            for(var i = 0; i < Sequence.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (action, prompt, required) = Sequence[i];
                // The second string shows progress; for example, the third prompt of seven shows
                // "3 of 7".
                status?.Invoke(prompt, $"{i + 1} of {Sequence.Length}");

                var captured = await DirectInputManager.DetectButtonAll(action);

                // Detection can return after cancellation, so the token is checked again before
                // the result is used.
                if(ct.IsCancellationRequested)
                    throw new OperationCanceledException(ct);
                if(captured == null || !captured.Button.HasValue)
                {
                    // Bindings stored in earlier steps stay saved when a required step ends the
                    // run here.
                    if(required)
                    {
                        status?.Invoke("Learning cancelled", "");
                        return false;
                    }
                    continue; // optional function, skipped
                }

                Store(device, GetOrCreate(device, action), captured);
                // A cancelled token makes this delay throw a TaskCanceledException, which the
                // OperationCanceledException handler below reports as cancelled.
                await Task.Delay(150, ct);
            }

            status?.Invoke("Switch learned", "");
            return true;
        }
        catch(OperationCanceledException)
        {
            status?.Invoke("Learning cancelled", "");
            return false;
        }
        catch(Exception ex)
        {
            Logging.Error($"FunkySwitchLearner: learning failed: {ex.Message}");
            status?.Invoke("Learning failed, see log", "");
            return false;
        }
        finally
        {
            // This runs on every exit path, so a failed or cancelled run leaves the flag clear for
            // the next call.
            IsLearning = false;
            DirectInputManager.CancelButtonDetection();
        }
    }

    internal static void Store(SettingsManager.DeviceProperties device, DirectInputManager.ControllerBinding existing, DirectInputManager.ControllerBinding captured)
    {
        if(device?.ButtonActions == null || existing == null || captured == null)
            return;

        // if another action already owns this button+device+source, free it first
        var conflicting = device.ButtonActions.FirstOrDefault(b =>
            b.Action != captured.Action && b.Button == captured.Button && b.Guid == captured.Guid);
        if(conflicting != null)
        {
            conflicting.Button = null;
            conflicting.Name   = "Not configured";
        }

        existing.Button = captured.Button;
        existing.Guid   = captured.Guid;
        existing.Name   = captured.Name;
        // Saving here persists each step as soon as it is captured.
        SettingsManager.Save();
    }

    internal static DirectInputManager.ControllerBinding GetOrCreate(SettingsManager.DeviceProperties device, DirectInputManager.Action action)
    {
        // Expects device.ButtonActions to be non-null; LearnAllAsync creates it before the loop.
        var binding = device.ButtonActions.FirstOrDefault(x => x.Action == action);
        if(binding != null)
            return binding;

        // A new binding gets a fresh Guid and no button, so it does not count toward IsLearned
        // until Store fills it.
        binding = new DirectInputManager.ControllerBinding { Action = action, Guid = Guid.NewGuid(), Name = "Not configured", Button = null };
        device.ButtonActions.Add(binding);
        return binding;
    }

    /// <summary>
    /// Returns null when DDS is not among the enabled devices, which both IsLearned and
    /// LearnAllAsync treat as not learnable.
    /// </summary>
    private static SettingsManager.DeviceProperties DdsDevice() =>
        SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(typeof(DDS), out var properties)
            ? properties
            : null;
}
