using ASCOM.Astrometry;
using ASCOM.Astrometry.NOVAS;
using ASCOM.Utilities;
using System;

namespace ASCOM.TitanTCS
{
    public static class Coord
    {
        /// <summary>
        /// local mean sidereal time now, in hours. longitude in degrees as the mount gives it (west positive)
        /// </summary>
        public static double LMST(double longitude)
        {
            double gmst = 0;
            using (var novas = new NOVAS31())
            {
                double jd = new Util().DateUTCToJulian(DateTime.UtcNow);
                novas.SiderealTime(jd, 0.0, novas.DeltaT(jd), GstType.GreenwichMeanSiderealTime, Method.EquinoxBased, Accuracy.Reduced, ref gmst);
            }
            double lst = (gmst - longitude / 15.0) % 24.0;
            return lst < 0 ? lst + 24.0 : lst;
        }

        /// <summary>
        /// local hour angle in hours, from -12 to 12
        /// </summary>
        public static double RA2LHA(double ra, double lst)
        {
            double ha = (lst - ra) % 24.0;
            if (ha < -12.0)
                ha += 24.0;
            else if (ha >= 12.0)
                ha -= 24.0;
            return ha;
        }
    }
}
