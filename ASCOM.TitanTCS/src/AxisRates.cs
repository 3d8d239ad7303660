/*
 * Builds the rate lists a telescope driver reports through the ASCOM rate interfaces. AxisRates
 * gives one range from zero to a per-axis top speed read from pubvar.info, or no range at all for
 * any other axis. TrackingRates gives a fixed list of four drive rates. Both indexers are 1-based,
 * while their enumerators walk the arrays from the first element.
 */
using ASCOM.DeviceInterface;
using System.Collections;

namespace ASCOM.TitanTCS
{
    /// <summary>
    /// A range of axis rates, in degrees per second.
    /// </summary>
    public class Rate : IRate
    {
        /// <summary>
        /// Stores the bounds as given; nothing checks that minimum is not above maximum.
        /// </summary>
        public Rate(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public double Minimum { get; set; }
        public double Maximum { get; set; }

        public void Dispose() { }
    }

    /// <summary>
    /// Rates an axis moves at (1-based) : from 0 to the mount's highest speed; none for the tertiary.
    /// </summary>
    public class AxisRates : IAxisRates
    {
        private readonly IRate[] rates;

        public AxisRates(TelescopeAxes axis)
        {
            // Only the primary and secondary axes get a range. The tertiary axis, or any other
            // value, falls to default with an empty array, so Count is 0.
            switch (axis)
            {
                case TelescopeAxes.axisPrimary:
                    rates = new IRate[] { new Rate(0.0, pubvar.info.MaxDegSpeedRA()) };
                    break;
                case TelescopeAxes.axisSecondary:
                    rates = new IRate[] { new Rate(0.0, pubvar.info.MaxDegSpeedDEC()) };
                    break;
                default:
                    rates = new IRate[0];
                    break;
            }
        }

        public int Count
        {
            get { return rates.Length; }
        }

        public IRate this[int index]
        {
            // 1-based: index 1 returns rates[0], while index 0 or Count+1 throws
            // IndexOutOfRangeException.
            get { return rates[index - 1]; }
        }

        public IEnumerator GetEnumerator()
        {
            return rates.GetEnumerator();
        }

        public void Dispose() { }
    }

    /// <summary>
    /// Tracking rates (1-based) : the four the TrackingRate setter sends.
    /// </summary>
    public class TrackingRates : ITrackingRates
    {
        private readonly DriveRates[] rates = { DriveRates.driveSidereal, DriveRates.driveSolar, DriveRates.driveLunar, DriveRates.driveKing };

        public int Count
        {
            get { return rates.Length; }
        }

        public DriveRates this[int index]
        {
            // Same 1-based rule: index 4 gives driveKing.
            get { return rates[index - 1]; }
        }

        public IEnumerator GetEnumerator()
        {
            return rates.GetEnumerator();
        }

        public void Dispose() { }
    }
}
