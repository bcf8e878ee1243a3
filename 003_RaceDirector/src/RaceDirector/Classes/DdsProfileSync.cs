using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Which DDS profile is active, and whether the drive (DdsDriveState) and the master gain still hold its
    /// values. A profile chosen while no drive is connected is kept for the next connect.
    /// </summary>
    public static class DdsProfileSync
    {
        private static DDSProfile _active;
        private static string _queuedForConnect;
        private static int _suspended;

        public static event Action Changed;

        public static string ActiveProfileName => _active?.ProfileName ?? "";
        public static bool IsSynced { get; private set; } = true;

        /// <summary>Makes the profile the active one; queueDeviceApply: its values belong on the drive
        /// (kept for the next connect while no drive is connected).</summary>
        public static void SetActive(DDSProfile profile, bool queueDeviceApply, string reason)
        {
            _active = profile;
            _queuedForConnect = queueDeviceApply && !SoloManager.IsConnected ? profile?.ProfileName : null;
            SoloCommsLog.Log($"DdsProfileSync: active profile '{ActiveProfileName}' ({reason})");
            Changed?.Invoke();
            Evaluate(reason);
        }

        /// <summary>The profile that is active at connect: one queued while disconnected, else the given one.</summary>
        public static DDSProfile ResolveAtConnect(DDSProfile profile, List<DDSProfile> profiles)
        {
            var queued = _queuedForConnect == null ? null : profiles?.FirstOrDefault(p => p.ProfileName == _queuedForConnect);
            _queuedForConnect = null;
            _active = queued ?? profile;
            SoloCommsLog.Log($"DdsProfileSync: profile at connect '{ActiveProfileName}'{(queued != null ? " (chosen while disconnected)" : "")}");
            Changed?.Invoke();
            return _active;
        }

        /// <summary>The drive's values have been read: compare them with the active profile.</summary>
        public static void NotifyValuesLoaded(string reason) => Evaluate(reason);

        /// <summary>Compares the drive's values and the master gain with the active profile.</summary>
        public static void Evaluate(string reason)
        {
            if (Volatile.Read(ref _suspended) > 0) return;
            bool synced = _active == null || !SoloManager.IsConnected || !DdsDriveState.IsPopulated || Matches(_active);
            if (synced == IsSynced) return;
            IsSynced = synced;
            SoloCommsLog.Log($"DdsProfileSync: '{ActiveProfileName}' {(synced ? "synced" : "NOT synced")} ({reason})");
            Changed?.Invoke();
        }

        private static bool Matches(DDSProfile p)
        {
            return Same(DdsDriveState.CurrentLimit, DdsDriveState.CurrentLimit.RealToSlider(p.CurrentLimit))
                && Same(DdsDriveState.SmoothingFilter, p.SmoothingFilter)
                && Same(DdsDriveState.InertiaEffect, p.InertiaEffect)
                && Same(DdsDriveState.FrictionEffect, p.FrictionEffect)
                && Same(DdsDriveState.SpringCentering, p.SpringCentering)
                && Same(DdsDriveState.NonlinearDamping, p.NonlinearDamping)
                && Same(DdsDriveState.TorqueControllerKp, p.CurrentControllerKp)
                && Same(DdsDriveState.TorqueControllerKi, p.CurrentControllerKi)
                && Same(DdsDriveState.Bumpstop, p.Bumpstop)
                && Same(DdsDriveState.EndStop, p.EndStop)
                && Same(DdsDriveState.SpeedLimit, p.SpeedLimit)
                && Same(DdsDriveState.SlewRate, DdsDriveState.SlewRate.RealToSlider(p.SlewRate))
                && Math.Abs(FFBManager.TelemetryMasterGain * 100.0 - p.TfbMasterGain) <= 0.5;
        }

        // A setting the drive has not reported does not count as a difference.
        private static bool Same(DdsDriveState.Param param, double profileSlider)
            => !DdsDriveState.TryGetReal(param, out double real) || Math.Abs(param.RealToSlider(real) - profileSlider) <= 0.01;

        /// <summary>Holds evaluation off (while a profile is being written); it resumes on Dispose.</summary>
        public static IDisposable SuspendEvaluation()
        {
            Interlocked.Increment(ref _suspended);
            return new Suspension();
        }

        private sealed class Suspension : IDisposable
        {
            private int _disposed;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) == 0) Interlocked.Decrement(ref _suspended);
            }
        }
    }
}
