/*
 * Re-reads iRacing's variable table from the shared memory view that an existing SDK session
 * already holds, then swaps the new table into that session. Refresh reaches two non-public
 * iRSDKSharp members through reflection and loads the table into a throwaway iRacingSDK instance.
 * It compares each variable's offset and count with the old table before replacing it.
 * RefreshAfterGarbage is a throttled way into Refresh, and all state here is static and shared by
 * every caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using iRacingSdkWrapper;
using iRSDKSharp;

namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// Liest iRacings Variablentabelle neu aus dem Shared-Memory, damit eine
    /// zweite Session mit einem anderen Auto nicht mit den Offsets der ersten liest.
    /// </summary>
    internal static class IRacingVarTable
    {
        private static FieldInfo _viewField;
        private static MethodInfo _readTableMethod;
        private static bool _membersLookedUp;
        private static bool _unavailableLogged;

        // Nach unplausiblen Werten hoechstens alle fuenf Sekunden neu lesen.
        private const int GarbageRefreshIntervalMs = 5_000;
        /// <summary>
        /// Starting one interval in the past lets the first RefreshAfterGarbage call go through at
        /// once.
        /// </summary>
        private static int _lastGarbageRefreshTick
            = Environment.TickCount - GarbageRefreshIntervalMs;

        internal static bool MembersAvailable
        {
            get
            {
                // The lookup runs only once, and a null result is cached too, so missing members
                // are not searched for again.
                if (!_membersLookedUp)
                {
                    _viewField = typeof(iRacingSDK).GetField("FileMapView",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    _readTableMethod = typeof(iRacingSDK).GetMethod("GetVarHeaders",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    _membersLookedUp = true;
                }
                return _viewField != null && _readTableMethod != null;
            }
        }

        /// <summary>
        /// Liest die Variablentabelle frisch aus iRacings Shared-Memory und
        /// ersetzt die des SDK-Sessions.
        /// </summary>
        internal static int Refresh(SdkWrapper wrapper, string reason,
            bool logUnchanged = true)
        {
            try
            {
                var sdk = wrapper?.Sdk;
                if (sdk == null || !sdk.IsInitialized || sdk.Header == null)
                    return -1;

                if (!MembersAvailable)
                {
                    if (!_unavailableLogged)
                    {
                        _unavailableLogged = true;
                        Logging.Error("iRacing: variable table cannot be re-read " +
                            "(iRSDKSharp members not found) - a second session with " +
                            "another car may read wrong shock data");
                    }
                    return -1;
                }

                // A separate instance does the read, so the live session keeps its old table until
                // the new one has been checked; it is given the live view, header and header size
                // to read from.
                var fresh = new iRacingSDK();
                _viewField.SetValue(fresh, _viewField.GetValue(sdk));
                fresh.Header = sdk.Header;
                fresh.VarHeaderSize = sdk.VarHeaderSize;
                _readTableMethod.Invoke(fresh, null);

                var table = fresh.VarHeaders;
                // An empty result leaves the old table in place and returns -1, like any other
                // failed read.
                if (table == null || table.Count == 0)
                {
                    Logging.Warn($"iRacing: variable table re-read ({reason}) gave no " +
                        "variables - kept the old table");
                    return -1;
                }

                var oldPlaces = Places(sdk.VarHeaders);
                int changed = CountChanges(oldPlaces, Places(table));

                sdk.VarHeaders = table;

                string message = changed == 0
                    ? $"iRacing: variable table checked ({reason}): {table.Count} " +
                      "variables, all in place"
                    : $"iRacing: variable table REPLACED ({reason}): {changed} of " +
                      $"{table.Count} variables had moved - the table read before " +
                      "the session was live belonged to another car";
                // Returns -1 when nothing could be read, 0 when every offset and count matched,
                // and otherwise the number of moved, added or removed variables; with logUnchanged
                // false an unchanged check logs nothing.
                if (changed == 0 && !logUnchanged) return 0;
                if (changed == 0) Logging.Info(message); else Logging.Warn(message);
                SoloCommsLog.Log(message);
                return changed;
            }
            catch (Exception ex)
            {
                Logging.Error($"iRacing: variable table re-read ({reason}) failed: " +
                    ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Liest die Tabelle nach unplausiblen Stossdaempferwerten neu,
        /// hoechstens einmal pro Intervall.
        /// </summary>
        internal static void RefreshAfterGarbage(SdkWrapper wrapper)
        {
            int now = Environment.TickCount;
            // The unchecked difference stays correct when Environment.TickCount wraps to negative
            // values.
            if (unchecked(now - _lastGarbageRefreshTick) < GarbageRefreshIntervalMs) return;
            // The timestamp is set before the read, so a failing read is also retried only after
            // the interval.
            _lastGarbageRefreshTick = now;
            Refresh(wrapper, "impossible shock values");
        }

        /// <summary>Der Offset heisst, wo eine Variable liegt - nicht nur, dass sie da ist.</summary>
        private static Dictionary<string, long> Places(
            Dictionary<string, CVarHeader> table)
        {
            var places = new Dictionary<string, long>();
            if (table == null) return places;
            foreach (var kv in table)
            {
                if (kv.Value == null) continue;
                // Packs the offset into the upper 32 bits and the count into the lower ones, so
                // one compare catches both a move and a size change; e.g. offset 16, count 4 gives
                // 68719476740. The uint cast stops a negative count from sign-extending over the
                // offset bits.
                places[kv.Key] = ((long)kv.Value.Offset << 32) | (uint)kv.Value.Count;
            }
            return places;
        }

        /// <summary>
        /// Counts names whose packed place differs or is new, plus names that are gone; e.g. old
        /// {A:1, B:2} and new {A:1, B:3, C:5} give 2, and dropping A from the new table gives 3.
        /// Null inputs count as empty.
        /// </summary>
        internal static int CountChanges(Dictionary<string, long> oldPlaces,
            Dictionary<string, long> newPlaces)
        {
            oldPlaces = oldPlaces ?? new Dictionary<string, long>();
            newPlaces = newPlaces ?? new Dictionary<string, long>();
            int changed = 0;
            foreach (var kv in newPlaces)
                if (!oldPlaces.TryGetValue(kv.Key, out long oldPlace) || oldPlace != kv.Value)
                    changed++;
            foreach (string name in oldPlaces.Keys)
                if (!newPlaces.ContainsKey(name))
                    changed++;
            return changed;
        }
    }
}
