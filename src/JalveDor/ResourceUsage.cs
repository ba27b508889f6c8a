/*
 * One resource sample of the local node: when it was taken (Unix time in milliseconds), the
 * process's CPU share in percent, and its memory and the node database's size in bytes.
 */
namespace JalveDor
{
    public class ResourceUsage
    {
        public long ts { get; set; }
        public double cpu { get; set; }
        public long memory { get; set; }
        public long storage { get; set; }
    }
}
