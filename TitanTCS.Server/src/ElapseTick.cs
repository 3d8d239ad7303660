using System.Diagnostics;

namespace ASCOM.TitanTCS
{
    /// <summary>
    /// ms : milliseconds since it was made, ms2 : since ms2 was last read.
    /// </summary>
    public class ElapseTick
    {
        private readonly Stopwatch watch = Stopwatch.StartNew();
        private long last = 0;

        public long ms
        {
            get { return watch.ElapsedMilliseconds; }
        }

        public long ms2
        {
            get
            {
                long now = watch.ElapsedMilliseconds;
                long elapsed = now - last;
                last = now;
                return elapsed;
            }
        }
    }
}
