/*
 * Implements an ASCOM ITelescopeV3 telescope driver that is registered for COM and drives the
 * mount through a companion server process. Connection settings live in static fields, loaded from
 * and saved to the ASCOM Profile store. Connecting starts the server process if it is not running,
 * opens a ClientConnection to a network address or serial port, and opens a ShareMem under the
 * same name. Most status properties read a mount snapshot into pubvar.info through share.Read and
 * fall back to defaults or serial queries when that fails. Commands go out through SendCommand,
 * and motion calls are refused while the snapshot reports parking code 99.
 */
using ASCOM;
using ASCOM.Astrometry;
using ASCOM.Astrometry.AstroUtils;
using ASCOM.Astrometry.NOVAS;
using ASCOM.Astrometry.Transform;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using ASCOM.Utilities.Exceptions;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ASCOM.TitanTCS
{
    //
    // Your driver's DeviceID is ASCOM.TitanTCS.Telescope
    //

    [Guid("48a57e36-1a9c-41bd-81f1-89b810e08559")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Telescope : ITelescopeV3
    {
        /// <summary>
        /// Profile entries are stored under this driver ID, and RegUnregASCOM registers the driver
        /// with it. The static settings below are shared by every Telescope instance in the
        /// process, so a ReadProfile in one instance changes them for all of them.
        /// </summary>
        internal static string driverID = "ASCOM.TitanTCS.Telescope";
        private static string driverDescription = "DRANEVIO TitanTCS";
        public static bool isWifi = false;
        /// <summary>
        /// Serial port name, used when isWifi is false. It is read from the profile and passed with
        /// the resolved speed to both serial.Open and share.Open.
        /// </summary>
        public static string comPort = "COM1";
        /// <summary>
        /// Handed to MyUtil.CheckConfig, which returns the numeric serial speed through its out
        /// parameter. ReadProfile and WriteProfile never touch this field, so it keeps its initial
        /// value.
        /// </summary>
        public static string comPortSpeed = "Default";
        /// <summary>
        /// Enables automatic reopening of a dropped serial link. CheckReconnect also needs
        /// bReconnect, which only a successful serial-mode connect sets.
        /// </summary>
        public static bool comReconnect = false;
        /// <summary>
        /// Address used in network mode, both for serial.Open (with speed 0) and for share.Open.
        /// </summary>
        public static string ipAddr = "192.168.4.1";
        public static LogType logType = LogType.ALL;
        public static bool useConsole = false;

        private const string appName = "TitanTCS";
        private const string isWifi_ProfileName = "Network Type";
        private const string comPort_ProfileName = "COM Port";
        private const string ipAddr_ProfileName = "IP_Addr";
        private const string Reconnect_ProfileName = "Reconnect";
        private const string logType_ProfileName = "Log Type";
        private const string useConsole_ProfileName = "Console";

        /// <summary>
        /// The two rate fields only hold what clients set and echo it back on get. No member of
        /// this class sends them to the mount.
        /// </summary>
        private static double _DeclinationRate = 0.0;
        private static double _RightAscensionRate = 0.0;
        private static double _TargetRightAscension = 0.0;
        private static double _TargetDeclination = 0.0;
        private static double _TargetAzimuth = 0.0;
        private static double _TargetAltitude = 0.0;
        /// <summary>
        /// Cached tracking state, returned by Tracking when the snapshot shows neither fast axis
        /// speeds nor a tracking stop, or when share.Read fails. It starts as true.
        /// </summary>
        private static bool _Tracking = true;
        /// <summary>
        /// Site elevation in metres. It is used only as the Transform site elevation in Altitude
        /// and Azimuth and is never sent to the mount.
        /// </summary>
        private static double _Elevation = 0;
        /// <summary>
        /// End times of the latest pulse on each axis. IsPulseGuiding reports true until
        /// DateTime.Now passes either one, so starting them at load time makes it report false at
        /// startup.
        /// </summary>
        private static DateTime _PulseGuidingStopRa = DateTime.Now;
        private static DateTime _PulseGuidingStopDec = DateTime.Now;
        /// <summary>
        /// Settle time in seconds. The setter always throws, so the value stays 3 and Slewing uses
        /// it for both of its hold-over windows.
        /// </summary>
        private static Int16 _SlewSettleTime = 3;
        /// <summary>
        /// Static fields initialize in textual order, so _SlewSettleTime is already 3 here.
        /// Starting the timestamp 3 seconds in the past means Slewing does not report a phantom
        /// slew right after load: the window ends at load time.
        /// </summary>
        private static DateTime _LastSlewSentTime = DateTime.Now - TimeSpan.FromSeconds(_SlewSettleTime);
        /// <summary>
        /// Time Slewing last saw fast axis speeds. It starts equal to the send time, so it is also
        /// outside the settle window at load.
        /// </summary>
        private static DateTime _LastSlewTime = _LastSlewSentTime;

        ASCOM.Utilities.Util utilities;
        ASCOM.Astrometry.AstroUtils.AstroUtils astroUtilities;
        /// <summary>
        /// Carries every command and the fallback RA/Dec queries. Its connection state is the
        /// single source of _IsConnected.
        /// </summary>
        ClientConnection serial;
        internal FileLogger fl;
        /// <summary>
        /// True only while the Connected setter is opening the link. CheckReconnect refuses while
        /// it is set, so a failing open cannot trigger a nested reconnect.
        /// </summary>
        bool bConnecting = false;
        /// <summary>
        /// Set after a successful serial-mode open and cleared on a deliberate disconnect. Network
        /// mode never sets it, so automatic reconnects only apply to the serial link.
        /// </summary>
        bool bReconnect = false;

        /// <summary>
        /// Source of the mount snapshot that most getters copy into pubvar.info. It is opened under
        /// the same port or address name as serial.
        /// </summary>
        private ShareMem share;

        //
        // Constructor - Must be public for COM registration!
        //
        public Telescope()
        {
            // The logger has to exist before ReadProfile, because ReadProfile writes to it before
            // reading any values. It starts with the compiled-in defaults, and the calls below
            // reinitialize it with the stored settings.
            fl = new FileLogger(appName, logType, useConsole);

            // Loads the stored connection and logging settings into the static fields. The second
            // Init call below then applies the loaded log type and console flag.
            ReadProfile();
            fl.Init(appName, logType, useConsole);
            fl.WriteLine(LogType.DEBUG, "Telescope::Telescope()");

            utilities = new ASCOM.Utilities.Util();
            astroUtilities = new ASCOM.Astrometry.AstroUtils.AstroUtils();
            serial = new ClientConnection(fl);

            share = new ShareMem(fl);

            // Prepares the shared pubvar state before any property calls share.Read with
            // pubvar.info.
            pubvar.init();
        }

        /// <summary>
        /// Returns true only when a process named TitanTCS.Server is already running. When it has
        /// to start the server, the method returns false on both success and failure, and the
        /// Connected setter ignores the result either way.
        /// </summary>
        bool LaunchServerApp()
        {
            fl.WriteLine(LogType.DEBUG, "Telescope::LaunchServerApp()");

            //서버가 실행되어있는지 확인한다.
            Process[] processes = Process.GetProcessesByName("TitanTCS.Server");
            if (processes.Length > 0)
            {
                fl.WriteLine(LogType.TRACE, " => Good! Server is already running.");
                return true;
            }
            else
            {
                //소프트웨어를 실행하네.
                string path = (Environment.Is64BitOperatingSystem ? Environment.GetEnvironmentVariable("ProgramFiles(x86)") : Environment.GetEnvironmentVariable("ProgramFiles")) + @"\Common Files";
                // On a 64-bit OS the base folder is the ProgramFiles(x86) variable, otherwise
                // ProgramFiles. With "\Common Files" and the parts below appended, this yields the
                // folder ...\Common Files\ASCOM\telescope plus the server executable name.
                path += @"\ASCOM\telescope";
                path += @"\TitanTCS.Server.exe";

                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.CreateNoWindow = false;
                processStartInfo.UseShellExecute = true;
                processStartInfo.FileName = path;
                processStartInfo.WindowStyle = ProcessWindowStyle.Normal;
                // Passes the current log level and console flag to the server. For example, the
                // defaults produce "ascom ALL False", since bool.ToString yields "False".
                processStartInfo.Arguments = "ascom " + logType.ToString() + " " + useConsole.ToString();
                fl.WriteLine(LogType.TRACE, " => Run : {0} {1}", path, processStartInfo.Arguments);
                try
                {
                    // Disposing the Process object only releases this driver's handle to it; the
                    // launched server keeps running.
                    using (Process exeProcess = Process.Start(processStartInfo))
                    {
                        fl.WriteLine(LogType.TRACE, " => Good, Started!");
                    }
                }
                catch (Exception e)
                {
                    // A launch failure is only logged. Connecting still goes ahead and tries to
                    // open the link.
                    fl.WriteLine(LogType.TRACE, "Fail : Server Launching Error = {0}", e.ToString());
                    return false;
                }

                return false;
            }
        }

        //
        // PUBLIC COM INTERFACE ITelescopeV3 IMPLEMENTATION
        //

        #region Common properties and methods.

        /// <summary>
        /// Displays the Setup Dialog form.
        /// If the user clicks the OK button to dismiss the form, then
        /// the new settings are saved.
        /// THIS IS THE ONLY PLACE WHERE SHOWING USER INTERFACE IS ALLOWED!
        /// </summary>
        public void SetupDialog()
        {
            // Reloads the stored settings into the static fields before the form opens, so changes
            // saved by another instance are visible.
            ReadProfile();
            fl.WriteLine(LogType.DEBUG, "Telescope::SetupDialog()");

            // While connected, the form is opened read-only so the port or address cannot change
            // under an open link.
            bool cur_connected = _IsConnected;

            if (cur_connected)
            {
                System.Windows.Forms.MessageBox.Show("Already connected, just press OK");
            }

            using (SetupDialogForm F = new SetupDialogForm(fl))
            {
                F.ReadOnly = cur_connected;
                var result = F.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    // Persists whatever the static settings hold when the form closes with OK.
                    // Cancel leaves the profile untouched.
                    WriteProfile(); // Persist device configuration values to the ASCOM Profile store
                }
            }
        }

        public ArrayList SupportedActions
        {
            get
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::SupportedActions Get => Returning empty arraylist");
                // A new empty list is returned on each call, which tells clients there are no
                // custom actions. Action therefore rejects every name.
                return new ArrayList();
            }
        }

        public string Action(string actionName, string actionParameters)
        {
            fl.WriteLine(LogType.VERBOSE, "Telescope::Action({0}, {1})", actionName, actionParameters);
            fl.WriteLine(LogType.TRACE, " => Action {0}, parameters {1} not implemented", actionName, actionParameters);
            throw new ActionNotImplementedException("Action " + actionName + " is not implemented by this driver");
        }

        public void CommandBlind(string command, bool raw)
        {
            fl.WriteLine(LogType.VERBOSE, "Telescope::CommandBlind({0}, {1})", command, raw.ToString());

            // When disconnected, NotConnectedException is thrown here. When connected, the
            // CommandString call throws MethodNotImplementedException, so that is the exception
            // the caller sees.
            CheckConnected("CommandBlind");
            CommandString(command, raw);

            throw new ASCOM.MethodNotImplementedException("CommandBlind");
        }

        public bool CommandBool(string command, bool raw)
        {
            fl.WriteLine(LogType.VERBOSE, "Telescope::CommandBool({0}, {1})", command, raw.ToString());

            // Same sequence as CommandBlind: a connection check, then the exception thrown by
            // CommandString.
            CheckConnected("CommandBool");
            CommandString(command, raw);

            throw new ASCOM.MethodNotImplementedException("CommandBool");
        }

        public string CommandString(string command, bool raw)
        {
            fl.WriteLine(LogType.VERBOSE, "Telescope::CommandString({0}, {1})", command, raw.ToString());

            // Only the connection check runs before the not-implemented exception, so raw commands
            // cannot pass through this interface.
            CheckConnected("CommandString");
            throw new ASCOM.MethodNotImplementedException("CommandString");
        }

        public void Dispose()
        {
            fl.WriteLine(LogType.DEBUG, "Telescope::Dispose()");

            // Clean up the util objects
            utilities.Dispose();
            // The ASCOM helper objects are released first. Then the serial link and the shared
            // memory are closed, and serial is cleared.
            utilities = null;
            astroUtilities.Dispose();
            astroUtilities = null;
            serial.Close();
            share.Close();
            serial = null;
        }

        public bool Connected
        {
            get
            {
                // Connection state always comes from the serial client, not from a cached flag.
                bool bConnected = _IsConnected;

                fl.WriteLine(LogType.VERBOSE, "Telescope::Connected() GET => {0}", bConnected);

                if (!bConnected)
                {
                    // Polling Connected doubles as the reconnect trigger. If the serial link
                    // dropped while auto-reconnect is enabled, a read of this property reopens it
                    // and returns the new state.
                    if (CheckReconnect())
                    {
                        bConnected = Reconnect();
                    }
                }

                return bConnected;
            }
            set
            {
                // Settings are reloaded on every set, so a connect uses the latest profile values.
                // The server is launched before the early return, so even a repeated connect or
                // disconnect ensures it is running.
                ReadProfile();
                LaunchServerApp();

                if (value == _IsConnected)
                    return;

                if (value)
                {
                    fl.WriteLine(LogType.TRACE, "  Connecting to port {0}", comPort);

                    // While this flag is set, CheckReconnect returns false, which keeps
                    // SendCommand and the Connected getter from starting another reconnect during
                    // the open.
                    bConnecting = true;
                    int com_speed = 0;
                    // Nothing is opened when CheckConfig rejects the settings, and Connected stays
                    // false with no exception. On success, com_speed holds the serial speed used
                    // below.
                    if (MyUtil.CheckConfig(isWifi, ipAddr, comPort, comPortSpeed, out com_speed))
                    {
                        //네트워크 모드인 경우
                        if (isWifi)
                        {
                            // Network mode passes speed 0 and does not set bReconnect, so a
                            // dropped network link is not reopened automatically.
                            if( serial.Open(ipAddr, 0))
                            {
                                share.Open(ipAddr);
                            }
                        }
                        //시리얼 모드인 경우
                        else
                        {
                            // The shared memory is opened only after the client link opens, and
                            // under the same port name.
                            if( serial.Open(comPort, com_speed))
                            {
                                share.Open(comPort);
                                bReconnect = true;
                            }
                        }
                    }

                    // Cleared on both success and failure, so later reconnect checks are possible
                    // again.
                    bConnecting = false;
                }
                else
                {
                    fl.WriteLine(LogType.TRACE, "  Disconnecting from port {0}", comPort);
                    // A deliberate disconnect clears bReconnect, so the getter and SendCommand
                    // will not reopen the port afterwards. The shared memory stays open until
                    // Dispose.
                    serial.Close();
                    bReconnect = false;
                }
            }
        }

        public string Description
        {
            get
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::Description() => {0}", driverDescription);
                return driverDescription;
            }
        }

        public string DriverInfo
        {
            get
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string driverInfo = "TitanTCS ASCOM Version: " + String.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                fl.WriteLine(LogType.VERBOSE, "Telescope::DriverInfo() => {0}", driverInfo);
                return driverInfo;
            }
        }

        public string DriverVersion
        {
            get
            {
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string driverVersion = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                fl.WriteLine(LogType.VERBOSE, "Telescope::DriverVersion() => {0}", driverVersion);
                return driverVersion;
            }
        }

        public short InterfaceVersion
        {
            // set by the driver wizard
            get
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::InterfaceVersion() => {0}", "3");
                // Reports ITelescopeV3 as interface version 3.
                return Convert.ToInt16("3");
            }
        }

        public string Name
        {
            get
            {
                string name = "DRANEVIO TitanTCS";
                fl.WriteLine(LogType.VERBOSE, "Telescope::Name() => {0}", name);
                return name;
            }
        }

        #endregion

        //COM Port 재접속이 필요한지 체크한다.
        public bool CheckReconnect()
        {
            // All four conditions must hold: no connect in progress, the serial link down, a
            // successful serial-mode connect since the last deliberate disconnect, and
            // auto-reconnect enabled in the profile.
            if (!bConnecting && !serial._IsConnected && bReconnect && comReconnect)
            {
                return true;
            }
            return false;
        }

        //COM Port를 재접속한다.
        public bool Reconnect()
        {
            // Closing first makes _IsConnected false, so the Connected setter below does not take
            // its early return and runs a full reopen, including a profile reload and server
            // launch.
            serial.Close();
            // This goes through the public setter, which raises bConnecting during the open. The
            // method then reports whether the reopen succeeded.
            Connected = true;
            return _IsConnected;
        }

        public UInt32 SendCommand(msgType type, string str)
        {
            fl.WriteLine(LogType.DEBUG, "Telescope::SendCommand({0}, {1})", type, str);

            // serial is null only after Dispose. In that case nothing is sent and 0 is returned.
            if (serial != null)
            {
                UInt32 result = serial.SendCommand(type, str);
                // The result is unsigned, so this catches only a zero result. A failed send then
                // triggers a reconnect when CheckReconnect allows it, but the zero is still
                // returned and the command is not resent.
                if (result <= 0 && CheckReconnect())
                {
                    Reconnect();
                }

                return result;
            }

            return 0;
        }

        #region ITelescope Implementation
        public void AbortSlew()
        {
            // 예외 발생으로 인한 App Down 문제 예방
            if (share.Read(ref pubvar.info))
            {
                if (pubvar.info.mount.Parking == 99)       //파킹상태이면 예외
                {
                    throw new InvalidOperationException("AbortSlew");
                }
            }

            //현재 이동을 중단한다.
            string cmd = ":Q#";
            fl.WriteLine(LogType.VERBOSE, "Telescope::AbortSlew({0})", cmd);
            // The same ":Q#" stop is also what MoveAxis sends for a zero rate on either axis.
            SendCommand(msgType.Command, cmd);
        }

        public AlignmentModes AlignmentMode
        {
            get
            {
                // Mount type codes map as 0 to German polar, 1 to alt-az, 2 and 3 to polar, and
                // any other value to alt-az. When the snapshot cannot be read,
                // PropertyNotImplementedException is thrown.
                if (share.Read(ref pubvar.info))
                {
                    //German Polar
                    if (pubvar.info.mount.MountType == 0)
                    {
                        fl.WriteLine(LogType.VERBOSE, "Telescope::AlignmentMode Get => {0}", "algGermanPolar");
                        return AlignmentModes.algGermanPolar;
                    }
                    else if (pubvar.info.mount.MountType == 1)
                    {
                        fl.WriteLine(LogType.VERBOSE, "Telescope::AlignmentMode Get => {0}", "algAltAz");
                        return AlignmentModes.algAltAz;
                    }
                    else if (pubvar.info.mount.MountType == 2)
                    {
                        fl.WriteLine(LogType.VERBOSE, "Telescope::AlignmentMode Get => {0}", "algPolar");
                        return AlignmentModes.algPolar;
                    }
                    else if (pubvar.info.mount.MountType == 3)
                    {
                        fl.WriteLine(LogType.VERBOSE, "Telescope::AlignmentMode Get => {0}", "algPolar");
                        return AlignmentModes.algPolar;
                    }
                    else
                    {
                        //Altitude-Azimuth (2008년형 NexStar GPS)
                        fl.WriteLine(LogType.VERBOSE, "Telescope::AlignmentMode Get => {0}", "algAltAz");
                        return AlignmentModes.algAltAz;
                    }
                }

                fl.WriteLine(LogType.VERBOSE, "Telescope::AlignmentMode Get => {0}", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("AlignmentMode", false);
            }
        }

        public double Altitude
        {
            get
            {
                
                // Converts the mount's apparent RA/Dec into topocentric altitude. The site
                // latitude and longitude come from the property getters, each of which reads the
                // snapshot again.
                using (Transform transform = new ASCOM.Astrometry.Transform.Transform())
                using (Util util = new Util())
                {
                    transform.SiteLatitude = this.SiteLatitude;
                    transform.SiteLongitude = this.SiteLongitude;
                    transform.SiteElevation = _Elevation;
                    // The site temperature is fixed at 20 degrees Celsius for the transform.
                    transform.SiteTemperature = 20;
                    double result = 0;

                    if (share.Read(ref pubvar.info))
                    {
                        // When the snapshot cannot be read, SetApparent is never called and the
                        // result stays 0.
                        transform.SetApparent(pubvar.info.mount.RA, pubvar.info.mount.DEC);
                        result = transform.ElevationTopocentric;
                    }

                    fl.WriteLine(LogType.VERBOSE, "Telescope::Altitude Get => {0}", result);
                    return result;
                }
            }
        }

        public double ApertureArea
        {
            get
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::ApertureArea() Get => {0}", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("ApertureArea", false);
            }
        }

        public double ApertureDiameter
        {
            get
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::ApertureDiameter() Get => {0}", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("ApertureDiameter", false);
            }
        }

        public bool AtHome
        {
            get
            {
                // Homing is not supported, so this is always false and CanFindHome matches it.
                bool atHome = false;
                fl.WriteLine(LogType.VERBOSE, "Telescope::AtHome() Get => {0}", atHome.ToString());
                return atHome;
            }
        }

        public bool AtPark
        {
            get
            {
                bool atPark = false;

                // Only parking code 99 counts as parked. An unreadable snapshot reports not
                // parked.
                if (share.Read(ref pubvar.info))
                    atPark = (pubvar.info.mount.Parking == 99);

                fl.WriteLine(LogType.VERBOSE, "Telescope::AtPark() Get => {0}", atPark.ToString());
                return atPark;
            }
        }

        public IAxisRates AxisRates(ASCOM.DeviceInterface.TelescopeAxes Axis)
        {
            // The log reads the entry at index 1, so this getter relies on the collection holding
            // at least that entry.
            AxisRates rates = new AxisRates(Axis);
            fl.WriteLine(LogType.VERBOSE, "Telescope::AxisRates() Get => {0} {1} {2}",
                Axis.ToString(),
                rates[1].Minimum,
                rates[1].Maximum);

            return rates;
        }

        public double Azimuth
        {
            get
            {
                // Same transform setup as Altitude, but it returns the topocentric azimuth. The
                // result is 0 when the snapshot cannot be read.
                using (Transform transform = new ASCOM.Astrometry.Transform.Transform())
                using (Util util = new Util())
                {
                    transform.SiteLatitude = this.SiteLatitude;
                    transform.SiteLongitude = this.SiteLongitude;
                    transform.SiteElevation = _Elevation;
                    transform.SiteTemperature = 20;
                    double result = 0;

                    if (share.Read(ref pubvar.info))
                    {
                        transform.SetApparent(pubvar.info.mount.RA, pubvar.info.mount.DEC);
                        result = transform.AzimuthTopocentric;
                    }

                    fl.WriteLine(LogType.VERBOSE, "Telescope::Azimuth Get => {0}", result);
                    return result;
                }
            }
        }

        public bool CanFindHome
        {
            get
            {
                bool canFindHome = false;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanFindHome() Get => {0}", canFindHome.ToString());
                return canFindHome;
            }
        }

        public bool CanMoveAxis(ASCOM.DeviceInterface.TelescopeAxes Axis)
        {
            fl.WriteLine(LogType.VERBOSE, "Telescope::CanMoveAxis() Get => {0}", Axis.ToString());

            // RA and Dec axes can be driven through MoveAxis, the tertiary axis cannot, and any
            // other enum value is rejected with an InvalidValueException.
            switch (Axis)
            {
                case ASCOM.DeviceInterface.TelescopeAxes.axisPrimary:
                    fl.WriteLine(LogType.VERBOSE, "Telescope::CanMoveAxis({0}) Get => {1}", Axis.ToString(), true.ToString());
                    return true;
                case ASCOM.DeviceInterface.TelescopeAxes.axisSecondary:
                    fl.WriteLine(LogType.VERBOSE, "Telescope::CanMoveAxis({0}) Get => {1}", Axis.ToString(), true.ToString());
                    return true;
                case ASCOM.DeviceInterface.TelescopeAxes.axisTertiary:
                    fl.WriteLine(LogType.VERBOSE, "Telescope::CanMoveAxis({0}) Get => {1}", Axis.ToString(), false.ToString());
                    return false;
                default:
                    throw new ASCOM.InvalidValueException("CanMoveAxis", Axis.ToString(), "0 to 2");
            }
        }

        public bool CanPark
        {
            get
            {
                // The capability flags below are constants. Any change to them has to match what
                // the corresponding members do: Park, Unpark and SetPark send commands, while
                // FindHome, the pier-side setter and the guide-rate setters do nothing useful.
                bool canPark = true;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanPark() Get => {0}", canPark.ToString());
                return canPark;
            }
        }

        public bool CanPulseGuide
        {
            get
            {
                bool canPulseGuide = true;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanPulseGuide() Get => {0}", canPulseGuide.ToString());
                return canPulseGuide;
            }
        }

        public bool CanSetDeclinationRate
        {
            get
            {
                bool canSetDeclinationRate = true;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanSetDeclinationRate() Get => {0}", canSetDeclinationRate.ToString());
                return canSetDeclinationRate;
            }
        }

        public bool CanSetGuideRates
        {
            get
            {
                // The guide-rate setters only log the value, so this reports false.
                bool canSetGuideRates = false;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanSetGuideRates() Get => {0}", canSetGuideRates.ToString());
                return canSetGuideRates;
            }
        }

        public bool CanSetPark
        {
            get
            {
                bool canSetPark = true;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanSetPark() Get => {0}", canSetPark.ToString());
                return canSetPark;
            }
        }

        public bool CanSetPierSide
        {
            get
            {
                bool canSetPierSide = false;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanSetPierSide() Get => {0}", canSetPierSide.ToString());
                return canSetPierSide;
            }
        }

        public bool CanSetRightAscensionRate
        {
            get
            {
                bool canSetRightAscensionRate = true;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanSetRightAscensionRate() Get => {0}", canSetRightAscensionRate.ToString());
                return canSetRightAscensionRate;
            }
        }

        public bool CanSetTracking
        {
            get
            {
                bool canSetTracking = true;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanSetTracking() Get => {0}", canSetTracking.ToString());
                return canSetTracking;
            }
        }

        public bool CanSlew
        {
            get
            {
                bool canSlew = true;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanSlew() Get => {0}", canSlew.ToString());
                return canSlew;
            }
        }

        public bool CanSlewAltAz
        {
            get
            {
                bool canSlewAltAz = false;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanSlewAltAz() Get => {0}", false.ToString());
                return canSlewAltAz;
            }
        }

        public bool CanSlewAltAzAsync
        {
            get
            {
                bool canSlewAltAzAsync = false;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanSlewAltAzAsync() Get => {0}", canSlewAltAzAsync.ToString());
                return canSlewAltAzAsync;
            }
        }

        public bool CanSlewAsync
        {
            get
            {
                bool canSlewAsync = true;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanSlewAsync() Get => {0}", canSlewAsync.ToString());
                return canSlewAsync;
            }
        }

        public bool CanSync
        {
            get
            {
                bool canSync = true;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanSync() Get => {0}", canSync.ToString());
                return canSync;
            }
        }

        public bool CanSyncAltAz
        {
            get
            {
                bool canSyncAltAz = false;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanSyncAltAz() Get => {0}", false.ToString());
                return canSyncAltAz;
            }
        }

        public bool CanUnpark
        {
            get
            {
                bool canUnpark = true;
                fl.WriteLine(LogType.VERBOSE, "Telescope::CanUnpark() Get => {0}", canUnpark.ToString());
                return canUnpark;
            }
        }

        public double Declination
        {
            get
            {
                double declination = 0;
                if (share.Read(ref pubvar.info))
                {
                    // Preferred source: the Dec value from the shared snapshot.
                    declination = pubvar.info.mount.DEC;                    
                    fl.WriteLine(LogType.VERBOSE, "Telescope::Declination Get => info.mount.DEC {0}", declination);
                    return declination;
                }
                else if (serial != null)
                {
                    // Fallback when the snapshot is unavailable: ask the mount over the client
                    // link and return whatever the query leaves in declination, which starts at 0.
                    serial.Query_Declination(ref declination);

                    fl.WriteLine(LogType.VERBOSE, "Telescope::Declination Get => Query DEC {0}", declination);
                    return declination;
                }

                // Reached only after Dispose has cleared serial. Returns 0.
                fl.WriteLine(LogType.VERBOSE, "Telescope::Declination Get => ??? {0}", declination);
                return declination;
            }
        }

        public double DeclinationRate
        {
            get
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::DeclinationRate() Get => {0}", _DeclinationRate.ToString());
                return _DeclinationRate;
            }
            set
            {
                // The value is only stored; it is not sent anywhere, and it is not checked against
                // the CanSetDeclinationRate flag.
                _DeclinationRate = value;
                fl.WriteLine(LogType.VERBOSE, "Telescope::DeclinationRate() Set <= {0}", _DeclinationRate.ToString());
            }
        }

        public PierSide DestinationSideOfPier(double RightAscension, double Declination)
        {
            fl.WriteLine(LogType.VERBOSE, "Telescope::DestinationSideOfPier({0}, {1}) Get => {2}", RightAscension, Declination, "Not implemented");
            throw new ASCOM.PropertyNotImplementedException("DestinationSideOfPier", false);
        }

        public bool DoesRefraction
        {
            get
            {
                // The driver always reports no refraction correction, and setting it throws.
                bool atmos = false;
                fl.WriteLine(LogType.VERBOSE, "Telescope::DoesRefraction Get => {0}", atmos);
                return atmos;
            }
            set
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::DoesRefraction() Set <= {0}", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("DoesRefraction", true);
            }
        }

        public EquatorialCoordinateType EquatorialSystem
        {
            get
            {
                // Coordinates are reported as topocentric, which is the frame that Altitude and
                // Azimuth also use when they feed RA/Dec to the Transform.
                EquatorialCoordinateType coordinate = EquatorialCoordinateType.equTopocentric;
                fl.WriteLine(LogType.VERBOSE, "Telescope::DeclinationRate() Get => {0}", coordinate.ToString());
                return coordinate;
            }
        }

        public void FindHome()
        {
            fl.WriteLine(LogType.VERBOSE, "Telescope::FindHome() => {0}", "Not implemented");
            throw new ASCOM.MethodNotImplementedException("FindHome");
        }

        public double FocalLength
        {
            get
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::FocalLength() Get => {0}", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("FocalLength", false);
            }
        }

        public double GuideRateDeclination
        {
            get
            {
                // Defaults to 0.5 when the snapshot is unavailable. The mount's GuideRate is
                // treated as a multiple of 15 arcseconds per second.
                double rate = 0.5;
                if (share.Read(ref pubvar.info))
                {
                    rate = pubvar.info.mount.GuideRate;
                }
                fl.WriteLine(LogType.VERBOSE, "Telescope::GuideRateDeclination() Get => {0}", rate);
                // 15/3600 converts to degrees per second. For example, rate 0.5 gives 0.5 ×
                // 0.0041667 ≈ 0.00208 degrees per second.
                return 15.0 / 60.0 / 60.0 * rate;
            }
            set
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::GuideRateDeclination() Set <= {0}", value);
            }
        }

        public double GuideRateRightAscension
        {
            get
            {
                double rate = 0.5;
                if (share.Read(ref pubvar.info))
                {
                    rate = pubvar.info.mount.GuideRate;
                }
                fl.WriteLine(LogType.VERBOSE, "Telescope::GuideRateRightAscension() Get => {0}", rate);
                // Same conversion as the Dec guide rate, because the mount has a single GuideRate
                // for both axes.
                return 15.0 / 60.0 / 60.0 * rate;
            }
            set
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::GuideRateRightAscension() Set <= {0}", value);
            }
        }

        public bool IsPulseGuiding
        {
            get
            {
                DateTime Now = DateTime.Now;
                bool running = false;

                // Each axis has its own end time, and the pulse counts as running while either one
                // is still in the future.
                if (_PulseGuidingStopRa > Now)
                {
                    running = true;
                }
                else if (_PulseGuidingStopDec > Now)
                {
                    running = true;
                }

                fl.WriteLine(LogType.VERBOSE, "Telescope::IsPulseGuiding() Get => {0}", running.ToString());
                return running;
            }
        }

        public void MoveAxis(ASCOM.DeviceInterface.TelescopeAxes Axis, double Rate)
        {
            fl.WriteLine(LogType.VERBOSE, "Telescope::MoveAxis({0}, {1})", Axis.ToString(), Rate);

            // Only a nonzero rate stamps the send time. A stop does not extend the Slewing settle
            // window.
            if (Rate != 0)
            {
                _LastSlewSentTime = DateTime.Now;
            }

            // Converts degrees per second into multiples of 15 arcseconds per second. For example,
            // 0.5 deg/s becomes 0.5 / 0.0041667 = 120, which is sent as ":Me*120#".
            Rate = Rate / (15.0 / 60.0 / 60.0);

            if (Axis == ASCOM.DeviceInterface.TelescopeAxes.axisPrimary)  //RA
            {
                if (Rate > 0)
                {
                    // The sign picks the direction letter (e or w for RA, n or s for Dec), and the
                    // magnitude is always sent as a positive number.
                    SendCommand(msgType.Command, string.Format(":Me*{0}#", Rate)); // + 방향
                }
                else if (Rate < 0)
                {
                    SendCommand(msgType.Command, string.Format(":Mw*{0}#", -Rate)); // - 방향
                }
                else
                {
                    // A zero rate sends the global stop ":Q#", the same command as AbortSlew.
                    SendCommand(msgType.Command, ":Q#");
                }
            }
            else if (Axis == ASCOM.DeviceInterface.TelescopeAxes.axisSecondary) //DEC
            {
                if (Rate > 0)
                {
                    SendCommand(msgType.Command, string.Format(":Mn*{0}#", Rate)); // + 방향
                }
                else if (Rate < 0)
                {
                    SendCommand(msgType.Command, string.Format(":Ms*{0}#", -Rate)); // - 방향
                }
                else
                {
                    SendCommand(msgType.Command, ":Q#");
                }
            }
            else
            {
                // Only the tertiary axis reaches here, which CanMoveAxis also reports as
                // unsupported.
                throw new ASCOM.MethodNotImplementedException("MoveAxis");
            }
        }

        public void Park()
        {
            // Park and Unpark differ only in the final digit, 1 or 0. Neither touches the slew
            // timestamps, so Slewing relies on the mount speeds during a park.
            string cmd = "#:hP1#";
            fl.WriteLine(LogType.VERBOSE, "Telescope::Park() => {0}", cmd);
            SendCommand(msgType.Command, cmd);
        }

        public void PulseGuide(ASCOM.DeviceInterface.GuideDirections Direction, int Duration)
        {
            fl.WriteLine(LogType.VERBOSE, "Telescope::PulseGuide({0}, {1})", Direction.ToString(), Duration);

            // As with the other motion calls, the parked check applies only when the snapshot can
            // be read.
            if (share.Read(ref pubvar.info))
            {
                if (pubvar.info.mount.Parking == 99)    //파킹상태면 Exception임
                {
                    throw new InvalidOperationException("PulseGuide");
                }
            }
            string cmd;

            // The end time is set when the command is queued, not when the mount acknowledges it.
            // IsPulseGuiding is therefore purely a timer.
            DateTime Stop = DateTime.Now + TimeSpan.FromMilliseconds(Duration);

            if (Direction == ASCOM.DeviceInterface.GuideDirections.guideNorth)
            {
                // Duration is embedded in milliseconds. For example, a 500 ms north pulse sends
                // "#:Mgn500#" and keeps the Dec axis busy for 500 ms.
                cmd = string.Format("#:Mgn{0}#", Duration);
                _PulseGuidingStopDec = Stop;
            }
            else if (Direction == ASCOM.DeviceInterface.GuideDirections.guideSouth)
            {
                cmd = string.Format("#:Mgs{0}#", Duration);
                _PulseGuidingStopDec = Stop;
            }
            else if (Direction == ASCOM.DeviceInterface.GuideDirections.guideEast)
            {
                // East and west pulses drive the RA axis, so they set the RA end time.
                cmd = string.Format("#:Mge{0}#", Duration);
                _PulseGuidingStopRa = Stop;
            }
            else if (Direction == ASCOM.DeviceInterface.GuideDirections.guideWest)
            {
                cmd = string.Format("#:Mgw{0}#", Duration);
                _PulseGuidingStopRa = Stop;
            }
            else
            {
                // A direction outside the four named values sends nothing and raises no error.
                return;
            }

            SendCommand(msgType.Command, cmd);
        }

        public double RightAscension
        {
            get
            {
                double rightAscension = 0;
                // Same source order as Declination: the snapshot first, then a serial query, then
                // 0.
                if (share.Read(ref pubvar.info))
                {
                    rightAscension = pubvar.info.mount.RA;                    
                    fl.WriteLine(LogType.VERBOSE, "Telescope::RightAscension Get => info.mount.RA {0}", rightAscension);
                    return rightAscension;
                }
                else if (serial != null)
                {
                    serial.Query_RightAscension(ref rightAscension);

                    fl.WriteLine(LogType.VERBOSE, "Telescope::RightAscension Get => Query RA {0}", rightAscension);
                    return rightAscension;
                }

                fl.WriteLine(LogType.VERBOSE, "Telescope::RightAscension Get => ??? {0}", rightAscension);
                return rightAscension;
            }
        }

        public double RightAscensionRate
        {
            get
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::RightAscensionRate() Get => {0}", _RightAscensionRate.ToString());
                return _RightAscensionRate;
            }
            set
            {
                // Stored only, like DeclinationRate. It does not change the mount's tracking.
                _RightAscensionRate = value;
                fl.WriteLine(LogType.VERBOSE, "Telescope::RightAscensionRate() Set <= {0}", _RightAscensionRate.ToString());
            }
        }

        public void SetPark()
        {
            // Stores the current position as the park position. It then stamps the send time so
            // that Slewing reports true for the settle period.
            string cmd = "#:hS#";
            fl.WriteLine(LogType.VERBOSE, "Telescope::SetPark", cmd);
            SendCommand(msgType.Command, cmd);
            _LastSlewSentTime = DateTime.Now;
        }

        public PierSide SideOfPier
        {
            get
            {
                // The snapshot already holds a PierSide value, returned as is. When it is
                // unavailable, the pier side is unknown.
                if (share.Read(ref pubvar.info))
                {
                    fl.WriteLine(LogType.VERBOSE, "Telescope::SideOfPier() Get => {0}", pubvar.info.mount.pierSide.ToString());
                    return pubvar.info.mount.pierSide;
                }
                fl.WriteLine(LogType.VERBOSE, "Telescope::SideOfPier() Get => {0}", PierSide.pierUnknown.ToString());
                return PierSide.pierUnknown;

            }
            set
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::SideOfPier() Set <= {0}", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("SideOfPier", true);
            }
        }

        public double SiderealTime
        {
            get
            {
                
                // The longitude is read before the NOVAS call. It is east-positive, because
                // SiteLongitude negates the mount's stored value.
                double longitude = this.SiteLongitude;
                double result = 0.0;
                using (NOVAS31 novas31 = new NOVAS31())
                {
                    // Julian date of the current UTC time, used for both the sidereal time and the
                    // delta-T argument.
                    double jD = this.utilities.DateUTCToJulian(DateTime.UtcNow);
                    // Greenwich apparent sidereal time in hours, computed by the equinox-based
                    // method at reduced accuracy.
                    novas31.SiderealTime(jD, 0.0, novas31.DeltaT(jD), GstType.GreenwichApparentSiderealTime, Method.EquinoxBased, Accuracy.Reduced, ref result);
                }
                // Adds the longitude converted to hours (degrees / 15). For example, a GAST of
                // 10.0 h at longitude 127 gives 10.0 + 8.467 = 18.467 h.
                result += longitude / 360.0 * 24.0;
                result %= 24.0;
                // In C#, % keeps the sign of the dividend, so a negative sum has to be wrapped
                // here. For example, 2 h at longitude -60 gives 2 - 4 = -2, which becomes 22 h.
                if (result < 0.0)
                {
                    result += 24.0;
                }
                fl.WriteLine(LogType.VERBOSE, "Telescope::SiderealTime() Get => {0}", result);
                return result;
            }
        }

        public double SiteElevation
        {
            get
            {
                // Returns the locally stored elevation, which defaults to 0 until a client sets
                // it.
                return _Elevation;
            }
            set
            {
                _Elevation = value;
                fl.WriteLine(LogType.VERBOSE, "Telescope::SiteElevation() Set <= {0}", value);
            }
        }

        public double SiteLatitude
        {
            get
            {
                double latitude = 0;
                if (share.Read(ref pubvar.info))
                {
                    // The mount stores latitude as whole arcseconds. For example, 135000 becomes
                    // 37.5 degrees, and an unreadable snapshot gives 0.
                    latitude = pubvar.info.obs.Latitude / 3600.0;
                }
                fl.WriteLine(LogType.VERBOSE, "Telescope::SiteLatitude Get => {0}", latitude);
                return latitude;
            }
            set
            {
                // The range check runs before the snapshot is read. The mount update happens only
                // when share.Read succeeds; otherwise a valid value is silently ignored.
                if ((value < -90) || (value > 90))
                {
                    throw new ASCOM.InvalidValueException("SiteLatitude");
                }
                else if (share.Read(ref pubvar.info))
                {
                    // Truncates to whole arcseconds in the in-memory copy. For example, 37.5
                    // becomes 135000.
                    pubvar.info.obs.Latitude = (Int32)(value * 3600);

                    
                    // Degrees are followed by "*" and minutes by ":". These are the same
                    // separators used for Dec and altitude in the slew commands.
                    string DMS = utilities.DegreesToDMS(value, "*", ":", "");
                    string cmd = string.Format("#:St {0}#", DMS);

                    fl.WriteLine(LogType.VERBOSE, "Telescope::SiteLatitude() Set <= {0}, {1}", value, cmd);
                    SendCommand(msgType.Command, cmd);
                }
            }
        }

        public double SiteLongitude
        {
            get
            {
                if (share.Read(ref pubvar.info))
                {
                    // The stored value is in arcseconds with the opposite sign convention, and it
                    // may be above 180 degrees.
                    double result = pubvar.info.obs.Longitude / 3600.0;
                    double longitude = result;
                    // Values above 180 are folded into the ±180 range, and the sign is then
                    // flipped. For example, a stored 233 degrees becomes -127 and then 127.
                    if (longitude > 180)
                    {
                        longitude -= 360;
                    }
                    longitude = -longitude;

                    fl.WriteLine(LogType.VERBOSE, "Telescope::SiteLongitude Get <= {0} => value {1}", result, longitude);
                    return longitude;
                }
                return 0;
            }
            set
            {
                // Out-of-range values are rejected before any conversion.
                if ((value < -180) || (value > 180))
                {
                    throw new ASCOM.InvalidValueException("SiteLongitude");
                }
                else if (share.Read(ref pubvar.info))
                {
                    // The client's value is negated to match the mount's sign. For example, 127
                    // becomes -127, which is stored as -457200 arcseconds and read back by the
                    // getter as 127.
                    double longitude = -value;
                    if (longitude < -180)
                    {
                        longitude += 360;
                    }
                    else if (longitude > 180)
                    {
                        longitude -= 360;
                    }

                    pubvar.info.obs.Longitude = (Int32)(longitude * 3600.0);

                    // Unlike latitude, the minutes separator here is ".", not ":".
                    string DMS = utilities.DegreesToDMS(longitude, "*", ".", "");
                    string cmd = string.Format("#:Sg {0}#", DMS);

                    fl.WriteLine(LogType.VERBOSE, "Telescope::SiteLongitude() Set <= {0} / {1}, {2}", value, longitude, cmd);

                    SendCommand(msgType.Command, cmd);
                }
            }
        }

        public short SlewSettleTime
        {
            get
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::SlewSettleTime() Get => {0}", _SlewSettleTime);
                // Always 3, because the setter below refuses every change.
                return _SlewSettleTime;
            }
            set
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::SlewSettleTime() Set <= {0} : {1}", _SlewSettleTime, "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("SlewSettleTime", true);
            }
        }

        public void SlewToAltAz(double Azimuth, double Altitude)
        {
            fl.WriteLine(LogType.VERBOSE, "Telescope::SlewToAltAz({0}, {1}) => {2}", Azimuth, Altitude, "Not implemented");

            // A parked mount or an out-of-range azimuth or altitude stops the call before anything
            // is stored or sent. Altitudes below 0 are rejected.
            if (share.Read(ref pubvar.info))
            {
                if (pubvar.info.mount.Parking == 99)    //파킹상태면 Exception임
                {
                    throw new InvalidOperationException("SlewToAltAz");
                }
            }
            if ((Azimuth < 0) || (Azimuth > 360))
            {
                throw new ASCOM.InvalidValueException("SlewToAltAz");
            }
            else if ((Altitude < 0) || (Altitude > 90))
            {
                throw new ASCOM.InvalidValueException("SlewToAltAz");
            }
            // The targets are kept locally. Nothing in this class reads the alt-az targets back.
            _TargetAzimuth = Azimuth;
            _TargetAltitude = Altitude;

            // Altitude uses "*" after the degrees, while azimuth uses ":" for both separators.
            string strAlt = utilities.DegreesToDMS(Altitude, "*", ":", "");
            string strAzm = utilities.DegreesToDMS(Azimuth, ":", ":", "");

            // Three commands are sent in one string: set azimuth, set altitude, then ":MS#" to
            // start the slew.
            string cmd = string.Format("#:Sz {0}#:Sa {1}#:MS#", strAzm, strAlt);
            fl.WriteLine(LogType.VERBOSE, "Telescope::SlewToAltAz({0}, {1}) => {2}", Azimuth, Altitude, cmd);
            SendCommand(msgType.Command, cmd);
            // Stamping after the send keeps Slewing true for at least the settle time, even before
            // the mount's speeds change.
            _LastSlewSentTime = DateTime.Now;
        }

        public void SlewToAltAzAsync(double Azimuth, double Altitude)
        {
            fl.WriteLine(LogType.VERBOSE, "Telescope::SlewToAltAzAsync({0}, {1}) => SlewToAltAz(Azimuth, Altitude)", Azimuth, Altitude);
            // Returns as soon as the command is sent, like the synchronous version, so clients
            // track progress through Slewing.
            SlewToAltAz(Azimuth, Altitude);
        }

        public void SlewToCoordinates(double RightAscension, double Declination)
        {
            // The parked check comes first, then the range checks: RA 0 to 24 hours inclusive and
            // Dec -90 to 90.
            if (share.Read(ref pubvar.info))
            {
                if (pubvar.info.mount.Parking == 99)    //파킹상태면 Exception임
                {
                    throw new InvalidOperationException("SlewToCoordinates");
                }
            }
            if ((RightAscension < 0) || (RightAscension > 24.0))
            {
                throw new ASCOM.InvalidValueException("SlewToCoordinates");
            }
            else if ((Declination < -90) || (Declination > 90))
            {
                throw new ASCOM.InvalidValueException("SlewToCoordinates");
            }
            // Stored so that TargetRightAscension and TargetDeclination report the last requested
            // position.
            _TargetRightAscension = RightAscension;
            _TargetDeclination = Declination;

            // RA is formatted as hours, minutes and seconds separated by ":". For example, 5.5
            // hours is 5 h 30 m 0 s.
            string RA = utilities.HoursToHMS(RightAscension, ":", ":", "");
            string DEC = utilities.DegreesToDMS(Declination, "*", ":", "");

            // The target RA and Dec are set on the mount, and ":MS#" then slews to them.
            string cmd = string.Format("#:Sr {0}#:Sd {1}#:MS#", RA, DEC);
            fl.WriteLine(LogType.VERBOSE, "Telescope::SlewToCoordinates({0}, {1}) => {2}", RightAscension, Declination, cmd);
            SendCommand(msgType.Command, cmd);
            // Starts the settle window that Slewing uses while the mount accelerates.
            _LastSlewSentTime = DateTime.Now;
        }

        public void SlewToCoordinatesAsync(double RightAscension, double Declination)
        {
            fl.WriteLine(LogType.VERBOSE, "Telescope::SlewToCoordinatesAsync({0}, {1}) => SlewToCoordinates(RightAscension, Declination)", RightAscension, Declination);
            // Delegates to the synchronous version, which already returns right after the command
            // is sent.
            SlewToCoordinates(RightAscension, Declination);
        }

        public void SlewToTarget()
        {
            if (share.Read(ref pubvar.info))
            {
                if (pubvar.info.mount.Parking == 99)    //파킹상태면 Exception임
                {
                    throw new InvalidOperationException("SlewToTarget");
                }
            }

            // Slews to whatever target the mount holds from the Target setters or from an earlier
            // slew or sync command.
            string cmd = "#:MS#";

            SendCommand(msgType.Command, cmd);

            fl.WriteLine(LogType.VERBOSE, "Telescope::SlewToTarget() => {0}", cmd);

            // The send time is stamped after the command, as in the other slews, so Slewing stays
            // true for the settle time.
            _LastSlewSentTime = DateTime.Now;
        }

        public void SlewToTargetAsync()
        {
            fl.WriteLine(LogType.VERBOSE, "Telescope::SlewToTargetAsync() => SlewToTarget()");
            SlewToTarget();
        }

        public bool Slewing
        {
            get
            {
                bool slewing = false;

                if (share.Read(ref pubvar.info))
                {
                    // The RA speed is compared with 1.0 and Dec with 0, with a margin of 2 on
                    // each. For example, an RA speed of 4.0 differs by 3 and counts as slewing.
                    if (Math.Abs(pubvar.info.mount.SpeedRA - 1.0) > 2)
                    {
                        slewing = true;
                    }
                    else if (Math.Abs(pubvar.info.mount.SpeedDEC) > 2)
                    {
                        slewing = true;
                    }
                }

                bool old_slewing = slewing;
                // Records the last moment fast motion was seen, which drives the second settle
                // window below.
                if (slewing)
                    _LastSlewTime = DateTime.Now;

                if (!slewing)
                {
                    DateTime Now = DateTime.Now;
                    // Both windows keep Slewing true for _SlewSettleTime seconds. For example, a
                    // slew sent at 10:00:00 is reported until 10:00:03, even if the mount has not
                    // moved yet.
                    if (_LastSlewSentTime + TimeSpan.FromSeconds(_SlewSettleTime) >= Now)
                    {
                        slewing = true;
                    }
                    else if (_LastSlewTime + TimeSpan.FromSeconds(_SlewSettleTime) >= Now)
                    {
                        slewing = true;
                    }
                }

                // Logs only the transition when a settle window overrides the speed-based result.
                if (slewing != old_slewing)
                {
                    fl.WriteLine(LogType.VERBOSE, "Telescope::Slewing() Get => {0} => {1}", old_slewing.ToString(), slewing.ToString());
                }
                else
                {
                    fl.WriteLine(LogType.VERBOSE, "Telescope::Slewing() Get => {0}", old_slewing.ToString());
                }

                return slewing;
            }
        }

        public void SyncToAltAz(double Azimuth, double Altitude)
        {
            if (share.Read(ref pubvar.info))
            {
                if (pubvar.info.mount.Parking == 99)    //파킹상태면 Exception임
                {
                    throw new InvalidOperationException("SyncToAltAz");
                }
            }
            // Same checks as SlewToAltAz: the parked state first, then azimuth 0 to 360 and
            // altitude 0 to 90.
            if ((Azimuth < 0) || (Azimuth > 360))
            {
                throw new ASCOM.InvalidValueException("SyncToAltAz");
            }
            else if ((Altitude < 0) || (Altitude > 90))
            {
                throw new ASCOM.InvalidValueException("SyncToAltAz");
            }
            _TargetAzimuth = Azimuth;
            _TargetAltitude = Altitude;

            string strRA = utilities.HoursToHMS(Azimuth, ":", ":", "");
            string strDEC = utilities.DegreesToDMS(Altitude, "*", ":", "");

            // Sets azimuth and altitude on the mount and ends with ":CM#", which syncs instead of
            // slewing. The slew timestamps are left alone.
            string cmd = string.Format("#:Sz {0}#:Sa {1}#:CM#", strRA, strDEC);
            fl.WriteLine(LogType.VERBOSE, "Telescope::SyncToAltAz({0}, {1}) => {2}", Azimuth, Altitude, cmd);
            SendCommand(msgType.Command, cmd);
        }

        public void SyncToCoordinates(double RightAscension, double Declination)
        {
            if (share.Read(ref pubvar.info))
            {
                if (pubvar.info.mount.Parking == 99)    //파킹상태면 Exception임
                {
                    throw new InvalidOperationException("SyncToCoordinates");
                }
            }
            // Same validation as SlewToCoordinates, including the exception text.
            if ((RightAscension < 0) || (RightAscension > 24.0))
            {
                throw new ASCOM.InvalidValueException("SlewToCoordinates");
            }
            else if ((Declination < -90) || (Declination > 90))
            {
                throw new ASCOM.InvalidValueException("SlewToCoordinates");
            }
            _TargetRightAscension = RightAscension;
            _TargetDeclination = Declination;

            string RA = utilities.HoursToHMS(RightAscension, ":", ":", "");
            string DEC = utilities.DegreesToDMS(Declination, "*", ":", "");

            
            // Same target commands as SlewToCoordinates, but ending with ":CM#". No settle window
            // is started.
            string cmd = string.Format("#:Sr {0}#:Sd {1}#:CM#", RA, DEC);

            fl.WriteLine(LogType.VERBOSE, "Telescope::SyncToCoordinates({0}, {1}) => {2}", RightAscension, Declination, cmd);
            SendCommand(msgType.Command, cmd);
        }

        public void SyncToTarget()
        {
            if (share.Read(ref pubvar.info))
            {
                if (pubvar.info.mount.Parking == 99)    //파킹상태면 Exception임
                {
                    throw new InvalidOperationException("SyncToTarget");
                }
            }
            // Syncs on the target the mount already holds, as SlewToTarget does for slewing.
            string cmd = "#:CM#";
            fl.WriteLine(LogType.VERBOSE, "Telescope::SyncToTarget() => {0}", cmd);
            SendCommand(msgType.Command, cmd);

            fl.WriteLine(LogType.VERBOSE, "Telescope::SyncToTarget() => {0}", cmd);
        }

        public double TargetDeclination
        {
            get
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::TargetDeclination() Get => {0}", _TargetDeclination);
                return _TargetDeclination;
            }
            set
            {
                // Out-of-range values are rejected. A valid value is stored and sent immediately
                // with ":Sd", so a later SlewToTarget or SyncToTarget uses it.
                if ((value < -90) || (value > 90))
                {
                    throw new ASCOM.InvalidValueException("SlewToCoordinates");
                }
                else
                {
                    _TargetDeclination = value;

                    string DEC = utilities.DegreesToDMS(_TargetDeclination, "*", ":", "");
                    string cmd = string.Format("#:Sd {0}#", DEC);

                    fl.WriteLine(LogType.VERBOSE, "Telescope::TargetDeclination() Set <= {0} {1}", _TargetDeclination, cmd);
                    // No parked check here: setting a target is allowed while parked.
                    SendCommand(msgType.Command, cmd);
                }
            }
        }

        public double TargetRightAscension
        {
            get
            {
                fl.WriteLine(LogType.VERBOSE, "Telescope::TargetRightAscension() Get => {0}", _TargetRightAscension);
                return _TargetRightAscension;
            }
            set
            {
                // RA from 0 to 24 hours inclusive is accepted. A valid value is sent at once with
                // ":Sr", in the same format used by SlewToCoordinates.
                if ((value < 0) || (value > 24))
                {
                    throw new ASCOM.InvalidValueException("SlewToCoordinates");
                }
                else
                {
                    _TargetRightAscension = value;
                    string RA = utilities.HoursToHMS(_TargetRightAscension, ":", ":", "");
                    string cmd = string.Format("#:Sr {0}#", RA);

                    fl.WriteLine(LogType.VERBOSE, "Telescope::TargetRightAscension() Set <= {0} {1}", _TargetRightAscension, cmd);
                    SendCommand(msgType.Command, cmd);
                }
            }
        }

        public bool Tracking
        {
            get
            {
                //Slew 설정이 실패한 경우가 있는데, 추적에서 Trun이라고 뜨면서 Slew 중인 경우가 있어
                //Slew 중에는 무조건 false로 해보고 상태 읽습니다.

                if (share.Read(ref pubvar.info))
                {
                    // The margins here (1.5 for RA, 0.5 for Dec) are tighter than those in
                    // Slewing, so Tracking turns false before Slewing turns true.
                    bool status = false;
                    // For example, an RA speed of 2.8 differs from 1.0 by 1.8. Tracking then
                    // reports false, while Slewing, with its margin of 2, does not yet count it as
                    // slewing.
                    if (Math.Abs(pubvar.info.mount.SpeedRA - 1.0) > 1.5)
                    {
                        status = true;
                    }
                    else if (Math.Abs(pubvar.info.mount.SpeedDEC) > 0.5)
                    {
                        status = true;
                    }

                    if (status)
                    {
                        fl.WriteLine(LogType.VERBOSE, "Telescope::Tracking() Get => Slewing Speed RA {0}, DEC {1} => {2}", pubvar.info.mount.SpeedRA, pubvar.info.mount.SpeedDEC, false);
                        return false;
                    }

                    // A nonzero TrackingStop in the snapshot also means not tracking, whatever was
                    // last set.
                    if (pubvar.info.mount.TrackingStop != 0)
                    {
                        fl.WriteLine(LogType.VERBOSE, "Telescope::Tracking() Get => Tracking STOP {0} => {1}", pubvar.info.mount.TrackingStop, false);
                        return false;
                    }
                }

                // Reached when the snapshot shows normal tracking speeds, or when it cannot be
                // read. Either way the last value set by a client is returned.
                fl.WriteLine(LogType.VERBOSE, "Telescope::Tracking() Get => _Tracking {0} => {1}", _Tracking, _Tracking);
                return _Tracking;
            }
            set
            {                
                // The cache is updated before sending, so the getter reflects the request even if
                // the send fails.
                _Tracking = value;
                fl.WriteLine(LogType.VERBOSE, "Telescope::Tracking() Set <= {0}", _Tracking.ToString());

                // True sends "t0" and false sends "t1", so a 0 in this command means tracking on.
                if (_Tracking)
                {
                    SendCommand(msgType.Command, "#:\\t0#");
                }
                else
                {
                    SendCommand(msgType.Command, "#:\\t1#");
                }
            }
        }

        public DriveRates TrackingRate
        {
            get
            {
                DriveRates rate = DriveRates.driveSidereal;
                if (share.Read(ref pubvar.info))
                {
                    // Codes 0 to 3 map to sidereal, solar, lunar and King. Unknown codes and an
                    // unreadable snapshot both report sidereal.
                    switch (pubvar.info.mount.TrackingRate)
                    {
                        case 0:
                            rate = DriveRates.driveSidereal;
                            break;
                        case 1:
                            rate = DriveRates.driveSolar;
                            break;
                        case 2:
                            rate = DriveRates.driveLunar;
                            break;
                        case 3:
                            rate = DriveRates.driveKing;
                            break;
                        default:
                            rate = DriveRates.driveSidereal;
                            break;
                    }

                    fl.WriteLine(LogType.VERBOSE, "Telescope::TrackingRate() Get {0} => {1}", pubvar.info.mount.TrackingRate, rate.ToString());
                    return rate;
                }
                fl.WriteLine(LogType.VERBOSE, "Telescope::TrackingRate() Get => {0}", rate.ToString());
                return rate;
            }
            set
            {
                // The whole setter is skipped when the snapshot cannot be read, so the request is
                // then dropped without an error.
                if (share.Read(ref pubvar.info))
                {
                    string cmd = "";

                    if (value == DriveRates.driveSidereal)
                    {
                        pubvar.info.mount.TrackingRate = 0;
                        cmd = ":\\T0#";
                    }
                    else if (value == DriveRates.driveSolar)
                    {
                        pubvar.info.mount.TrackingRate = 1;
                        cmd = ":\\T1#";
                    }
                    else if (value == DriveRates.driveLunar)
                    {
                        pubvar.info.mount.TrackingRate = 2;
                        cmd = ":\\T2#";
                    }
                    else if (value == DriveRates.driveKing)
                    {
                        pubvar.info.mount.TrackingRate = 3;
                        cmd = ":\\T3#";
                    }
                    else
                    {
                        throw new ASCOM.PropertyNotImplementedException("TrackingRate", true);
                    }

                    fl.WriteLine(LogType.VERBOSE, "Telescope::TrackingRate() Set <= {0}, {1}", value.ToString(), cmd);

                    //다시 채우고
                    if (cmd.Length > 0)
                    {
                        // Every branch that does not throw sets cmd, so this write always runs. It
                        // stores the new rate code in the shared snapshot before the mount
                        // confirms it.
                        share.Write(ref pubvar.info);
                        SendCommand(msgType.Command, cmd);
                        // Sends the rate query right after the change so the mount reports its
                        // actual rate back.
                        SendCommand(msgType.Command, ":\\?tr#"); //다시 읽어오고 
                    }
                }
            }
        }

        public ITrackingRates TrackingRates
        {
            get
            {
                // A new TrackingRates collection is built on every call and its entries are logged
                // one per line.
                ITrackingRates rates = new TrackingRates();
                fl.WriteLine(LogType.VERBOSE, "Telescope::TrackingRates() Get => {0} / ", rates.ToString());
                foreach (DriveRates rate in rates)
                {
                    fl.WriteLine(LogType.TRACE, "{0}, ", rate.ToString());
                }
                fl.WriteLine(LogType.TRACE, "");
                return rates;
            }
        }

        public DateTime UTCDate
        {
            get
            {
                // Always taken from the PC clock, never from the mount.
                DateTime utcTime = DateTime.UtcNow;
                fl.WriteLine(LogType.VERBOSE, "Telescope::UTCDate() Get => {0}  m/d/y h:m:s", utcTime.ToString(@"MM\/dd\/yy HH\:mm\:ss"));

                return utcTime;
            }
            set
            {
                fl.WriteLine(LogType.TRACE, "Telescope::UTCDate Set before :", value.ToString());
                // TimeZoneOffset is in hours, so it is multiplied by 3600 for seconds, and the
                // result is subtracted. For example, an offset of -9 moves the time 32400 seconds
                // (9 hours) later.
                value = value.AddSeconds(-utilities.TimeZoneOffset * 3600);
                fl.WriteLine(LogType.TRACE, "Telescope::UTCDate Set after : ", value.ToString());

                // The offset itself is sent first with ":SG", ahead of the shifted date and time.
                string sCmd0 = string.Format("#:SG{0}#", utilities.TimeZoneOffset);
                // The date goes out as MM/DD/YY, using the year modulo 2000. For example, March 5,
                // 2024 becomes "03/05/24".
                string sCmd1 = string.Format("#:SC {0:D2}/{1:D2}/{2:D2}#", value.Month, value.Day, value.Year % 2000);
                string sCmd2 = string.Format("#:SL {0:D2}:{1:D2}:{2:D2}#", value.Hour, value.Minute, value.Second);

                fl.WriteLine(LogType.VERBOSE, "Telescope::UTCDate() Set <= {0}", sCmd0 + sCmd1 + sCmd2);
                
                // The offset, date and time are sent together in one string, in that order.
                SendCommand(msgType.Command, (sCmd0 + sCmd1 + sCmd2));
            }
        }

        public void Unpark()
        {
            // The same command as Park with the final digit 0.
            string cmd = "#:hP0#";
            fl.WriteLine(LogType.VERBOSE, "Telescope::Unpark() => {0}", cmd);
            SendCommand(msgType.Command, cmd);
        }
        #endregion

        #region ASCOM Registration

        // Register or unregister driver for ASCOM. This is harmless if already
        // registered or unregistered. 
        //
        private static void RegUnregASCOM(bool bRegister)
        {
            // The Profile object is disposed after each registration change. Unregister removes
            // only this driver ID.
            using (var P = new ASCOM.Utilities.Profile())
            {
                P.DeviceType = "Telescope";
                if (bRegister)
                {
                    P.Register(driverID, driverDescription);
                }
                else
                {
                    P.Unregister(driverID);
                }
            }
        }

        /// <summary>
        /// COM registration and unregistration also add and remove the driver from the ASCOM
        /// profile, so the driver appears in the chooser only while it is registered for COM.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterASCOM(Type t)
        {
            RegUnregASCOM(true);
        }

        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type t)
        {
            RegUnregASCOM(false);
        }

        #endregion

        #region Private properties and methods
        // here are some useful properties and methods that can be used as required
        // to help with driver development

        private bool _IsConnected
        {
            get
            {
                // Every connection check in the class delegates here, to the serial client's own
                // state.
                return serial._IsConnected;
            }
        }

        /// <summary>
        /// Use this function to throw an exception if we aren't connected to the hardware
        /// </summary>
        /// <param name="message"></param>
        private void CheckConnected(string message)
        {
            // Used only by the Command methods. Most other members do not check the connection and
            // instead rely on share.Read or on SendCommand's null check.
            if (!_IsConnected)
            {
                throw new ASCOM.NotConnectedException(message);
            }
        }

        /// <summary>
        /// Read the device configuration from the ASCOM Profile store
        /// </summary>
        internal void ReadProfile()
        {
            fl.WriteLine(LogType.DEBUG, "Telescope::ReadProfile()");

            using (Profile driverProfile = new Profile())
            {
                driverProfile.DeviceType = "Telescope";
                // Each value uses the current static value as its default, so a missing profile
                // entry keeps what was already in memory.
                string sLogType = driverProfile.GetValue(driverID, logType_ProfileName, string.Empty, logType.ToString());
                string sConsole = driverProfile.GetValue(driverID, useConsole_ProfileName, string.Empty, useConsole.ToString());
                string sWifi = driverProfile.GetValue(driverID, isWifi_ProfileName, string.Empty, isWifi.ToString());
                string sReconnect = driverProfile.GetValue(driverID, Reconnect_ProfileName, string.Empty, comReconnect.ToString());

                // The stored strings are converted back into the typed fields. The boolean entries
                // need "True" or "False" text, which is what WriteProfile stores.
                logType = MyUtil.LogTypeFromString(sLogType);
                useConsole = Convert.ToBoolean(sConsole);
                isWifi = Convert.ToBoolean(sWifi);
                comReconnect = Convert.ToBoolean(sReconnect);

                // The port and address are plain strings and are taken as stored.
                comPort = driverProfile.GetValue(driverID, comPort_ProfileName, string.Empty, comPort);
                ipAddr = driverProfile.GetValue(driverID, ipAddr_ProfileName, string.Empty, ipAddr);

                // Reapplies the loaded log type and console setting to the logger before the
                // values are logged.
                fl.Init(appName, logType, useConsole);
                fl.WriteLine(LogType.TRACE, "  {0}/{1}/{2} = '{3}'", driverProfile.DeviceType, driverID, isWifi_ProfileName, isWifi.ToString());
                fl.WriteLine(LogType.TRACE, "  {0}/{1}/{2} = '{3}'", driverProfile.DeviceType, driverID, comPort_ProfileName, comPort);
                fl.WriteLine(LogType.TRACE, "  {0}/{1}/{2} = '{3}'", driverProfile.DeviceType, driverID, ipAddr_ProfileName, ipAddr);
                fl.WriteLine(LogType.TRACE, "  {0}/{1}/{2} = '{3}'", driverProfile.DeviceType, driverID, Reconnect_ProfileName, comReconnect.ToString());
                fl.WriteLine(LogType.TRACE, "  {0}/{1}/{2} = '{3}'", driverProfile.DeviceType, driverID, logType_ProfileName, logType);
                fl.WriteLine(LogType.TRACE, "  {0}/{1}/{2} = '{3}'", driverProfile.DeviceType, driverID, useConsole_ProfileName, useConsole.ToString());
            }
        }

        /// <summary>
        /// Write the device configuration to the  ASCOM  Profile store
        /// </summary>
        internal void WriteProfile()
        {
            fl.WriteLine(LogType.DEBUG, "Telescope::WriteProfile()");
            using (Profile driverProfile = new Profile())
            {
                driverProfile.DeviceType = "Telescope";
                // The network flag is always written, but only the settings for the active mode
                // are stored. The other mode's previous values remain in the profile.
                driverProfile.WriteValue(driverID, isWifi_ProfileName, isWifi.ToString());
                if( isWifi )
                {
                    driverProfile.WriteValue(driverID, ipAddr_ProfileName, ipAddr);
                }
                else
                {
                    driverProfile.WriteValue(driverID, comPort_ProfileName, comPort);
                    driverProfile.WriteValue(driverID, Reconnect_ProfileName, comReconnect.ToString());
                }
                driverProfile.WriteValue(driverID, logType_ProfileName, logType.ToString());
                driverProfile.WriteValue(driverID, useConsole_ProfileName, useConsole.ToString());

                // Applies the new log level straight away so the lines that follow use it.
                fl.Level(logType);
                fl.WriteLine(LogType.TRACE, "  {0}/{1}/{2} = '{3}'", driverProfile.DeviceType, driverID, isWifi_ProfileName, isWifi.ToString());
                fl.WriteLine(LogType.TRACE, "  {0}/{1}/{2} = '{3}'", driverProfile.DeviceType, driverID, ipAddr_ProfileName, ipAddr);
                fl.WriteLine(LogType.TRACE, "  {0}/{1}/{2} = '{3}'", driverProfile.DeviceType, driverID, comPort_ProfileName, comPort);
                fl.WriteLine(LogType.TRACE, "  {0}/{1}/{2} = '{3}'", driverProfile.DeviceType, driverID, Reconnect_ProfileName, comReconnect.ToString());
                fl.WriteLine(LogType.TRACE, "  {0}/{1}/{2} = '{3}'", driverProfile.DeviceType, driverID, logType_ProfileName, logType);
                fl.WriteLine(LogType.TRACE, "  {0}/{1}/{2} = '{3}'", driverProfile.DeviceType, driverID, useConsole_ProfileName, useConsole.ToString());
            }
        }

        /// <summary>
        /// Log helper function that takes identifier and message strings
        /// </summary>
        /// <param name="identifier"></param>
        /// <param name="message"></param>
        internal static void LogMessage(string identifier, string message, params object[] args)
        {
        }

        #endregion
    }
}
