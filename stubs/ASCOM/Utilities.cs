// Stand-in for the ASCOM Platform (a host, not rebuilt): Util's conversions and the driver profile store,
// kept in the user's registry (under Mono: ~/.mono/registry).
using ASCOM.Utilities.Exceptions;
using Microsoft.Win32;
using System;

namespace ASCOM.Utilities
{
    public class Util : IDisposable
    {
        public string DegreesToDMS(double degrees, string degDelim, string minDelim, string secDelim)
        {
            return Sexagesimal(degrees, degDelim, minDelim, secDelim);
        }

        public string DegreesToHMS(double degrees, string hrsDelim, string minDelim, string secDelim)
        {
            return Sexagesimal(degrees / 15.0, hrsDelim, minDelim, secDelim);
        }

        public string HoursToHMS(double hours, string hrsDelim, string minDelim, string secDelim)
        {
            return Sexagesimal(hours, hrsDelim, minDelim, secDelim);
        }

        private static string Sexagesimal(double value, string delim1, string delim2, string delim3)
        {
            long sec = (long)Math.Round(Math.Abs(value) * 3600.0);
            return string.Format("{0}{1:00}{2}{3:00}{4}{5:00}{6}", value < 0 ? "-" : "", sec / 3600, delim1, sec / 60 % 60, delim2, sec % 60, delim3);
        }

        public double DateUTCToJulian(DateTime date)
        {
            return date.ToOADate() + 2415018.5;     // OLE date 0 is 1899-12-30 00:00
        }

        // hours to add to local time to get UTC
        public double TimeZoneOffset
        {
            get { return -TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours; }
        }

        public void Dispose() { }
    }

    public class Profile : IDisposable
    {
        /// <summary>
        /// DeviceType starts empty in this stub, so KeyName throws until it is set; the ASCOM
        /// Profile defaults it to Telescope.
        /// </summary>
        public string DeviceType { get; set; } = "";

        private string KeyName(string driverId)
        {
            if (DeviceType.Length == 0)
                throw new HelperException("Profile.DeviceType is not set");
            return @"Software\ASCOM\" + DeviceType + @" Drivers\" + driverId;
        }

        public string GetValue(string driverId, string name, string subKey, string defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyName(driverId) + (subKey.Length > 0 ? @"\" + subKey : "")))
            {
                // A missing value just returns the default here, whereas the ASCOM Profile also
                // writes that default into the profile.
                return key == null ? defaultValue : (string)key.GetValue(name, defaultValue);
            }
        }

        public void WriteValue(string driverId, string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName(driverId)))
            {
                key.SetValue(name, value);
            }
        }

        public void Register(string driverId, string description)
        {
            WriteValue(driverId, "", description);
        }

        public void Unregister(string driverId)
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyName(driverId), false);
        }

        public void Dispose() { }
    }
}
