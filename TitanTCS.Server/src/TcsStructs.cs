using ASCOM.DeviceInterface;

namespace ASCOM.TitanTCS
{
    /// <summary>
    /// Site, as the mount gives it. (value fields only : TcsInfo is written into a memory map)
    /// </summary>
    public struct ObservatoryInfo
    {
        public int Longitude;       // seconds of degree, west positive
        public int Latitude;        // seconds of degree
        public double TimeZone;     // hours

        public void Init()
        {
            this = new ObservatoryInfo();
        }
    }

    /// <summary>
    /// Position and state of the mount, from its status frames.
    /// </summary>
    public struct MountInfo
    {
        public double RA, DEC;                  // hours, degrees
        public double oRA, oDEC, oHA, HA;       // from the axis steps
        public long PrimaryStep, SecondaryStep;
        public int Primary2Step;
        public int MountType;                   // 0 German, 1 alt-az, 2,3 fork
        public bool FlippedFlag;
        public PierSide pierSide;
        public long TargetRaSec, TargetDecSec;
        public long IdleTimer, SleepTimer;
        public double GuideRate;
        public double SpeedRA, SpeedDEC;        // sidereal multiples
        public int TrackingStop, Parking, Sync, PEC, TrackingRate, MeridianFlip;

        public void Init()
        {
            this = new MountInfo();
            pierSide = PierSide.pierUnknown;
        }
    }

    /// <summary>
    /// Axis steps and speeds, from the config frame.
    /// </summary>
    public struct MountConfig
    {
        public long TotStepPrimary, TotStepSecondary;
        public long MaxSpeedRA, MaxSpeedDEC;    // sidereal multiples

        public void Init()
        {
            this = new MountConfig();
        }
    }
}
