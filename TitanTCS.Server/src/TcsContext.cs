/*
 * Drives a telescope controller over a serial or Wi-Fi link and keeps a local copy of its
 * observatory, mount, configuration and firmware state, copying the whole state to shared memory
 * after each change. Outgoing commands go through SendCommand. ReadPolling gathers incoming bytes
 * in one buffer, pulls out unsolicited frames bounded by 0x01 and 0x02, and routes them through
 * ProcessSpare to the ParseAsync_ handlers. Whatever stays in the buffer is read as the reply to a
 * request: SendCommandWithResponse sends, WaitResponse polls until a backslash-led reply is
 * complete, and GetToken cuts out the value. Open runs the port-ID, configuration and parking
 * queries in that order before reporting success, and three lock objects keep sending,
 * request/response exchanges and buffer access apart.
 */
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using System;
using System.Globalization;
using System.Threading;

namespace ASCOM.TitanTCS
{
    /// <summary>
    /// One instance owns one link: the input buffer, the cached state in info and firmware, and the
    /// shared memory block all belong to the port Open last connected.
    /// </summary>
    public class TcsContext
    {
        /// <summary>
        /// Cached controller state; parsers and Query_ methods write into it and then copy the
        /// whole structure to shared memory with share.Write.
        /// </summary>
        public TcsInfo info;
        public FirmwareInfo firmware;
        /// <summary>
        /// Filled by Open from the reply to the port-ID query; it stays unchanged if that query
        /// fails.
        /// </summary>
        public string tcsPortID;

        /// <summary>
        /// Used here only to format degrees and hours for log lines.
        /// </summary>
        private readonly Util utilities = new Util();
        /// <summary>
        /// Created for the port in Open and closed in Close; every update of info is mirrored into
        /// it.
        /// </summary>
        private ShareMem share;
        /// <summary>
        /// Four parking slots, indexed 0 to 3; the index is also embedded in each parking query
        /// command.
        /// </summary>
        public ParkingInfo[] parking;

        /// <summary>
        /// Guards _InputString, which ReadPolling appends to while WaitResponse and GetToken trim
        /// and drain it.
        /// </summary>
        readonly object lockPolling;
        /// <summary>
        /// Serializes writes to the link. Open holds it for its whole handshake, and because C#
        /// locks are reentrant, the SendCommand calls Open makes on the same thread still get
        /// through.
        /// </summary>
        readonly object lockSend;
        /// <summary>
        /// Lets only one request/response exchange run at a time, so two callers never read each
        /// other's replies from the shared buffer.
        /// </summary>
        readonly object lockResponse;

        /// <summary>
        /// Receive buffer: ReadPolling cuts out complete 0x01…0x02 frames, and the remaining text
        /// accumulates until GetToken takes a reply.
        /// </summary>
        string _InputString = "";
        /// <summary>
        /// Loop bound for WaitResponse, stepped by 2 with a 2 ms sleep per pass, which allows about
        /// 125 polls.
        /// </summary>
        int ResponseTimeout = 250;

        FileLogger fl;
        /// <summary>
        /// Close is called from many error paths as well as by callers, so Closed can fire once for
        /// each of those calls.
        /// </summary>
        public event EventHandler<EventArgs> Opened;
        public event EventHandler<EventArgs> Closed;
        /// <summary>
        /// Rx carries each non-empty chunk read from the link, Tx each command written, and
        /// LogMessage the text of message frames and of unclaimed star-prefixed frames.
        /// </summary>
        public event EventHandler<SerialEventArgs> Rx;
        public event EventHandler<SerialEventArgs> Tx;
        public event EventHandler<SerialEventArgs> LogMessage;

        public TcsNetwork _network;

        /// <summary>
        /// Builds the network and shared-memory helpers around the given logger and initializes
        /// every part of the cached state, so readers see defined values before any connection
        /// exists.
        /// </summary>
        public TcsContext(FileLogger fl) 
        {
            this.fl = fl;

            _network = new TcsNetwork(fl);

            share = new ShareMem(fl);

            fl.WriteLine(LogType.API, "TcsContext:TcsContext()");

            lockSend = new object();
            lockResponse = new object();
            lockPolling = new object();

            info = default(TcsInfo);
            info.obs.Init();
            info.mount.Init();
            info.mountconfig.Init();

            firmware = new FirmwareInfo();

            // QueryParkingAll loops to parking.Length, so the number of slots created here sets
            // how many slots are queried.
            parking = new ParkingInfo[4];
            parking[0] = new ParkingInfo();
            parking[1] = new ParkingInfo();
            parking[2] = new ParkingInfo();
            parking[3] = new ParkingInfo();

            _InputString = "";
        }

