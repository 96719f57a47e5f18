/*
 * A mutable sample of one process in public fields: identity, memory in megabytes, CPU time with
 * its Timestamp, owner, signer, window title, flags and CpuUsage.
 */
namespace SybeTix.Models
{
    internal class ProcessSnapshot
    {
        public int Id;
        public string Name;
        public string Path;
        public double MemoryMB;
        public DateTime Timestamp;
        public TimeSpan CpuTime;
        public string User;
        public string Signer;
        public DateTime? StartTime;
        public string WindowTitle;
        public bool IsSystem;
        public bool IsElevated;
        public double CpuUsage; // CPU real en %
    }
}
