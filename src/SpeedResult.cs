/*
 * Holds one speed measurement: down, up, latency and bytes.
 */
namespace Seltaro {
    internal class SpeedResult {
        public double Down, Up, Latency;
        public long Bytes;
    }
}
