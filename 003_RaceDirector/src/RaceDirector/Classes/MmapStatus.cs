namespace RaceDirector.Classes
{
    /// <summary>
    /// Status information for memory-mapped file
    /// </summary>
    public class MmapStatus
    {
        /// <summary>
        /// Whether the memory-mapped file is active
        /// </summary>
        public bool Active { get; set; }
        
        /// <summary>
        /// Current state
        /// </summary>
        public string State { get; set; }
        
        /// <summary>
        /// Memory-mapped file name
        /// </summary>
        public string MemoryName { get; set; }
        
        /// <summary>
        /// Number of slots being used
        /// </summary>
        public int SlotCount { get; set; }
        
        /// <summary>
        /// Parameters being written to memory
        /// </summary>
        public string[] Parameters { get; set; }
        
        /// <summary>
        /// When the memory-mapped file was started
        /// </summary>
        public string StartedAt { get; set; }
        
        /// <summary>
        /// Packets processed per second
        /// </summary>
        public double PacketsPerSecond { get; set; }
        
        /// <summary>
        /// Average processing latency in microseconds
        /// </summary>
        public double AverageLatencyUs { get; set; }
    }
}
