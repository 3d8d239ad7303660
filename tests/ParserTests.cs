/*
 * Checks the server's parsing without a mount or a pipe: the MyUtil string helpers, the config
 * check, the pipe packet check, and TcsContext.ProcessSpare fed with hand-built reply frames.
 * Configured builds a context from one config frame. The position tests use that config's step
 * count, longitude and latitude: they turn the site's sidereal time and an hour angle into step
 * counts with Hex and expect the context to turn them back. The server assembly is reached through
 * the extern alias, so its types come from server::ASCOM.TitanTCS.
 */
extern alias server;
using System;
using System.Linq;
using ASCOM.DeviceInterface;
using server::ASCOM.TitanTCS;
using Xunit;

namespace Tests
{
    public class ParserTests
    {
        [Fact]
        public void MyUtil_ReadsStatusFieldsAndMountReplies()
        {
            // Hex2Long reads a sign before the hex digits, so "-1A" gives -26.
            Assert.Equal(0x1A2B, MyUtil.Hex2Long("1A2B"));
            Assert.Equal(-0x1A, MyUtil.Hex2Long("-1A"));
            Assert.Equal(-0.5, MyUtil.Str2Double("-0.5"));

            bool ok = false;
            // Angles come back in arcseconds: +37:58:22 is 37*3600 + 58*60 + 22 = 136702, and ok
            // reports whether the text parsed.
            Assert.Equal(37 * 3600 + 58 * 60 + 22, MyUtil.GetDecVal_DMS("+37:58:22", ref ok));
            Assert.True(ok);
            Assert.Equal(-1800, MyUtil.GetDecVal_DMS("-00:30:00", ref ok));
            // RA as hours:minutes:seconds gives seconds of time, here 17*60 + 4 = 1024.
            Assert.Equal(17 * 60 + 4, MyUtil.GetRaVal_HMS("00:17:04", ref ok));
            // Degrees are marked with '*' and the minutes may carry decimals, so -127*00.00 gives
            // -127*3600 = -457200.
            Assert.Equal(-127 * 3600, MyUtil.GetDegreeFromString("-127*00.00", ref ok));
            Assert.True(ok);
            // A value with only two fields must clear ok.
            MyUtil.GetDecVal_DMS("37:58", ref ok);
            Assert.False(ok);
            Assert.Equal(LogType.DEBUG, MyUtil.LogTypeFromString("debug"));
        }

        [Fact]
        public void CheckConfig_NeedsAnAddressOrAPortAndASpeed()
        {
            int speed;
            // In network mode (first argument true) the address must be a valid IPv4 text, and the
            // speed "Default" becomes 115200.
            Assert.True(MyUtil.CheckConfig(true, "127.0.0.1", "", "Default", out speed));
            Assert.Equal(115200, speed);
            // 999 is out of an octet's range and 1.2.3 has only three parts, so both fail even
            // with a port given.
            Assert.False(MyUtil.CheckConfig(true, "999.1.1.1", "COM1", "Default", out speed));
            Assert.False(MyUtil.CheckConfig(true, "1.2.3", "COM1", "Default", out speed));
            // In serial mode a port and a numeric speed are needed, so an address alone or a speed
            // of "fast" fails.
            Assert.True(MyUtil.CheckConfig(false, "", "COM3", "9600", out speed));
            Assert.Equal(9600, speed);
            Assert.False(MyUtil.CheckConfig(false, "127.0.0.1", "", "Default", out speed));
            Assert.False(MyUtil.CheckConfig(false, "", "COM3", "fast", out speed));
        }

        /// <summary>
        /// Builds a wire frame from PacketHdr's header bytes, then the data, then one 0xFF end
        /// byte.
        /// </summary>
        static byte[] Packet(msgType type, byte[] data, uint seq)
        {
            return new PacketHdr(type, data.Length, seq).ToByteArray().Concat(data).Concat(new byte[] { 0xFF }).ToArray();
        }

        [Fact]
        public void CheckPacket_TakesOnlyWholeMarkedPackets()
        {
            // The pipe is never connected, because CheckPacket only inspects the bytes it is
            // given.
            var pipe = new ClientPipe(new FileLogger("TitanTCS.Tests", LogType.Error, false), "test", ".", "none", p => { });
            byte[] good = Packet(msgType.CommandWithResponse, new byte[] { 1, 2, 3, 4 }, 0x01020304);
            // A frame passes only with its start byte intact, the 0xFF end byte last and a total
            // length that fits the header's data length; each of the three cases below breaks one
            // of these, the last by one extra byte.
            Assert.True(pipe.CheckPacket(ref good));
            PacketHdr hdr = PacketHdr.FromByteArray(good);
            Assert.Equal(msgType.CommandWithResponse, hdr.Type);
            Assert.Equal(0x01020304u, hdr.SeqNo);
            Assert.Equal(4, hdr.Length);

            byte[] badStart = (byte[])good.Clone();
            badStart[0] = 0;
            Assert.False(pipe.CheckPacket(ref badStart));
            byte[] badEnd = (byte[])good.Clone();
            badEnd[badEnd.Length - 1] = 0;
            Assert.False(pipe.CheckPacket(ref badEnd));
            byte[] longer = good.Concat(new byte[] { 0xFF }).ToArray();
            Assert.False(pipe.CheckPacket(ref longer));
        }

        /// <summary>
        /// Steps per full axis turn, the same 0x100000 that the config frame gives as
        /// TotStepPrimary.
        /// </summary>
        const long Steps = 0x100000;

        /// <summary>
        /// Rounds to whole steps and writes signed hex as the reply frames carry it, so 291271.1
        /// becomes "471C7".
        /// </summary>
        static string Hex(double value)
        {
            long v = (long)Math.Round(value);
            return (v < 0 ? "-" : "") + Math.Abs(v).ToString("X");
        }

