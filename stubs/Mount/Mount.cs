// Stand-in for the mount controller (a device, not rebuilt): a plain program on 127.0.0.1:4030 that keeps
// the mount's state, answers the commands the server and driver send from that state, and sends the
// status frames a few times a second. Slews finish at once.
// Start: mono MountStandIn.exe [mount type: 0 German (default), 1 alt-az, 2 or 3 fork]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MountStandIn
{
    public class Mount
    {
        const long Steps = 0x100000;                // steps per turn of each axis
        const long MaxSpeed = 1200;                 // sidereal multiples
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        readonly object lockState = new object();
        readonly List<NetworkStream> clients = new List<NetworkStream>();
        TcpListener listener;
        Timer statusTimer;

        readonly int mountType;
        double ra = 6.0, dec = 30.0;                // hours, degrees
        double targetRa, targetDec, targetAz, targetAlt;
        bool altAzTarget;
        double latitude = 37.5, longitude = -127.0; // degrees, longitude west positive
        double timeZone = -9.0;                     // hours added to local time to get UTC
        TimeSpan clockOffset = TimeSpan.Zero;
        DateTime localDate = DateTime.Today;
        bool tracking = true, parked, synced;
        int trackingRate;
        int parkHaSec = 0, parkDecSec = 90 * 3600;  // hour angle in seconds of time, declination in seconds of degree
        double guideRate = 0.5;
        double moveRa, moveDec;                     // sidereal multiples
        DateTime lastTick = DateTime.UtcNow, lastCommand = DateTime.UtcNow;

        public static void Main(string[] args)
        {
            new Mount(args.Length > 0 ? int.Parse(args[0]) : 0).Start();
            Console.WriteLine("Mount stand-in on 127.0.0.1:4030");
            Thread.Sleep(Timeout.Infinite);
        }

        public Mount(int mountType)
        {
            this.mountType = mountType;
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, 4030);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            statusTimer = new Timer(s => Send(null, Status()), null, 250, 250);
        }

        void Accept()
        {
            while (true)
            {
                NetworkStream stream = listener.AcceptTcpClient().GetStream();
                lock (clients)
                    clients.Add(stream);
                new Thread(() => Serve(stream)) { IsBackground = true }.Start();
            }
        }

        void Serve(NetworkStream stream)
        {
            var input = new StringBuilder();
            var buffer = new byte[1024];
            try
            {
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    input.Append(Encoding.UTF8.GetString(buffer, 0, n));
                    string text = input.ToString();
                    int end = text.LastIndexOf('#');
                    if (end < 0)
                        continue;
                    input.Remove(0, end + 1);
                    foreach (string command in text.Substring(0, end).Split('#'))
                    {
                        try
                        {
                            if (command.StartsWith(":"))
                                Send(stream, Execute(command));
                        }
                        catch (FormatException) { }     // a command it can't read is ignored
                    }
                }
            }
            catch (Exception) { }
            lock (clients)
                clients.Remove(stream);
            stream.Close();
        }

        // to one client, or to all when stream is null
        void Send(NetworkStream stream, string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lock (clients)
                foreach (NetworkStream client in stream == null ? clients.ToArray() : new[] { stream })
                {
                    try { client.Write(bytes, 0, bytes.Length); }
                    catch (Exception) { }
                }
        }

        string Execute(string c)
        {
            lock (lockState)
            {
                Advance();
                lastCommand = DateTime.UtcNow;
                if (c.StartsWith(":\\GE")) return c.Substring(4);
                if (c == ":\\GPn") return "1#";
                if (c == ":GD") return Dms(dec, "+") + "#";
                if (c == ":GR") return Dms(Norm(ra, 24), "") + "#";
                if (c == ":Gg1") return Dms(longitude, "+") + "#";
                if (c == ":Gt1") return Dms(latitude, "+") + "#";
                if (c == ":GG") return timeZone.ToString(inv) + "#";
                if (c == ":GVD") return "Dec 18 2026#";
                if (c == ":GVT") return "12:00:00#";
                if (c == ":GVN") return "2.1.0#";
                if (c == ":GVP") return "StandIn#";
                if (c.StartsWith(":\\Ghh")) return (c == ":\\Ghh0" ? parkHaSec : 0) + "#";     // slot 0 is set by :hS, 1 to 3 are empty
                if (c.StartsWith(":\\Ghd")) return (c == ":\\Ghd0" ? parkDecSec : 0) + "#";
                if (c.StartsWith(":\\Ghn")) return (c == ":\\Ghn0" ? "Park0" : "") + "#";
                if (c == ":\\IC") return Frame("C", Hex(Steps), Hex(Steps), Hex(MaxSpeed), Hex(MaxSpeed), Hex(Sec(longitude)), Hex(Sec(latitude)), Hex(Sec(timeZone)), "StandIn", "2.1.0", "Dec 18 2026", "12:00:00", "1");
                if (c == ":\\?tr") return Status();
                if (c == ":MS" || c == ":CM")
                {
                    if (altAzTarget)
                    {
                        double ha;
                        Rotate(targetAz - 180, targetAlt, 90 - latitude, out ha, out dec);
                        ra = Norm(Lst() - ha / 15, 24);
                    }
                    else
                    {
                        ra = targetRa;
                        dec = targetDec;
                    }
                    synced |= c == ":CM";
                    return "";
                }
                if (c == ":Q") moveRa = moveDec = 0;
                else if (c.StartsWith(":Me*")) moveRa = Number(c);
                else if (c.StartsWith(":Mw*")) moveRa = -Number(c);
                else if (c.StartsWith(":Mn*")) moveDec = Number(c);
                else if (c.StartsWith(":Ms*")) moveDec = -Number(c);
                else if (c.StartsWith(":Mg")) Guide(c[3], Number(c) / 1000.0);
                else if (c == ":hP1") return Park(true);
                else if (c == ":hP0") return Park(false);
                else if (c == ":hS")
                {
                    parkHaSec = (int)Math.Round(Norm(Lst() - ra + 12, 24) * 3600) - 12 * 3600;
                    parkDecSec = (int)Math.Round(dec * 3600);
                }
                else if (c == ":\\t0" || c == ":\\t1") tracking = c == ":\\t0";
                else if (c.StartsWith(":\\T")) trackingRate = c[3] - '0';
                else if (c.StartsWith(":Sr")) { targetRa = Angle(c) / 3600; altAzTarget = false; }
                else if (c.StartsWith(":Sd")) { targetDec = Angle(c) / 3600; altAzTarget = false; }
                else if (c.StartsWith(":Sz")) { targetAz = Angle(c) / 3600; altAzTarget = true; }
                else if (c.StartsWith(":Sa")) { targetAlt = Angle(c) / 3600; altAzTarget = true; }
                else if (c.StartsWith(":St")) latitude = Angle(c) / 3600;
                else if (c.StartsWith(":Sg")) longitude = Angle(c) / 3600;
                else if (c.StartsWith(":SG")) timeZone = Number(c);
                else if (c.StartsWith(":SC")) localDate = DateTime.ParseExact(c.Substring(3).Trim(), "MM/dd/yy", inv);
                else if (c.StartsWith(":SL")) clockOffset = localDate + TimeSpan.Parse(c.Substring(3).Trim(), inv) + TimeSpan.FromHours(timeZone) - DateTime.UtcNow;
                return "";
            }
        }

        string Park(bool park)
        {
            if (park)
            {
                ra = Norm(Lst() - parkHaSec / 3600.0, 24);
                dec = parkDecSec / 3600.0;
                moveRa = moveDec = 0;
            }
            parked = park;
            tracking = !park;
            return Frame("M", park ? "Parked" : "Unparked");
        }

        void Guide(char direction, double seconds)
        {
            // The whole guide pulse is added to the position at once, where a physical mount moves
            // at the guide rate for the length of the pulse.
            double arcsec = guideRate * 15.0 * seconds;
            if (direction == 'n') dec += arcsec / 3600;
            if (direction == 's') dec -= arcsec / 3600;
            if (direction == 'e') ra += arcsec / 15 / 3600;
            if (direction == 'w') ra -= arcsec / 15 / 3600;
        }

        // the axes move by their speeds; the sky turns under a mount that doesn't track
        void Advance()
        {
            DateTime now = DateTime.UtcNow;
            double seconds = (now - lastTick).TotalSeconds;
            lastTick = now;
            ra = Norm(ra + (moveRa + (tracking ? 0 : 1.0027379)) * seconds / 3600, 24);
            dec = Math.Max(-90, Math.Min(90, dec + moveDec * 15 * seconds / 3600));
        }

        string Status()
        {
            lock (lockState)
            {
                Advance();
                long primary, secondary;
                if (mountType == 1)     // axes in azimuth from the south, westward, and altitude
                {
                    double az, alt;
                    Rotate((Lst() - ra) * 15, dec, latitude - 90, out az, out alt);
                    primary = (long)(Norm(az, 360) / 360 * Steps);
                    secondary = (long)(alt / 360 * Steps);
                }
                else
                {
                    primary = (long)(Norm(ra, 24) / 24 * Steps);
                    secondary = (long)(dec / 360 * Steps);
                }
                double speedRa = (tracking ? 1.0 : 0.0) + moveRa;
                return Frame("P", Hex(primary), Hex(secondary), Hex(mountType))
                    + Frame("T", Hex(Sec(targetRa)), Hex(Sec(targetDec)))
                    + Frame("t", Hex((long)(DateTime.UtcNow - lastCommand).TotalSeconds), Hex(1800))
                    + Frame("g", guideRate.ToString("0.00", inv))
                    + Frame("X", speedRa.ToString("0.000", inv), moveDec.ToString("0.000", inv))
                    + Frame("S", tracking ? "0" : "1", parked ? Hex(99) : "0", synced ? "1" : "0", "0", Hex(trackingRate), "0")
                    + Frame("L", Hex(Sec(longitude)), Hex(Sec(latitude)), Hex(Sec(timeZone)));
            }
        }

        // local sidereal time of the mount's clock, hours
        double Lst()
        {
            double d = (DateTime.UtcNow + clockOffset).ToOADate() + 2415018.5 - 2451545.0;
            return Norm(18.697374558 + 24.06570982441908 * d - longitude / 15, 24);
        }

        // turns the sphere about the east-west axis: horizon (azimuth from south, altitude) to hour angle and
        // declination with tilt 90 - latitude, and back with latitude - 90; degrees
        static void Rotate(double lon, double lat, double tilt, out double lon2, out double lat2)
        {
            double r = Math.PI / 180;
            double x = Math.Cos(lat * r) * Math.Cos(lon * r), y = Math.Cos(lat * r) * Math.Sin(lon * r), z = Math.Sin(lat * r);
            double c = Math.Cos(tilt * r), s = Math.Sin(tilt * r);
            lon2 = Math.Atan2(y, x * c + z * s) / r;
            lat2 = Math.Asin(z * c - x * s) / r;
        }

        static string Frame(string key, params string[] fields)
        {
            return "\x01*<" + key + ":" + string.Join(",", fields) + ">\x02";
        }

        static string Hex(long value)
        {
            return (value < 0 ? "-" : "") + Math.Abs(value).ToString("X");
        }

        static long Sec(double value)
        {
            return (long)Math.Round(value * 3600);
        }

        static double Norm(double value, double range)
        {
            value %= range;
            return value < 0 ? value + range : value;
        }

        static string Dms(double value, string plus)
        {
            long sec = Sec(Math.Abs(value));
            return string.Format("{0}{1:00}:{2:00}:{3:00}", value < 0 ? "-" : plus, sec / 3600, sec / 60 % 60, sec % 60);
        }

        // the number that ends a command, as in ":Me*240.5" or ":Mgn500" or ":SG-9"
        static double Number(string command)
        {
            return double.Parse(Regex.Match(command, @"-?[\d.]+$").Value, inv);
        }

        // the sexagesimal argument of a command, as in ":Sd -37*58:22" or ":Sg 127*00.00", in seconds
        static double Angle(string command)
        {
            Match m = Regex.Match(command, @"(-?)(\d+)\D(\d+)\D(\d+)");
            double sec = int.Parse(m.Groups[2].Value) * 3600 + int.Parse(m.Groups[3].Value) * 60 + int.Parse(m.Groups[4].Value);
            return m.Groups[1].Value == "-" ? -sec : sec;
        }
    }
}
