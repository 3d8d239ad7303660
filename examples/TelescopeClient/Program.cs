// Example host: does with the driver what an astronomy program does, and no more.
//   TelescopeClient.exe setup            the driver's setup dialog (choose Wi-Fi and the mount's IP address)
//   TelescopeClient.exe [RA hours] [Dec degrees]
//                                        connects, shows the mount, slews there, syncs, parks, unparks, disconnects
using System;
using System.Globalization;
using System.Threading;
using ASCOM.DeviceInterface;
using ASCOM.TitanTCS;

namespace TelescopeClient
{
    static class Program
    {
        /// <summary>
        /// Main runs on a single-threaded apartment because SetupDialog shows a Windows Forms
        /// dialog.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            ITelescopeV3 scope = new Telescope();
            if (args.Length > 0 && args[0] == "setup")
            {
                scope.SetupDialog();
                return;
            }
            // RA and Dec are read only when two or more arguments are given; otherwise 5.5 h and
            // 20 degrees are used. Invariant culture makes "5.5" parse the same under
            // decimal-comma locales, and text that is no number throws FormatException.
            double ra = args.Length > 1 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 5.5;
            double dec = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 20.0;

            scope.Connected = true;
            // A failed connect shows up as Connected reading false after the set, not as an
            // exception, so it has to be read back.
            if (!scope.Connected)
            {
                Console.WriteLine("Not connected: is the server running, and does the setup point at the mount?");
                return;
            }
            Thread.Sleep(1000);
            Show(scope, "connected");

            scope.SlewToCoordinates(ra, dec);
            // Polls every 250 ms with no time limit.
            while (scope.Slewing)
                Thread.Sleep(250);
            Show(scope, "slewed");
            scope.SyncToCoordinates(ra, dec);

            scope.Park();
            // Waits at most 40 x 250 ms = 10 s, then shows whatever state the mount is in.
            for (int i = 0; i < 40 && !scope.AtPark; i++)
                Thread.Sleep(250);
            Show(scope, "park");
            scope.Unpark();
            for (int i = 0; i < 40 && scope.AtPark; i++)
                Thread.Sleep(250);
            Show(scope, "unpark");

            scope.Connected = false;
            scope.Dispose();
        }

        static void Show(ITelescopeV3 scope, string step)
        {
            // {0,-9} pads the step name to 9 characters so the readouts line up in columns; every
            // value is read from the driver at that moment.
            Console.WriteLine("{0,-9} RA {1:0.0000} h  Dec {2:0.000}  Alt {3:0.0}  Az {4:0.0}  {5}  LST {6:0.000}  site {7:0.00} {8:0.00}  tracking {9}  at park {10}",
                step, scope.RightAscension, scope.Declination, scope.Altitude, scope.Azimuth, scope.SideOfPier,
                scope.SiderealTime, scope.SiteLatitude, scope.SiteLongitude, scope.Tracking, scope.AtPark);
        }
    }
}
