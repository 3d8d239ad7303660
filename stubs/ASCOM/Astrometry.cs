// Stand-in for the ASCOM Platform (a host, not rebuilt): sidereal time and the apparent-to-horizon
// transform, from the clock now, without refraction.
using ASCOM.Astrometry.NOVAS;
using ASCOM.Utilities;
using System;

namespace ASCOM.Astrometry
{
    public enum GstType { GreenwichMeanSiderealTime, GreenwichApparentSiderealTime }

    public enum Method { CIOBased, EquinoxBased }

    public enum Accuracy { Full, Reduced }
}

namespace ASCOM.Astrometry.NOVAS
{
    public class NOVAS31 : IDisposable
    {
        // Greenwich sidereal time in hours for the UT1 Julian date jdHigh + jdLow
        public short SiderealTime(double jdHigh, double jdLow, double deltaT, GstType gstType, Method method, Accuracy accuracy, ref double gst)
        {
            // deltaT, method and accuracy are ignored in this stub, and only jdHigh + jdLow is
            // used. The ASCOM NOVAS31 takes all of them into its computation.
            double d = jdHigh + jdLow - 2451545.0;
            gst = 18.697374558 + 24.06570982441908 * d;
            if (gstType == GstType.GreenwichApparentSiderealTime)
            {
                // equation of the equinoxes
                double r = Math.PI / 180.0;
                double omega = (125.04 - 0.052954 * d) * r, sunLongitude = (280.47 + 0.98565 * d) * r, obliquity = (23.4393 - 0.0000004 * d) * r;
                gst += (-0.000319 * Math.Sin(omega) - 0.000024 * Math.Sin(2 * sunLongitude)) * Math.Cos(obliquity);
            }
            gst %= 24.0;
            if (gst < 0)
                gst += 24.0;
            return 0;
        }

        // TT - UT1 in seconds
        public double DeltaT(double jd)
        {
            double t = (jd - 2451545.0) / 365.25;
            return 62.92 + 0.32217 * t + 0.005589 * t * t;
        }

        public void Dispose() { }
    }
}

namespace ASCOM.Astrometry.Transform
{
    public class Transform : IDisposable
    {
        private double ra, dec;

        public double SiteLatitude { get; set; }
        public double SiteLongitude { get; set; }     // east positive
        public double SiteElevation { get; set; }
        public double SiteTemperature { get; set; }

        public void SetApparent(double ra, double dec)
        {
            this.ra = ra;
            this.dec = dec;
        }

        public double ElevationTopocentric
        {
            get { return Horizon(true); }
        }

        public double AzimuthTopocentric
        {
            get { return Horizon(false); }
        }

        /// <summary>
        /// SiteElevation and SiteTemperature are stored but never used here, whereas the ASCOM
        /// Transform uses the site elevation in its topocentric reduction.
        /// </summary>
        private double Horizon(bool elevation)
        {
            double gst = 0;
            using (var novas = new NOVAS31())
                novas.SiderealTime(new Util().DateUTCToJulian(DateTime.UtcNow), 0, 0, GstType.GreenwichApparentSiderealTime, Method.EquinoxBased, Accuracy.Reduced, ref gst);
            double r = Math.PI / 180.0;
            double h = (gst * 15 + SiteLongitude - ra * 15) * r, d = dec * r, p = SiteLatitude * r;
            if (elevation)
                return Math.Asin(Math.Sin(p) * Math.Sin(d) + Math.Cos(p) * Math.Cos(d) * Math.Cos(h)) / r;
            double az = Math.Atan2(-Math.Cos(d) * Math.Sin(h), Math.Sin(d) * Math.Cos(p) - Math.Cos(d) * Math.Cos(h) * Math.Sin(p)) / r;
            return az < 0 ? az + 360 : az;
        }

        public void Dispose() { }
    }
}

namespace ASCOM.Astrometry.AstroUtils
{
    public class AstroUtils : IDisposable
    {
        public void Dispose() { }
    }
}
