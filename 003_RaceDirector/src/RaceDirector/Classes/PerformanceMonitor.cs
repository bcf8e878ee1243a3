/*
 * Collects latency samples and update counts for the FFB and Display pipelines and turns them into
 * text summaries. Each pipeline keeps its latest 1000 samples in a queue for average, minimum and
 * maximum. It also keeps a count of updates since the last report. GetReport divides that count by
 * the wall time since the previous report or Reset to get a rate, then zeroes the counts. For
 * example, 600 FFB updates over 2 seconds show as 300.0 Hz. GetCompactStats only reads averages
 * and leaves the counts alone.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Monitors and tracks performance metrics for the FFB and Display pipelines.
    /// Uses lock-free data structures for thread safety.
    /// </summary>
    public static class PerformanceMonitor
    {
        /// <summary>
        /// Started when the class is first used; it is never reset, so Uptime in the report counts
        /// from that moment.
        /// </summary>
        private static readonly Stopwatch _uptimeTimer = Stopwatch.StartNew();
        private static readonly ConcurrentQueue<double> _ffbLatencies = new ConcurrentQueue<double>();
        private static readonly ConcurrentQueue<double> _displayLatencies = new ConcurrentQueue<double>();
        /// <summary>
        /// These counts keep rising past MaxSamples because trimming the queues does not touch
        /// them; only GetReport and Reset zero them.
        /// </summary>
        private static int _ffbUpdates = 0;
        private static int _displayUpdates = 0;
        private static DateTime _lastReport = DateTime.Now;
        /// <summary>
        /// Size of each latency window: the 1001st sample pushes out the oldest one.
        /// </summary>
        private const int MaxSamples = 1000;

        /// <summary>
        /// Records a FFB update latency measurement.
        /// </summary>
        public static void RecordFFBLatency(double milliseconds)
        {
            _ffbLatencies.Enqueue(milliseconds);
            _ffbUpdates++;

            // Keep only recent samples
            while (_ffbLatencies.Count > MaxSamples)
            {
                _ffbLatencies.TryDequeue(out _);
            }
        }

        /// <summary>
        /// Records a Display update latency measurement.
        /// </summary>
        public static void RecordDisplayLatency(double milliseconds)
        {
            _displayLatencies.Enqueue(milliseconds);
            _displayUpdates++;

            // Keep only recent samples
            while (_displayLatencies.Count > MaxSamples)
            {
                _displayLatencies.TryDequeue(out _);
            }
        }

        /// <summary>
        /// Gets a comprehensive performance report.
        /// </summary>
        public static string GetReport()
        {
            // Latency figures cover the retained sample window, not just the time since the last
            // report.
            var ffbAvg = CalculateAverage(_ffbLatencies);
            var ffbMax = CalculateMax(_ffbLatencies);
            var ffbMin = CalculateMin(_ffbLatencies);

            var displayAvg = CalculateAverage(_displayLatencies);
            var displayMax = CalculateMax(_displayLatencies);
            var displayMin = CalculateMin(_displayLatencies);

            // Time since the previous GetReport or Reset; the rates below are updates per second
            // over this span.
            var elapsed = DateTime.Now - _lastReport;
            // Guards against division by zero when no time has passed; the rate is then 0.
            var ffbHz = elapsed.TotalSeconds > 0 ? _ffbUpdates / elapsed.TotalSeconds : 0;
            var displayHz = elapsed.TotalSeconds > 0 ? _displayUpdates / elapsed.TotalSeconds : 0;

            // Reset counters
            _ffbUpdates = 0;
            _displayUpdates = 0;
            _lastReport = DateTime.Now;

            return $"Performance Report:\n" +
                         $"  FFB: {ffbHz:F1} Hz | Latency: Avg={ffbAvg:F2}ms, Min={ffbMin:F2}ms, Max={ffbMax:F2}ms\n" +
                         $"  Display: {displayHz:F1} Hz | Latency: Avg={displayAvg:F2}ms, Min={displayMin:F2}ms, Max={displayMax:F2}ms\n" +
                         $"  Uptime: {_uptimeTimer.Elapsed}";
        }

        /// <summary>
        /// Gets a compact performance summary for status display.
        /// </summary>
        public static string GetCompactStats()
        {
            // Unlike GetReport, this resets nothing, so it can be polled freely.
            var ffbAvg = CalculateAverage(_ffbLatencies);
            var displayAvg = CalculateAverage(_displayLatencies);
            return $"FFB: {ffbAvg:F1}ms | Display: {displayAvg:F1}ms";
        }

        /// <summary>
        /// Resets all counters and measurements.
        /// </summary>
        public static void Reset()
        {
            // Drains each queue one item at a time because TryDequeue is the only removal used
            // here.
            while (_ffbLatencies.TryDequeue(out _)) { }
            while (_displayLatencies.TryDequeue(out _)) { }
            _ffbUpdates = 0;
            _displayUpdates = 0;
            _lastReport = DateTime.Now;
        }

        /// <summary>
        /// An empty window gives 0, which looks the same as a real average of zero.
        /// </summary>
        private static double CalculateAverage(ConcurrentQueue<double> queue)
        {
            if (queue.IsEmpty)
                return 0;

            // Take snapshot array for LINQ operations
            var snapshot = queue.ToArray();
            if (snapshot.Length == 0)
                return 0;

            return snapshot.Average();
        }

        /// <summary>
        /// Same snapshot and empty-window rules as CalculateAverage, returning the largest sample.
        /// </summary>
        private static double CalculateMax(ConcurrentQueue<double> queue)
        {
            if (queue.IsEmpty)
                return 0;

            var snapshot = queue.ToArray();
            if (snapshot.Length == 0)
                return 0;

            return snapshot.Max();
        }

        /// <summary>
        /// Same snapshot and empty-window rules as CalculateAverage, returning the smallest sample.
        /// </summary>
        private static double CalculateMin(ConcurrentQueue<double> queue)
        {
            if (queue.IsEmpty)
                return 0;

            var snapshot = queue.ToArray();
            if (snapshot.Length == 0)
                return 0;

            return snapshot.Min();
        }
    }
}
