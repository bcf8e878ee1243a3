using System;
using System.Collections.Generic;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Learns how the sim's own FFB torque maps to the game FFB the drive reports (stream 0xD5, counts), so the
    /// in-game torque can be put on the FFB slot's scale (±0x7FFF over ±OutputRange N·m).
    /// </summary>
    public static class GameFfbScale
    {
        private const double SlotFullScale = 0x7FFF;
        private const double MinSimTorque = 1e-3;
        private const int MinPairs = 200;
        private const double Decay = 0.999;

        private static readonly object _lock = new object();
        private static double _lastSimTorque;
        private static double _sumXY;
        private static double _sumXX;
        private static int _pairs;
        private static bool _started;

        /// <summary>Listens to the drive's game FFB stream; called once the monitoring WebSocket runs.</summary>
        public static void EnsureStarted()
        {
            lock (_lock)
            {
                if (_started) return;
                _started = true;
            }
            SoloManager.OnStreamingDataReceived += OnStream;
        }

        /// <summary>The sim's FFB torque as the FFB writer sees it.</summary>
        public static void RecordSimTorque(double simTorque)
        {
            lock (_lock) _lastSimTorque = simTorque;
        }

        private static void OnStream(Dictionary<string, double[]> data)
        {
            if (!data.TryGetValue("RawFFBGame", out double[] counts) || counts.Length == 0) return;
            lock (_lock)
            {
                double x = _lastSimTorque;
                if (Math.Abs(x) < MinSimTorque) return;
                _sumXY = _sumXY * Decay + x * counts[counts.Length - 1];
                _sumXX = _sumXX * Decay + x * x;
                _pairs++;
            }
        }

        /// <summary>Drive counts per unit of sim torque (least squares over the recent pairs).</summary>
        public static bool TryGetCountsPerUnit(out double countsPerUnit)
        {
            lock (_lock)
            {
                countsPerUnit = _sumXX > 0 ? _sumXY / _sumXX : 0;
                return _pairs >= MinPairs && countsPerUnit > 0 && !double.IsInfinity(countsPerUnit);
            }
        }

        /// <summary>Sim torque in slot N·m: counts over the slot's full scale, times its N·m range.</summary>
        public static double SimTorqueToSlotNm(double simTorque, double countsPerUnit, double outputRange)
            => simTorque * countsPerUnit / SlotFullScale * outputRange;
    }
}
