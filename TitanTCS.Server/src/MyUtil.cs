using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace ASCOM.TitanTCS
{
    public static class MyUtil
    {
        /// <summary>
        /// hex field of a status frame, as "1A2B" or "-1A2B"
        /// </summary>
        public static long Hex2Long(string hex)
        {
            if (hex.StartsWith("-"))
                return -Convert.ToInt64(hex.Substring(1), 16);
            return Convert.ToInt64(hex, 16);
        }

        /// <summary>
        /// decimal field of a status frame, as "1.000" or "-0.5"
        /// </summary>
        public static double Str2Double(string str)
        {
            return double.Parse(str, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// mount reply as "+37:58:22", "-37*58:22" or "00:17:04" => seconds
        /// </summary>
        private static double Sexagesimal2Sec(string str, ref bool success)
        {
            Match m = Regex.Match(str, @"^\s*([+-]?)(\d+)\D(\d+)\D(\d+(?:\.\d+)?)\s*$");
            success = m.Success;
            if (!success)
                return 0;

            double sec = int.Parse(m.Groups[2].Value) * 3600.0 + int.Parse(m.Groups[3].Value) * 60.0 + double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
            return m.Groups[1].Value == "-" ? -sec : sec;
        }

        public static double GetDecVal_DMS(string str, ref bool success)
        {
            return Sexagesimal2Sec(str, ref success);
        }

        public static double GetRaVal_HMS(string str, ref bool success)
        {
            return Sexagesimal2Sec(str, ref success);
        }

        public static int GetDegreeFromString(string str, ref bool success)
        {
            return (int)Math.Round(Sexagesimal2Sec(str, ref success));
        }

        /// <summary>
        /// connection settings are usable : a valid IP address in Wi-Fi mode, a port name otherwise;
        /// speed is "Default" or a number.
        /// </summary>
        public static bool CheckConfig(bool isWifi, string ipAddr, string comPort, string comPortSpeed, out int speed)
        {
            speed = 115200;
            if (comPortSpeed != "Default" && !int.TryParse(comPortSpeed, out speed))
                return false;

            IPAddress address;
            if (isWifi)
                return ipAddr.Split('.').Length == 4 && IPAddress.TryParse(ipAddr, out address);
            return comPort.Length > 0;
        }

        public static LogType LogTypeFromString(string str)
        {
            LogType type;
            return Enum.TryParse(str, true, out type) ? type : LogType.ALL;
        }
    }
}
