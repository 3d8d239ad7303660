// Stand-in for the ASCOM Platform (a host, not rebuilt): the telescope interface and the types it uses.
using System;
using System.Collections;

namespace ASCOM.DeviceInterface
{
    public enum PierSide { pierUnknown = -1, pierEast = 0, pierWest = 1 }

    public enum AlignmentModes { algAltAz, algPolar, algGermanPolar }

    public enum TelescopeAxes { axisPrimary, axisSecondary, axisTertiary }

    public enum GuideDirections { guideNorth, guideSouth, guideEast, guideWest }

    public enum DriveRates { driveSidereal, driveLunar, driveSolar, driveKing }

    public enum EquatorialCoordinateType { equOther, equTopocentric, equJ2000, equJ2050, equB1950 }

    public interface IRate : IDisposable
    {
        double Minimum { get; set; }
        double Maximum { get; set; }
    }

    public interface IAxisRates : IDisposable
    {
        int Count { get; }
        IRate this[int index] { get; }
        IEnumerator GetEnumerator();
    }

    public interface ITrackingRates : IDisposable
    {
        int Count { get; }
        DriveRates this[int index] { get; }
        IEnumerator GetEnumerator();
    }

    public interface ITelescopeV3 : IDisposable
    {
        void SetupDialog();
        ArrayList SupportedActions { get; }
        string Action(string actionName, string actionParameters);
        void CommandBlind(string command, bool raw);
        bool CommandBool(string command, bool raw);
        string CommandString(string command, bool raw);
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
        void AbortSlew();
        AlignmentModes AlignmentMode { get; }
        double Altitude { get; }
        double ApertureArea { get; }
        double ApertureDiameter { get; }
        bool AtHome { get; }
        bool AtPark { get; }
        IAxisRates AxisRates(TelescopeAxes Axis);
        double Azimuth { get; }
        bool CanFindHome { get; }
        bool CanMoveAxis(TelescopeAxes Axis);
        bool CanPark { get; }
        bool CanPulseGuide { get; }
        bool CanSetDeclinationRate { get; }
        bool CanSetGuideRates { get; }
        bool CanSetPark { get; }
        bool CanSetPierSide { get; }
        bool CanSetRightAscensionRate { get; }
        bool CanSetTracking { get; }
        bool CanSlew { get; }
        bool CanSlewAltAz { get; }
        bool CanSlewAltAzAsync { get; }
        bool CanSlewAsync { get; }
        bool CanSync { get; }
        bool CanSyncAltAz { get; }
        bool CanUnpark { get; }
        double Declination { get; }
        double DeclinationRate { get; set; }
        PierSide DestinationSideOfPier(double RightAscension, double Declination);
        bool DoesRefraction { get; set; }
        EquatorialCoordinateType EquatorialSystem { get; }
        void FindHome();
        double FocalLength { get; }
        double GuideRateDeclination { get; set; }
        double GuideRateRightAscension { get; set; }
        bool IsPulseGuiding { get; }
        void MoveAxis(TelescopeAxes Axis, double Rate);
        void Park();
        void PulseGuide(GuideDirections Direction, int Duration);
        double RightAscension { get; }
        double RightAscensionRate { get; set; }
        void SetPark();
        PierSide SideOfPier { get; set; }
        double SiderealTime { get; }
        double SiteElevation { get; set; }
        double SiteLatitude { get; set; }
        double SiteLongitude { get; set; }
        short SlewSettleTime { get; set; }
        void SlewToAltAz(double Azimuth, double Altitude);
        void SlewToAltAzAsync(double Azimuth, double Altitude);
        void SlewToCoordinates(double RightAscension, double Declination);
        void SlewToCoordinatesAsync(double RightAscension, double Declination);
        void SlewToTarget();
        void SlewToTargetAsync();
        bool Slewing { get; }
        void SyncToAltAz(double Azimuth, double Altitude);
        void SyncToCoordinates(double RightAscension, double Declination);
        void SyncToTarget();
        double TargetDeclination { get; set; }
        double TargetRightAscension { get; set; }
        bool Tracking { get; set; }
        DriveRates TrackingRate { get; set; }
        ITrackingRates TrackingRates { get; }
        DateTime UTCDate { get; set; }
        void Unpark();
    }
}