        static TcsContext Configured(string firmware = "2.1.0")
        {
            var context = new TcsContext(new FileLogger("TitanTCS.Tests", LogType.Error, false));
            bool error = false;
            // The config fields match the asserts in ProcessSpare_Config: 100000 hex steps per
            // axis, 4B0 = 1200 for the maximum speeds, -6F9F0 = -457200 arcseconds (-127 degrees)
            // of longitude, 20F58 = 135000 (37.5 degrees) of latitude and -7E90 = -32400 seconds
            // (-9 hours) of time zone.
            context.ProcessSpare("\x01*<C:100000,100000,4B0,4B0,-6F9F0,20F58,-7E90,StandIn," + firmware + ",Dec 18 2026,12:00:00,1>\x02", ref error);
            Assert.False(error);
            return context;
        }

        [Fact]
        public void ProcessSpare_Config()
        {
            TcsContext context = Configured();
            Assert.Equal(Steps, context.info.mountconfig.TotStepPrimary);
            Assert.Equal(1200, context.info.mountconfig.MaxSpeedRA);
            Assert.Equal(-127 * 3600, context.LongitudeSec);
            Assert.Equal(37.5 * 3600, context.LatitudeSec);
            Assert.Equal(-9.0, context.TimeZone);
            Assert.Equal("2.1.0", context.FirmwareVersion);
            Assert.Equal(5.0, context.info.MaxDegSpeedRA());
        }

        // Open goes on with a firmware from 1.9.0: the config query takes it once its frame came
        [Fact]
        public void QueryConfig_TakesTheFirmwareOpenAccepts()
        {
            Assert.True(Configured("1.9.0").QueryConfig());
        }

        // hour angle and axis declination => pier side, flip and declination, for German (0) and fork (2) mounts
        [Theory]
        [InlineData(0, -3.0, 100.0, PierSide.pierEast, true, 80.0)]
        [InlineData(0, -9.0, 30.0, PierSide.pierWest, false, 30.0)]
        [InlineData(2, -3.0, 30.0, PierSide.pierWest, false, 30.0)]
        [InlineData(2, 3.0, 100.0, PierSide.pierEast, true, 80.0)]
        public void ProcessSpare_PositionFlips(int mountType, double ha, double axisDec, PierSide side, bool flipped, double dec)
        {
            TcsContext context = Configured();
            // RA is chosen so that the site's sidereal time minus RA is the wanted hour angle;
            // adding 24 and taking % 24 keeps it within 0..24.
            double ra = (Coord.LMST(-127) - ha + 24) % 24;
            bool error = false;
            // Axis values become step counts: RA as a share of 24 hours and the axis angle as a
            // share of 360 degrees, so 100 degrees gives 291271 steps.
            context.ProcessSpare(string.Format("\x01*<P:{0},{1},{2}>\x02", Hex(ra / 24 * Steps), Hex(axisDec / 360 * Steps), mountType), ref error);

            Assert.Equal(mountType, context.info.mount.MountType);
            Assert.Equal(side, context.info.mount.pierSide);
            Assert.Equal(flipped, context.info.mount.FlippedFlag);
            // Past 90 degrees on the axis the mount counts as flipped: the declination becomes 180
            // - 100 = 80 and RA moves by 12 hours.
            Assert.Equal(dec, context.info.mount.DEC, 2);
            Assert.Equal((flipped ? ra + 12 : ra) % 24, context.info.mount.RA, 2);
        }

        // alt-az (1): azimuth 90 (west of south) and altitude 30 at latitude 37.5 => hour angle 4.3593 h, declination 17.721
        [Fact]
        public void ProcessSpare_PositionAltAz()
        {
            TcsContext context = Configured();
            bool error = false;
            context.ProcessSpare(string.Format("\x01*<P:{0},{1},1>\x02", Hex(90.0 / 360 * Steps), Hex(30.0 / 360 * Steps)), ref error);

            // An alt-az mount has no pier side, and its frame's azimuth and altitude are turned
            // into equatorial values at the configured latitude.
            Assert.Equal(PierSide.pierUnknown, context.info.mount.pierSide);
            Assert.Equal(17.721, context.info.mount.DEC, 2);
            Assert.Equal((Coord.LMST(-127) - 4.3593 + 24) % 24, context.info.mount.RA, 2);
        }

        [Fact]
        public void ProcessSpare_StatusAndMessages()
        {
            TcsContext context = Configured();
            string logged = "";
            // Collects every message the context raises, so both their text and their order can be
            // checked.
            context.LogMessage += (s, e) => logged += e.String + ";";
            bool error = false;
            // Status fields: tracking stop 1, parking 63 read as hex (99) and tracking rate 2.
            context.ProcessSpare("\x01*<S:1,63,1,0,2,0>\x02", ref error);
            // Speeds are decimal and may be negative.
            context.ProcessSpare("\x01*<X:241.000,-2.500>\x02", ref error);
            context.ProcessSpare("\x01*<M:Parked>\x02", ref error);
            // A frame without the bracketed form is logged as it stands, just like the M: text.
            context.ProcessSpare("\x01*Hello\x02", ref error);

            Assert.Equal(1, context.info.mount.TrackingStop);
            Assert.Equal(99, context.info.mount.Parking);
            Assert.Equal(2, context.info.mount.TrackingRate);
            Assert.Equal(241.0, context.info.mount.SpeedRA);
            Assert.Equal(-2.5, context.info.mount.SpeedDEC);
            Assert.Equal("Parked;Hello;", logged);
        }
    }
}