        public string PortName()
        {
            return _network.PortName();
        }
        /// <summary>
        /// Returns a reference, so callers change info.mount in place; such changes reach shared
        /// memory only on the next share.Write.
        /// </summary>
        public ref MountInfo GetMountInfo()
        {
            return ref info.mount;
        }
        /// <summary>
        /// Returns true at once if the link is already open, without repeating the handshake.
        /// Otherwise it opens Wi-Fi or serial, creates shared memory, writes three '#' characters,
        /// and accepts the connection only if the port-ID query, the configuration query and the
        /// firmware version check all pass. Any failed step or exception ends in Close, so the
        /// return value is then false.
        /// </summary>
        public bool Open(bool isWifi, string portname, int bps)
        {
            fl.WriteLine(LogType.API, "TcsContext:Open({0}, {1}, {2})", isWifi, portname, bps);

            if (_network.IsOpen())
                return true;

            // Held across the whole handshake so no other SendCommand writes to the link until
            // Open finishes.
            lock (lockSend)
            {
                try
                {
                    // Clearing the buffer drops bytes left from a previous session before the new
                    // link starts reading.
                    _InputString = "";
                    if (isWifi)
                    {
                        _network.OpenWifi(portname);
                    }
                    else
                    {
                        _network.OpenSerial(portname, bps);
                    }
                    fl.WriteLine(LogType.API, "TcsContext:Open() : Open 1");

                    // Shared memory is created for this port name before any query, so the first
                    // parsed frame already has somewhere to write.
                    share.Create(portname);

                    Opened?.Invoke(this, EventArgs.Empty);

                    // The sleeps give the link time around the '#' string. The buffer is cleared
                    // after the second sleep so any reply to it is not taken as the answer to the
                    // port-ID query.
                    Thread.Sleep(100);

                    fl.WriteLine(LogType.API, "TcsContext:Open() : Open 2");

                    Write("###");

                    fl.WriteLine(LogType.API, "TcsContext:Open() : Open 3");

                    Thread.Sleep(200);

                    _InputString = "";

                    // The port-ID reply goes straight into tcsPortID; the later steps run only if
                    // it arrives.
                    if (Query_String("#:\\GPn#", ref tcsPortID))
                    {
                        fl.WriteLine(LogType.API, "TcsContext:Open() : Open 4");

                        if (QueryConfig())
                        {
                            fl.WriteLine(LogType.API, "TcsContext:Open() : Open 5");
                            // Compared as text, not as numbers: the version reported by the
                            // configuration frame must sort at or after "1.9.0".
                            if (firmware.Version.CompareTo("1.9.0") >= 0)
                            {
                                fl.WriteLine(LogType.API, "TcsContext:Open() : Open 6");
                                // Parking slots are read only on the success path, and their query
                                // results do not affect the return value.
                                QueryParkingAll();
                                fl.WriteLine(LogType.API, "TcsContext:Open() : Open 7");
                                return _network.IsOpen();
                            }
                        }
                    }

                    // Reached when any handshake step fails; closing the link makes the final
                    // IsOpen check return false.
                    fl.WriteLine(LogType.API, "TcsContext:Open() : Open 8");
                    Close();
                }
                catch (Exception e)
                {
                    fl.WriteLine(LogType.API, "Exception : {0}", e.ToString());
                    Close();
                }
                fl.WriteLine(LogType.API, "TcsContext:Open() : Open 9");
            }
            return _network.IsOpen();
        }
        /// <summary>
        /// Closes the link and the shared memory and raises Closed. SendCommand also calls it when
        /// it finds the link closed, as do the exception paths of Write, ReadExisting, ReadPolling,
        /// WaitResponse, ProcessSpare and ParseSpareInfo.
        /// </summary>
        public void Close()
        {
            fl.WriteLine(LogType.API, "TcsContext:Close()");

            _network.Close();

            share.Close();

            Closed?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Releases only the network object; shared memory is released by Close.
        /// </summary>
        public void Dispose()
        {
            fl.WriteLine(LogType.API, "TcsContext:Dispose()");
            _network.Dispose();
        }
        public bool IsOpen()
        {
            fl.WriteLine(LogType.API, "TcsContext:IsOpen() {0}", _network.IsOpen().ToString());
            return _network.IsOpen();
        }
        /// <summary>
        /// Queries declination first, then right ascension, each directly into info.mount. Shared
        /// memory is written only when both succeed, but a successful declination query has already
        /// updated info.mount.DEC even if the right ascension query then fails.
        /// </summary>
        public bool QueryMount()
        {
            if (Query_Declination(ref info.mount.DEC))
            {
                if (Query_RightAscension(ref info.mount.RA))
                {
                    share.Write(ref info);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Split response
        /// </summary>
        public string[] SplitResponse(string response, string key)
        {
            string[] tokens = null;

            int start = response.LastIndexOf(key);
            if (start >= 0)
            {
                response = response.Substring(start + key.Length);
                tokens = response.Split(new char[] { ',', '>' });
            }
            return tokens;
        }
        /// <summary>
        /// Split text response 
        /// </summary>
        public string[] SplitTextFromResponse(string response, string key)
        {
            string[] tokens = null;

            int start = response.LastIndexOf(key);
            if (start >= 0)
            {
                response = response.Substring(start + key.Length);
                tokens = response.Split(new char[] { '>' });
            }
            return tokens;
        }
        /// <summary>
        /// Query Config
        /// </summary>
        public bool QueryConfig()
        {
            fl.WriteLine(LogType.API, "TcsContext:QueryConfig()");

            ElapseTick sw = new ElapseTick();

            SendCommand("#:\\IC#");
            for (int i = 0; i < 500; i++)
            {
                ReadPolling();
                if (firmware.Version.CompareTo("1.9.0") >= 0)     // the config came, from a firmware that Open takes
                    return true;
                Thread.Sleep(2);
            }
            fl.WriteLine(LogType.API, "TcsContext::QueryConfig() {0} ms", sw.ms);
            return false;
        }
        /// <summary>
        /// Expects at least 11 values: total steps and maximum speeds for both axes, longitude,
        /// latitude, time zone, then firmware product, version, date and time. An optional 12th
        /// value is the board version. Empty fields keep their old values. A parse exception sets
        /// bHasError and returns false without writing shared memory.
        /// </summary>
        public bool ParseAsync_Config(string sToken, ref bool bHasError)
        {
            fl.WriteLine(LogType.API, "TcsContext:ParseAsync_Config()");

            bool haveResult = false;
            try
            {
                string[] tokens = SplitResponse(sToken, "<C:");
                // With exactly 11 values, the trailing '>' makes tokens[11] an empty string, which
                // the length check below skips.
                if ((tokens != null) && (tokens.Length >= 11))
                {
                    if (tokens[0].Length > 0)
                        info.mountconfig.TotStepPrimary = MyUtil.Hex2Long(tokens[0]);

                    if (tokens[1].Length > 0)
                        info.mountconfig.TotStepSecondary = MyUtil.Hex2Long(tokens[1]);

                    if (tokens[2].Length > 0)
                        info.mountconfig.MaxSpeedRA = MyUtil.Hex2Long(tokens[2]);

                    if (tokens[3].Length > 0)
                        info.mountconfig.MaxSpeedDEC = MyUtil.Hex2Long(tokens[3]);

                    // Longitude and latitude are kept as integer seconds, the unit LongitudeSec
                    // and the /3600.0 conversions elsewhere work with.
                    if (tokens[4].Length > 0)
                        info.obs.Longitude = (int)MyUtil.Hex2Long(tokens[4]);

                    if (tokens[5].Length > 0)
                        info.obs.Latitude = (int)MyUtil.Hex2Long(tokens[5]);

                    // Time zone arrives in seconds, and dividing by 3600 gives hours: 32400
                    // becomes 9.0 and -18000 becomes -5.0.
                    if (tokens[6].Length > 0)
                        info.obs.TimeZone = MyUtil.Hex2Long(tokens[6]) / 3600.0;

                    if (tokens[7].Length > 0)
                        firmware.Product = tokens[7];

                    if (tokens[8].Length > 0)
                        firmware.Version = tokens[8];

                    if (tokens[9].Length > 0)
                        firmware.Date = tokens[9];

                    if (tokens[10].Length > 0)
                        firmware.Time = tokens[10];

                    if (tokens.Length >= 12)
                    {
                        if (tokens[11].Length > 0)
                            info.BoardVersion = (int)MyUtil.Hex2Long(tokens[11]);
                    }
                    share.Write(ref info);
                    haveResult = true;
                }
            }
            catch (Exception e)
            {
                bHasError = true;
                fl.WriteLine(LogType.API, "ParseAsync_Config Exception : {0}, '{1}'", e.Message, sToken);
            }
            return haveResult;
        }
        #region Coordinate related....
        /// <summary>
        /// A latitude of zero counts as northern; exactly one of isNorthernSky and isSouthernSky is
        /// true for any latitude.
        /// </summary>
        public bool isNorthernSky()
        {
            return (info.obs.Latitude >= 0);
        }
        public bool isSouthernSky()
        {
            return (info.obs.Latitude < 0);
        }
        /// <summary>
        /// Wraps value into [from, to) by adding or subtracting the span to − from as often as
        /// needed, and reports whether any change was made. With from 0 and to 24, 25 becomes 1 and
        /// -3 becomes 21, both returning true; 24 itself becomes 0. The span must be positive for
        /// the loop to end.
        /// </summary>
        public bool RangeLimit(ref long value, long from, long to)
        {
            bool bRange = false;
            do
            {
                if (value < from)
                {
                    value += (to - from);
                    bRange = true;
                    continue;
                }
                if (value >= to)
                {
                    value -= (to - from);
                    bRange = true;
                    continue;
                }
                break;
            }
            while (true);
            return bRange;
        }
        /// <summary>
        /// Same wrapping for a double: with 0 and 24, 23.9 stays unchanged and returns false, while
        /// -0.5 becomes 23.5.
        /// </summary>
        public bool RangeLimit(ref double value, long from, long to)
        {
            bool bRange = false;
            do
            {
                if (value < from)
                {
                    value += (to - from);
                    bRange = true;
                    continue;
                }
                if (value >= to)
                {
                    value -= (to - from);
                    bRange = true;
                    continue;
                }
                break;
            }
            while (true);
            return bRange;
        }
        /// <summary>
        /// Maps a raw axis reading, whose declination can run past the poles, back to normal RA and
        /// Dec, and decides the flip state and pier side for this mount type. A declination at or
        /// above 90, or below -90, means the reading is past the pole, so RA moves by 12 hours and
        /// is wrapped into 0 to 24.
        /// </summary>
        public void CalcFlip(double Ra, double Ha, double Dec, ref double newRA, ref double newDEC, ref bool flip, ref PierSide pierSide)
        {
            newRA = Ra;
            newDEC = Dec;
            // Example: RA 5 and Dec 100 in the north give RA 17, flip true, and Dec 180 − 100 =
            // 80. Dec exactly 90 still shifts RA but neither sets flip nor folds.
            if ((newDEC >= (90)) || (newDEC < -90))
                newRA = newRA + 12;
            if (newRA < 0)
                newRA = newRA + 24;
            if (newRA >= 24)
                newRA = newRA - 24;
            // Only the hemisphere's own pole sets flip: beyond +90 in the north, below -90 in the
            // south. Pier side depends only on Ha, with -6 hours as the boundary: below it is
            // west, otherwise east.
            if (isNorthernSky())
            {
                if (newDEC > (90))
                {
                    flip = true;
                }
                else
                {
                    flip = false;
                }

                if (Ha < -6.0)
                {
                    pierSide = PierSide.pierWest;
                }
                else
                {
                    pierSide = PierSide.pierEast;
                }
            }
            else if (isSouthernSky())
            {
                if (newDEC < -90)
                {
                    flip = true;
                }
                else
                {
                    flip = false;
                }

                if (Ha < -6.0)
                {
                    pierSide = PierSide.pierWest;
                }
                else
                {
                    pierSide = PierSide.pierEast;
                }
            }
            // Folds back into -90 to 90: Dec -100 first becomes 260, then 180 − 260 = -80; Dec 100
            // becomes 80.
            if (newDEC < -90)
            {
                newDEC = newDEC + 360;
            }
            if (newDEC > 90)
            {
                newDEC = 180 - newDEC;
            }
        }
        /// <summary>
        /// Same RA and Dec folding and flip rule as CalcFlip; the only difference is that pier side
        /// switches at hour angle 0 instead of -6.
        /// </summary>
        public void CalcFlip_Fork(double Ra, double Ha, double Dec, ref double newRA, ref double newDEC, ref bool flip, ref PierSide pierSide)
        {
            newRA = Ra;
            newDEC = Dec;
            if ((newDEC >= (90)) || (newDEC < -90))
                newRA = newRA + 12;
            if (newRA < 0)
                newRA = newRA + 24;
            if (newRA >= 24)
                newRA = newRA - 24;
            if (isNorthernSky())
            {
                if (newDEC > (90))
                {
                    flip = true;
                }
                else
                {
                    flip = false;
                }

                if (Ha < 0)
                {
                    pierSide = PierSide.pierWest;
                }
                else
                {
                    pierSide = PierSide.pierEast;
                }
            }
            else if (isSouthernSky())
            {
                if (newDEC < -90)
                {
                    flip = true;
                }
                else
                {
                    flip = false;
                }
                if (Ha < 0)
                {
                    pierSide = PierSide.pierWest;
                }
                else
                {
                    pierSide = PierSide.pierEast;
                }
            }
            if (newDEC < -90)
            {
                newDEC = newDEC + 360;
            }

            if (newDEC > 90)
            {
                newDEC = 180 - newDEC;
            }
        }
        /// <summary>
        /// Cosine and sine of an angle given in degrees.
        /// </summary>
        double cs(double x)
        {
            return Math.Cos(x * (Math.PI / 180.0));
        }
        double sn(double x)
        {
            return Math.Sin(x * (Math.PI / 180.0));
        }
        /// <summary>
        /// Converts Cartesian x, y, z to radius r, elevation theta above the x-y plane and azimuth
        /// phi around z, both angles in radians from Atan2. Example: (1, 1, 0) gives r ≈ 1.414,
        /// theta 0 and phi π/4.
        /// </summary>
        void polar(double x, double y, double z, ref double r, ref double theta, ref double phi)
        {
            double r2 = x * x + y * y;
            r = Math.Sqrt(r2 + z * z);
            phi = Math.Atan2(y, x);
            r2 = Math.Sqrt(r2);
            theta = Math.Atan2(z, r2);
        }

        /// <summary>
        /// Rotates an altitude/azimuth direction, both in degrees, into the equatorial frame using
        /// the site latitude, which is stored in seconds and converted to degrees first. The
        /// rotated vector's azimuth becomes hour angle and its elevation becomes declination.
        /// Example: alt 90 gives x = cos(lat), y = 0 and z = sin(lat), so hour angle 0 and
        /// declination equal to the latitude.
        /// </summary>
        void AltAz2HaDec(double alt, double az, ref double ha, ref double dec)
        {
            double r = 0.0;
            double latitude = info.obs.Latitude / 3600.0;

            double cy = cs(latitude);
            double sy = sn(latitude);
            double ca = cs(alt);
            double sa = sn(alt);
            double ct = cs(az);
            double x = ca * sy * ct + sa * cy;
            double y = ca * sn(az);
            double z = sa * sy - ca * cy * ct;
            polar(x, y, z, ref r, ref dec, ref ha);

            ha = ha * 3.819718634205488;    //  12 / 3.14159265358979323846264338;
            dec = dec * 57.29577951308232;  //  180 / 3.14159265358979323846264338;
        }
        #endregion

        /// <summary>
        /// Updates longitude, latitude and time zone from a location frame; the time zone arrives
        /// in seconds and is stored in hours, as in ParseAsync_Config. A frame with fewer than
        /// three values is ignored without an error.
        /// </summary>
        public bool ParseAsync_Location(string sToken, ref bool bHasError)
        {
            fl.WriteLine(LogType.API, "TcsContext:ParseAsync_Location()");

            bool haveResult = false;
            try
            {
                string[] tokens = SplitResponse(sToken, "<L:");
                if ((tokens != null) && (tokens.Length >= 3))
                {
                    if (tokens[0].Length > 0)
                        info.obs.Longitude = (int)MyUtil.Hex2Long(tokens[0]);
                    if (tokens[1].Length > 0)
                        info.obs.Latitude = (int)MyUtil.Hex2Long(tokens[1]);
                    if (tokens[2].Length > 0)
                        info.obs.TimeZone = MyUtil.Hex2Long(tokens[2]) / 3600.0;

                    share.Write(ref info);
                    haveResult = true;
                }
            }
            catch (Exception e)
            {
                bHasError = true;
                fl.WriteLine(LogType.API, "ParseAsync_Location Exception : {0}, '{1}'", e.Message, sToken);
            }

            return haveResult;
        }
        /// <summary>
        /// Turns raw axis step counts into RA, Dec, hour angle, flip state and pier side. The
        /// values are primary and secondary step counts, then optionally a mount type and a second
        /// primary-axis count, Primary2Step. A successful parse always writes shared memory and
        /// logs the RA and Dec before and after folding.
        /// </summary>
        public bool ParseAsync_Position(string sToken, ref bool bHasError)
        {
            fl.WriteLine(LogType.API, "TcsContext:ParseAsync_Position()");

            bool haveResult = false;
            try
            {
                string[] tokens = SplitResponse(sToken, "<P:");
                if ((tokens != null) && (tokens.Length >= 2))
                {
                    // A zero total means no configuration frame has been parsed yet, so the step
                    // value is not taken.
                    if ((tokens[0].Length > 0) && (info.mountconfig.TotStepPrimary > 0))
                        info.mount.PrimaryStep = MyUtil.Hex2Long(tokens[0]);

                    if ((tokens[1].Length > 0) && (info.mountconfig.TotStepSecondary > 0))
                        info.mount.SecondaryStep = MyUtil.Hex2Long(tokens[1]);

                    if (tokens.Length >= 3)
                    {
                        if (tokens[2].Length > 0)
                            info.mount.MountType = (int)MyUtil.Hex2Long(tokens[2]);
                    }
                    // When the fourth value is present, hour angle comes from Primary2Step instead
                    // of from RA and lst.
                    bool isHaFromEncoder = false;
                    if (tokens.Length >= 4)
                    {
                        if (tokens[3].Length > 0)
                        {
                            info.mount.Primary2Step = (int)MyUtil.Hex2Long(tokens[3]);
                            isHaFromEncoder = true;
                        }
                    }

                    // lst is computed from the longitude after converting it from seconds to
                    // degrees.
                    double lst = Coord.LMST(LongitudeSec / 3600.0);

                    // Mount type 1 takes the alt-az path: both axes become angles in degrees and
                    // go through AltAz2HaDec, and the result is then passed through Coord.RA2LHA
                    // with lst.
                    if (info.mount.MountType == 1)
                    {
                        double alt = (double)info.mount.PrimaryStep / info.mountconfig.TotStepPrimary * 360;
                        double az = (double)info.mount.SecondaryStep / info.mountconfig.TotStepSecondary * 360;
                        AltAz2HaDec(az, alt, ref info.mount.oRA, ref info.mount.oDEC);
                        info.mount.oRA = Coord.RA2LHA(info.mount.oRA, lst);
                    }
                    else
                    {
                        // Other types map steps linearly. With TotStepPrimary 4000 and PrimaryStep
                        // 1000, oRA is 1000 / 4000 × 24 = 6 hours; SecondaryStep 500 of 4000 gives
                        // oDEC 45 degrees.
                        info.mount.oRA = (double)info.mount.PrimaryStep / info.mountconfig.TotStepPrimary * 24;
                        info.mount.oDEC = (double)info.mount.SecondaryStep / info.mountconfig.TotStepSecondary * 360;
                        info.mount.oHA = (double)info.mount.Primary2Step / info.mountconfig.TotStepPrimary * 24;
                    }

                    double ra = info.mount.oRA;
                    double dec = info.mount.oDEC;
                    // Only RA is wrapped into 0 to 24 here. Dec may still lie beyond ±90, which
                    // the flip routines rely on to detect a pole crossing.
                    RangeLimit(ref ra, 0, 24);
                    if (!isHaFromEncoder)
                    {
                        info.mount.HA = Coord.RA2LHA(ra, lst);
                    }
                    else
                    {
                        info.mount.HA = info.mount.oHA;
                    }
                    // Type 0 uses CalcFlip and types 2 and 3 use CalcFlip_Fork. Any other type,
                    // including 1, reports no flip and an unknown pier side and keeps the values
                    // unfolded.
                    if (info.mount.MountType == 0)
                    {
                        CalcFlip(ra, info.mount.HA, dec, ref ra, ref dec, ref info.mount.FlippedFlag, ref info.mount.pierSide);
                        info.mount.RA = ra;
                        info.mount.DEC = dec;
                    }
                    else if ((info.mount.MountType == 2) || (info.mount.MountType == 3))
                    {
                        CalcFlip_Fork(ra, info.mount.HA, dec, ref ra, ref dec, ref info.mount.FlippedFlag, ref info.mount.pierSide);
                        info.mount.RA = ra;
                        info.mount.DEC = dec;
                    }
                    else
                    {
                        info.mount.FlippedFlag = false;
                        info.mount.pierSide = PierSide.pierUnknown;
                        info.mount.RA = ra;
                        info.mount.DEC = dec;
                    }

                    // For every type except 1, hour angle is recomputed from the final RA after
                    // the flip routines, so an encoder hour angle only affects the pier-side
                    // decision.
                    if (info.mount.MountType != 1)
                    {
                        info.mount.HA = Coord.RA2LHA(ra, lst);
                    }
                    share.Write(ref info);

                    haveResult = true;

                    fl.WriteLine(LogType.Info, "RA {0}/{1}, DEC {2}/{3}", ra, info.mount.RA, dec, info.mount.DEC);
                }
            }
            catch (Exception e)
            {
                bHasError = true;
                fl.WriteLine(LogType.API, "ParseAsync_Position Exception : {0}, '{1}'", e.Message, sToken);
            }

            return haveResult;
        }
        /// <summary>
        /// Copies the two target values without conversion; an empty field leaves that value
        /// unchanged.
        /// </summary>
        public bool ParseAsync_Target(string sToken, ref bool bHasError)
        {
            fl.WriteLine(LogType.API, "TcsContext:ParseAsync_Target()");

            bool haveResult = false;
            try
            {
                string[] tokens = SplitResponse(sToken, "<T:");
                if ((tokens != null) && (tokens.Length >= 2))
                {
                    if (tokens[0].Length > 0)
                        info.mount.TargetRaSec = MyUtil.Hex2Long(tokens[0]);
                    if (tokens[1].Length > 0)
                        info.mount.TargetDecSec = MyUtil.Hex2Long(tokens[1]);

                    share.Write(ref info);
                    haveResult = true;
                }
            }
            catch (Exception e)
            {
                bHasError = true;
                fl.WriteLine(LogType.API, "ParseAsync_Target Exception : {0}, '{1}'", e.Message, sToken);
            }

            return haveResult;
        }
        /// <summary>
        /// Stores the idle and sleep timer values without conversion, with the same two-value
        /// layout and empty-field rule as the target frame.
        /// </summary>
        public bool ParseAsync_Timer(string sToken, ref bool bHasError)
        {
            fl.WriteLine(LogType.API, "TcsContext:ParseAsync_Timer()");

            bool haveResult = false;
            try
            {
                string[] tokens = SplitResponse(sToken, "<t:");
                if ((tokens != null) && (tokens.Length >= 2))
                {
                    if (tokens[0].Length > 0)
                        info.mount.IdleTimer = MyUtil.Hex2Long(tokens[0]);
                    if (tokens[1].Length > 0)
                        info.mount.SleepTimer = MyUtil.Hex2Long(tokens[1]);

                    share.Write(ref info);
                    haveResult = true;
                }
            }
            catch (Exception e)
            {
                bHasError = true;
                fl.WriteLine(LogType.API, "ParseAsync_Timer Exception : {0}, '{1}'", e.Message, sToken);
            }

            return haveResult;
        }
        /// <summary>
        /// The single guide-rate value is parsed with MyUtil.Str2Double instead of Hex2Long, unlike
        /// the integer fields of the other frames.
        /// </summary>
        public bool ParseAsync_Guide(string sToken, ref bool bHasError)
        {
            fl.WriteLine(LogType.API, "TcsContext:ParseAsync_Guide()");

            bool haveResult = false;
            try
            {
                string[] tokens = SplitResponse(sToken, "<g:");
                if ((tokens != null) && (tokens.Length >= 1))
                {
                    if (tokens[0].Length > 0)
                        info.mount.GuideRate = MyUtil.Str2Double(tokens[0]);
                    share.Write(ref info);
                    haveResult = true;
                }
            }
            catch (Exception e)
            {
                bHasError = true;
                fl.WriteLine(LogType.API, "ParseAsync_Guide Exception : {0}, '{1}'", e.Message, sToken);
            }
            return haveResult;
        }
        /// <summary>
        /// Needs two values; the log line shows each parsed speed next to its raw text.
        /// </summary>
        public bool ParseAsync_Speed(string sToken, ref bool bHasError)
        {
            fl.WriteLine(LogType.API, "TcsContext:ParseAsync_Speed()");

            bool haveResult = false;
            try
            {
                string[] tokens = SplitResponse(sToken, "<X:");
                if ((tokens != null) && (tokens.Length >= 2))
                {
                    if (tokens[0].Length > 0)
                        info.mount.SpeedRA = MyUtil.Str2Double(tokens[0]);

                    if (tokens[1].Length > 0)
                        info.mount.SpeedDEC = MyUtil.Str2Double(tokens[1]);

                    share.Write(ref info);
                    fl.WriteLine(LogType.Info, "Speed RA {0}, {1}, Dec {2}, {3}", info.mount.SpeedRA, tokens[0], info.mount.SpeedDEC, tokens[1]);
                    haveResult = true;
                }
            }
            catch (Exception e)
            {
                bHasError = true;
                fl.WriteLine(LogType.API, "ParseAsync_Speed Exception : {0}, '{1}'", e.Message, sToken);
            }

            return haveResult;
        }
        /// <summary>
        /// Requires three values: tracking stop, parking and sync. PEC, tracking rate and meridian
        /// flip are read only from longer frames, so a shorter frame leaves those untouched.
        /// </summary>
        public bool ParseAsync_Status(string sToken, ref bool bHasError)
        {
            fl.WriteLine(LogType.API, "TcsContext:ParseAsync_Status()");

            bool haveResult = false;
            try
            {
                string[] tokens = SplitResponse(sToken, "<S:");
                if ((tokens != null) && (tokens.Length >= 3))
                {
                    if (tokens[0].Length > 0)
                        info.mount.TrackingStop = (int)MyUtil.Hex2Long(tokens[0]);
                    if (tokens[1].Length > 0)
                        info.mount.Parking = (int)MyUtil.Hex2Long(tokens[1]);
                    if (tokens[2].Length > 0)
                        info.mount.Sync = (int)MyUtil.Hex2Long(tokens[2]);
                    if (tokens.Length >= 4)
                    {
                        if (tokens[3].Length > 0)
                            info.mount.PEC = (int)MyUtil.Hex2Long(tokens[3]);
                    }
                    if (tokens.Length >= 5)
                    {
                        if (tokens[4].Length > 0)
                            info.mount.TrackingRate = (int)MyUtil.Hex2Long(tokens[4]);
                    }
                    if (tokens.Length >= 6)
                    {
                        if (tokens[5].Length > 0)
                            info.mount.MeridianFlip = (int)MyUtil.Hex2Long(tokens[5]);
                    }
                    share.Write(ref info);
                    haveResult = true;
                }
            }
            catch (Exception e)
            {
                bHasError = true;
                fl.WriteLine(LogType.API, "ParseAsync_Status Exception : {0}, '{1}'", e.Message, sToken);
            }
            return haveResult;
        }
        /// <summary>
        /// Forwards the text between the key and the first following '&gt;' through LogMessage.
        /// Nothing is cached or written to shared memory.
        /// </summary>
        public void ParseAsync_Message(string sToken, ref bool bHasError)
        {
            fl.WriteLine(LogType.API, "TcsContext:ParseAsync_Message()");

            try
            {
                string[] tokens = SplitTextFromResponse(sToken, "<M:");
                if ((tokens != null) && (tokens.Length >= 1))
                {
                    if (tokens[0].Length > 0)
                    {
                        LogMessage?.Invoke(this, new SerialEventArgs(tokens[0]));
                    }
                }
            }
            catch (Exception e)
            {
                bHasError = true;
                fl.WriteLine(LogType.API, "ParseAsync_Message Exception : {0}, '{1}'", e.Message, sToken);
            }
        }
        /// <summary>
        /// Queries longitude, latitude and time zone in that order and stops at the first failure.
        /// Values already read stay in info.obs even then, but shared memory is written only when
        /// all three succeed.
        /// </summary>
        public bool QueryObservatory()
        {
            if (Query_Longitude(ref info.obs.Longitude))
            {
                if (Query_Latitude(ref info.obs.Latitude))
                {
                    if (Query_TimeZone(ref info.obs.TimeZone))
                    {
                        share.Write(ref info);
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Issues four separate string queries; a failed query leaves its field as it was, and no
        /// overall result is reported.
        /// </summary>
        public void QueryFirmware()
        {
            Query_String("#:GVD#", ref firmware.Date);
            Query_String("#:GVT#", ref firmware.Time);
            Query_String("#:GVN#", ref firmware.Version);
            Query_String("#:GVP#", ref firmware.Product);
        }
        public void QueryParkingAll()
        {
            for (int id = 0; id < parking.Length; id++)
                QueryParking(id);
        }
        /// <summary>
        /// Reads the hour angle, declination and name of one slot; a failed query leaves that field
        /// unchanged. An id outside 0 to 3 makes the array access throw before anything is sent.
        /// </summary>
        public void QueryParking(int id)
        {
            string strHA = string.Format("#:\\Ghh{0}#", id);
            string strDec = string.Format("#:\\Ghd{0}#", id);
            string strName = string.Format("#:\\Ghn{0}#", id);
            Query_Number(strHA, ref parking[id].HA_sec);
            Query_Number(strDec, ref parking[id].DEC_sec);
            Query_String(strName, ref parking[id].Name);
        }
        public string FirmwareDate
        {
            get { return firmware.Date; }
        }
        public string FirmwareTime
        {
            get { return firmware.Time; }
        }
        public string FirmwareVersion
        {
            get { return firmware.Version; }
        }
        /// <summary>
        /// True when the product string from the controller contains "OBS"; the match is
        /// case-sensitive.
        /// </summary>
        public bool isObservatoryVersion
        {
            get { return firmware.Product.Contains("OBS"); }
        }
        /// <summary>
        /// The setters here and for latitude and time zone write shared memory at once but send
        /// nothing to the controller.
        /// </summary>
        public int LongitudeSec
        {
            get { return info.obs.Longitude; }
            set
            {
                info.obs.Longitude = value;
                share.Write(ref info);
            }
        }
        public int LatitudeSec
        {
            get { return info.obs.Latitude; }
            set
            {
                info.obs.Latitude = value;
                share.Write(ref info);
            }
        }
        public double TimeZone
        {
            get { return info.obs.TimeZone; }
            set
            {
                info.obs.TimeZone = value;
                share.Write(ref info);
            }
        }
        /// <summary>
        /// Multiplies the cached value by 3600: Dec 45.5 gives 163800, and RA 6 gives 21600 in
        /// RightAscensionSec.
        /// </summary>
        public double DeclinationSec
        {
            get { return info.mount.DEC * 3600; }
        }
        public double RightAscensionSec
        {
            get { return info.mount.RA * 3600; }
        }
        /// <summary>
        /// Low-level send with no lock of its own; SendCommand and Open hold lockSend around it. A
        /// failed write closes the connection instead of throwing.
        /// </summary>
        void Write(string text)
        {
            fl.WriteLine(LogType.API, "TcsContext:Write({0})", text);

            try
            {
                _network.Write(text);
                fl.WriteLine(LogType.Command, "=> {0}", text);

                Tx?.Invoke(this, new SerialEventArgs(text));
            }
            catch (Exception e)
            {
                Close();
                fl.WriteLine(LogType.API, "Exception : {0}", e.ToString());
            }
        }
        /// <summary>
        /// Returns whatever the link has buffered and raises Rx only for non-empty input. On an
        /// exception it closes the connection and returns an empty string.
        /// </summary>
        public string ReadExisting()
        {
            fl.WriteLine(LogType.API, "TcsContext:ReadExisting()");

            try
            {
                string input = _network.ReadExisting();
                if (input != string.Empty)
                {
                    fl.WriteLine(LogType.Command, "<= {0}", input);
                    Rx?.Invoke(this, new SerialEventArgs(input));
                }
                return input;
            }
            catch (Exception e)
            {
                Close();
                fl.WriteLine(LogType.API, "Exception : {0}", e.ToString());
            }
            return "";
        }
        /// <summary>
        /// Writes under lockSend, or calls Close if the link is already closed. It then polls once
        /// outside the lock, so asynchronous frames already waiting are handled right after the
        /// send.
        /// </summary>
        public void SendCommand(string message)
        {
            fl.WriteLine(LogType.API, "TcsContext:SendCommand({0})", message);

            lock (lockSend)
            {
                if (_network.IsOpen())
                {
                    Write(message);
                }
                else
                    Close();
            }
            ReadPolling();
        }
        /// <summary>
        /// One full exchange under lockResponse: drain pending input, send the echo command and the
        /// real command, wait for a complete reply, and cut out the token. Returns false if the
        /// wait times out or the token is rejected.
        /// </summary>
        public bool SendCommandWithResponse(string message, ref string sToken, ref string sInput, char delimeter, int minLen, string key)
        {
            fl.WriteLine(LogType.API, "TcsContext:SendCommandWithResponse({0}, {1}, {2}, {3}, {4}, {5})", message, sToken, sInput, delimeter, minLen, key);

            ElapseTick sw = new ElapseTick();
            fl.WriteLine(LogType.Info, "1 : start ");
            bool haveResult = false;
            lock (lockResponse)
            {
                fl.WriteLine(LogType.Info, "2 : {0}ms  ", sw.ms2);

                // Polling first moves any pending frames and stray bytes through the buffer before
                // the command goes out.
                ReadPolling();
                fl.WriteLine(LogType.Info, "3 : {0}ms  ", sw.ms2);

                _network.ReadTimeout(10);
                // The echo command goes out just before the real one. WaitResponse accepts the
                // buffer only after a backslash has arrived, and GetToken keeps only what follows
                // the last backslash.
                SendCommand(@"#:\GE\#");
                SendCommand(message);

                fl.WriteLine(LogType.Info, "4 : {0}ms  ", sw.ms2);
                if (WaitResponse(delimeter, minLen, key))
                {
                    fl.WriteLine(LogType.Info, "5 : {0}ms  ", sw.ms2);

                    haveResult = GetToken(ref sToken, ref sInput, delimeter, minLen);

                    fl.WriteLine(LogType.Info, "6 : {0}ms, Tot : {1}ms  ", sw.ms2, sw.ms);

                }
            }
            return haveResult;
        }
        /// <summary>
        /// Appends newly read text to _InputString, then repeatedly removes each complete frame
        /// that starts at a 0x01 and ends at the next 0x02, handing it to ProcessSpare while
        /// lockPolling is held. A frame still missing its 0x02 stays until a later call completes
        /// it. Text outside frames, such as a backslash reply, is left for WaitResponse and
        /// GetToken. Any exception closes the link.
        /// </summary>
        public void ReadPolling()
        {
            try
            {
                if (_network.IsOpen())
                {
                    int readBytes = _network.BytesToRead();

                    if (readBytes > 0)
                    {
                        string spareString = ReadExisting();
                        if (spareString != string.Empty)
                        {
                            lock (lockPolling)
                            {
                                _InputString += spareString;
                                bool hasError = false;
                                while (true)
                                {
                                    // j is searched from i onward, so a stray 0x02 before the
                                    // first 0x01 is passed over and stays in the buffer.
                                    int i = _InputString.IndexOf((char)0x01);
                                    if (i >= 0)
                                    {
                                        int j = _InputString.IndexOf((char)0x02, i);
                                        if (j >= 0)
                                        {
                                            string sub = _InputString.Substring(i, j - i + 1);
                                            ProcessSpare(sub, ref hasError);
                                            _InputString = _InputString.Remove(i, j - i + 1);
                                            continue;
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Close();
                fl.WriteLine(LogType.API, "Exception : {0}", e.ToString());
            }
        }
        /// <summary>
        /// Polls up to 125 times, sleeping 2 ms between passes, until the buffer holds a complete
        /// reply. Once a backslash has been seen, the reply is complete when it is at least minLen
        /// characters and longer than one. If delimeter is not '\0', it must also contain that
        /// character. Returns false when the link is closed, on timeout, or after an exception,
        /// which also closes the link.
        /// </summary>
        private bool WaitResponse(char delimeter, int minLen, string key)
        {
            fl.WriteLine(LogType.API, "TcsContext:WaitResponse({0}, {1})", delimeter, minLen);

            try
            {
                if (!_network.IsOpen())
                {
                    return false;
                }

                bool backSlashExist = false;
                for (int i = 0; i < ResponseTimeout; i += 2)
                {
                    ReadPolling();
                    lock (lockPolling)
                    {
                        // care response..
                        int BackSlashPos = _InputString.LastIndexOf('\\');
                        if (BackSlashPos >= 0)
                        {
                            backSlashExist = true;
                            // Trimming to the last backslash drops older replies and noise, so
                            // only the newest reply is measured.
                            if (BackSlashPos > 0)
                            {
                                // if first letter is not '\' but others, remove
                                int cpy_len = _InputString.Length - BackSlashPos;
                                if (cpy_len > 0)
                                {
                                    _InputString = _InputString.Substring(BackSlashPos, cpy_len);
                                }
                            }
                        }

                        if (backSlashExist)
                        {
                            if (_InputString.Length >= minLen)
                            {
                                // With no delimiter, any reply longer than one character is
                                // enough. A lone backslash goes on to the next pass without the 2
                                // ms sleep, because continue skips it.
                                if (delimeter == '\0')
                                {
                                    if (_InputString.Length > 1)
                                    {
                                        fl.WriteLine(LogType.API, "t : '{0}', '{1}'", _InputString, _InputString.Length);
                                        return true;
                                    }
                                    else
                                        continue;
                                }
                                else
                                {
                                    // Scanning from the end finds the delimiter anywhere in the
                                    // reply; the length check keeps a lone backslash from
                                    // counting.
                                    for (int k = _InputString.Length - 1; k >= 0; k--)
                                    {
                                        if (_InputString[k] == delimeter)
                                        {
                                            if (_InputString.Length > 1)
                                            {
                                                fl.WriteLine(LogType.API, "T : '{0}', '{1}'", _InputString, _InputString.Length);
                                                return true;
                                            }
                                            else
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    Thread.Sleep(2);
                }
            }
            catch (Exception e)
            {
                Close();
                fl.WriteLine(LogType.API, "Exception : {0}", e.ToString());
            }
            fl.WriteLine(LogType.API, "F : '{0}', '{1}'", _InputString, _InputString.Length);
            return false;
        }
        /// <summary>
        /// Get an end of response token.
        /// </summary>
        private bool GetToken(ref string sToken, ref string sInput, char delimeter, int minLen)
        {
            fl.WriteLine(LogType.API, "TcsContext:GetToken({0}, {1}, {2}, {3})", sToken, sInput, delimeter, minLen);

            lock (lockPolling)
            {
                sInput = _InputString;
                _InputString = "";
            }
            sToken = "";

            while (true)
            {
                if (sInput.Length <= 0)
                    return false;
                int pos = sInput.LastIndexOf('\\');
                if (pos >= 0)
                {
                    int len = sInput.Length - pos - 1;
                    if (len <= 0)
                        return false;
                    sInput = sInput.Substring(pos + 1, len);
                }
                else
                    break;
            }
            if (delimeter > '\0')
            {
                int pos = sInput.IndexOf(delimeter);
                if (pos <= 0)
                    return false;
                sToken = sInput.Substring(0, pos);
            }
            if (sToken.Length < minLen)
                return false;
            return true;
        }

        /// <summary>
        /// Handles frames no ParseAsync_ handler claimed: one with a leading '*' is raised through
        /// LogMessage without the star, and others are dropped. Tokens of one character or less,
        /// including the empty ones left by handled frames, return at once.
        /// </summary>
        public void ParseSpareInfo(string token, ref bool bHasError)
        {
            if (token.Length <= 1)
            {
                return;
            }
            try
            {
                if (token[0] == '*')
                {
                    token = token.Remove(0, 1);
                    LogMessage?.Invoke(this, new SerialEventArgs(token));
                }
            }
            catch (Exception e)
            {
                Close();
                fl.WriteLine(LogType.API, "ParseSpareInfo Exception : {0}, '{1}'", e.Message, token);
            }
        }
        /// <summary>
        /// Strips the 0x01 and 0x02 markers from one frame and dispatches on the tag it contains.
        /// For example, the frame holding "*&lt;P:1A,2B&gt;" goes to ParseAsync_Position.
        /// Exceptions close the link.
        /// </summary>
        public void ProcessSpare(string SpareString, ref bool bHasError)
        {
            if (SpareString.Length <= 0)
                return;
            try
            {
                int start = SpareString.IndexOf((char)0x01);
                if (start >= 0)
                {
                    int end = SpareString.IndexOf((char)0x02, start);
                    if (end >= 0)
                    {

                        // The length end − start − 1 takes exactly the characters between the two
                        // markers.
                        string token = SpareString.Substring(start + 1, end - start + 1 - 2);
                        if (token.IndexOf("*<P:") >= 0)
                        {
                            ParseAsync_Position(token, ref bHasError);
                            // Emptying the token after a handler makes the checks below end in
                            // ParseSpareInfo's early return, so a parsed frame is not also raised
                            // as a log message.
                            token = "";
                        }
                        else
                        if (token.IndexOf("*<T:") >= 0)
                        {
                            ParseAsync_Target(token, ref bHasError);
                            token = "";
                        }
                        else
                        if (token.IndexOf("*<t:") >= 0)
                        {
                            ParseAsync_Timer(token, ref bHasError);
                            token = "";
                        }
                        else
                        if (token.IndexOf("*<g:") >= 0)
                        {
                            ParseAsync_Guide(token, ref bHasError);
                            token = "";
                        }
                        else
                        if (token.IndexOf("*<X:") >= 0)
                        {
                            ParseAsync_Speed(token, ref bHasError);
                            token = "";
                        }
                        else
                        if (token.IndexOf("*<S:") >= 0)
                        {
                            ParseAsync_Status(token, ref bHasError);
                            token = "";
                        }
                        else
                        if (token.IndexOf("*<C:") >= 0)
                        {
                            ParseAsync_Config(token, ref bHasError);
                            token = "";
                        }
                        else
                        if (token.IndexOf("*<L:") >= 0)
                        {
                            ParseAsync_Location(token, ref bHasError);
                            token = "";
                        }
                        // This check is separate from the chain above and runs for every frame;
                        // handled frames have an empty token by now and skip it.
                        if (token.IndexOf("*<M:") >= 0)                                     // special messages
                        {
                            ParseAsync_Message(token, ref bHasError);
                        }
                        else
                        {
                            ParseSpareInfo(token, ref bHasError);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Close();
                fl.WriteLine(LogType.API, "ProcessSpare Exception : {0}, '{1}'", e.Message, SpareString);
            }
        }
        /// <summary>
        /// Get Declination 
        /// </summary>
        /// <returns>declination as string</returns>
        public bool Query_Declination(ref double result)
        {
            fl.WriteLine(LogType.API, "TcsContext:Query_Declination({0})", result);

            ElapseTick sw = new ElapseTick();
            bool success = false;
            string sToken = "";
            string sInput = "";
            if (SendCommandWithResponse("#:GD#", ref sToken, ref sInput, '#', 5, ""))
            {
                double checkDeg = MyUtil.GetDecVal_DMS(sToken, ref success) / 3600;
                if (success)
                {
                    result = checkDeg;
                }
            }
            fl.WriteLine(LogType.API, "TcsContext::Declination() Get - '{0}' => {1}, {2} ms, {3}", sInput, utilities.DegreesToDMS(result, ":", ":", ""), sw.ms, success.ToString());
            return success;
        }
        /// <summary>
        /// Get RightAscension 
        /// </summary>
        /// <returns>RightAscension as string</returns>
        public bool Query_RightAscension(ref double result)
        {
            fl.WriteLine(LogType.API, "TcsContext:Query_RightAscension({0})", result);

            ElapseTick sw = new ElapseTick();
            bool success = false;
            string sToken = "";
            string sInput = "";
            if (SendCommandWithResponse("#:GR#", ref sToken, ref sInput, '#', 5, ""))
            {
                double checkDeg = MyUtil.GetRaVal_HMS(sToken, ref success) / 3600;
                if (success)
                {
                    result = checkDeg;
                }
            }
            fl.WriteLine(LogType.API, "TcsContext::RightAscension() Get - '{0}' => {1}, {2} ms, {3}", sInput, utilities.DegreesToHMS(result, ":", ":", ""), sw.ms, success.ToString());
            return success;
        }
        /// <summary>
        /// Query Longitude
        /// </summary>
        public bool Query_Longitude(ref int result)
        {
            fl.WriteLine(LogType.API, "TcsContext:Query_Longitude({0})", result);

            ElapseTick sw = new ElapseTick();
            bool success = false;
            string sToken = "";
            string sInput = "";
            int value = 0;
            if (SendCommandWithResponse("#:Gg1#", ref sToken, ref sInput, '#', 7, ""))
            {
                value = MyUtil.GetDegreeFromString(sToken, ref success);
                if (success)
                    result = value;
            }
            fl.WriteLine(LogType.API, "TcsContext::SiteLongitude() Get - '{0}' => {1}, {2} ms, {3}", sInput, utilities.DegreesToDMS(result, ":", ":", ""), sw.ms, success.ToString());
            return success;
        }
        /// <summary>
        /// Query Latitude
        /// </summary>
        public bool Query_Latitude(ref int result)
        {
            fl.WriteLine(LogType.API, "TcsContext:Query_Latitude({0})", result);

            ElapseTick sw = new ElapseTick();
            bool success = false;
            string sToken = "";
            string sInput = "";
            int value = 0;
            if (SendCommandWithResponse("#:Gt1#", ref sToken, ref sInput, '#', 7, ""))
            {
                value = MyUtil.GetDegreeFromString(sToken, ref success);
                if (success)
                    result = value;
                fl.WriteLine(LogType.API, "TcsContext::SiteLatitude() Get - '{0}' => {1}, {2} ms, {3}", sInput, utilities.DegreesToDMS(result, ":", ":", ""), sw.ms, success.ToString());
            }
            return success;
        }
        public bool Query_TimeZone(ref double result)
        {
            fl.WriteLine(LogType.API, "TcsContext:Query_TimeZone({0})", result);

            ElapseTick sw = new ElapseTick();
            bool success = false;
            string sToken = "";
            string sInput = "";
            if (SendCommandWithResponse("#:GG#", ref sToken, ref sInput, '#', 1, ""))
            {
                result = Convert.ToDouble(sToken, CultureInfo.InvariantCulture);
                success = true;
                fl.WriteLine(LogType.API, "TcsContext::Query_TimeZone() Get - '{0}' => {1}, {2} ms, {3}", sInput, result, sw.ms, success.ToString());

            }
            return success;
        }
        /// <summary>
        /// Get Info 
        /// </summary>
        /// <returns>Info as string</returns>
        public bool Query_String2(ref StringResponse result)
        {
            fl.WriteLine(LogType.API, "TcsContext:Query_String({0}, {1})", result.Command, result.Response);

            ElapseTick sw = new ElapseTick();
            bool success = false;
            string sToken = "";
            string sInput = "";
            if (SendCommandWithResponse(result.Command, ref sToken, ref sInput, '#', 1, ""))
            {
                result.Response = sToken;
                success = true;
                try
                {
                    result.Value = Convert.ToInt32(sToken);
                }
                catch (Exception e)
                {
                    fl.WriteLine(LogType.API, "Exception : {0}", e.ToString());
                    result.Value = 0;
                    result.Response = "";
                }
                fl.WriteLine(LogType.API, "TcsContext::Query_String({0}) Get - '{1}' => {2}, {3} ms, {3}", result.Command, result.Response, sInput, sw.ms, success.ToString());
            }
            return success;
        }
        /// <summary>
        /// Returns the reply token as text; on failure result keeps its previous value.
        /// </summary>
        public bool Query_String(string command, ref string result)
        {
            fl.WriteLine(LogType.API, "TcsContext:Query_String({0}, {1})", command, result);

            ElapseTick sw = new ElapseTick();
            bool success = false;
            string sToken = "";
            string sInput = "";
            if (SendCommandWithResponse(command, ref sToken, ref sInput, '#', 1, ""))
            {
                result = sToken;
                success = true;
                fl.WriteLine(LogType.API, "TcsContext::Query_String({0}) Get - '{1}' => {2}, {3} ms, {3}", command, result, sInput, sw.ms, success.ToString());
            }
            return success;
        }
        /// <summary>
        /// A reply that is not an integer makes int.Parse throw out of this method; on a missing
        /// reply result keeps its previous value.
        /// </summary>
        public bool Query_Number(string command, ref int result)
        {
            fl.WriteLine(LogType.API, "TcsContext:Query_Number({0}, {1})", command, result);

            bool success = false;
            string sToken = "";
            string sInput = "";
            if (SendCommandWithResponse(command, ref sToken, ref sInput, '#', 1, ""))
            {
                if (sToken != string.Empty)
                {
                    result = int.Parse(sToken);
                    success = true;
                }
            }
            return success;
        }
        /// <summary>
        /// Do echo
        /// </summary>
        public bool Query_Echo()
        {
            fl.WriteLine(LogType.API, "Query_Echo()");


            string command = "#:\\GE/@#";

            ElapseTick sw = new ElapseTick();
            bool success = false;
            string sToken = "";
            string sInput = "";
            if (SendCommandWithResponse(command, ref sToken, ref sInput, '@', 1, ""))
            {
                success = true;
                fl.WriteLine(LogType.API, "TcsContext::Query_String({0}) Get - '{1}' => {2}, {3} ms, result {3}", command, sToken, sInput, sw.ms, success.ToString());
            }
            return success;
        }
    }
}
