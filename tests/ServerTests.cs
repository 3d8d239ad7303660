extern alias server;
using System;
using System.IO;
using server::ASCOM.TitanTCS;
using Xunit;

namespace Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Sent as the port in PortAssign, it is the key the server opens its mount link and shared
        /// record under.
        /// </summary>
        const string Port = "127.0.0.1";

        [Fact]
        public void StartListensAndLogsAtItsLevel()
        {
            TextWriter console = Console.Out;
            var captured = new StringWriter();
            // Server threads write to the console too, so the capture is synchronized, and the
            // original writer is restored in finally for later tests.
            Console.SetOut(TextWriter.Synchronized(captured));
            try
            {
                using (var client = new PipeClient())
                {
                    Assert.NotNull(client.Pipe);   // authenticated
                    client.Send(msgType.PortAssign, Port);
                    // The server was started at level Info, so opening the link logs an Info line
                    // with RA while API lines stay out.
                    Assert.True(Rig.Wait(() => captured.ToString().Contains("[Info] RA ")));
                }
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.DoesNotContain("[API]", captured.ToString());
            // Start also writes its arguments to the log file in the temp folder.
            Assert.Contains("Program:Start(ascom Info True)", File.ReadAllText(Path.Combine(Path.GetTempPath(), "TitanTCS.Server.log")));
        }

        [Fact]
        public void PortAssignOpensTheMountLinkOrSaysItCannot()
        {
            using (var client = new PipeClient())
            using (var other = new PipeClient())
            {
                PipeEventArgs ack = client.Send(msgType.PortAssign, Port);
                Assert.Equal(msgType.PortAssignAck, ack.Hdr.Type);
                Assert.Equal(Port, ack.String);
                // The second client asks for an address the server fails to open, and gets this
                // error text instead of an ack.
                Assert.Equal("Serial Open Error!", other.Send(msgType.PortAssign, "127.0.0.2").String);
            }
        }

        [Fact]
        public void RelaysCommandsEchoAndADroppedLink()
        {
            using (var client = new PipeClient())
            {
                client.Send(msgType.PortAssign, Port);
                TcsContext link = Rig.Server.GetSerial(Port);
                PipeEventArgs reply = client.Send(msgType.CommandWithResponse, "#:GD#");
                Assert.Equal(msgType.Response, reply.Hdr.Type);
                // Declination replies come as a sign, dd:dd:dd and the # terminator.
                Assert.Matches(@"^[+-]\d\d:\d\d:\d\d#$", reply.String);

                client.Pipe.WriteString(msgType.Command, 1, "#:Sr 02:00:00#:Sd +12*00:00#:MS#");
                Assert.Equal("02:00:00#", client.Send(msgType.CommandWithResponse, "#:GR#").String);
                Assert.Equal("+12:00:00#", client.Send(msgType.CommandWithResponse, "#:GD#").String);

                PipeEventArgs echo = client.Send(msgType.Echo, "ping");
                Assert.Equal(msgType.EchoReply, echo.Hdr.Type);
                Assert.Equal("ping", echo.String);

                // Closing the network stream under the link makes the server answer the next
                // request with Disconnect and then close the pipe.
                link._network.Close();   // the mount link drops
                Assert.Equal(msgType.Disconnect, client.Send(msgType.CommandWithResponse, "#:GD#").Hdr.Type);
                Assert.True(Rig.Wait(() => client.Closed));
            }
        }

        [Fact]
        public void StatusFramesReachTheSharedRecord()
        {
            using (var client = new PipeClient())
            {
                client.Send(msgType.PortAssign, Port);
                // Slews to RA 4 h and declination -20, and the shared record is then polled until
                // it shows that position.
                client.Pipe.WriteString(msgType.Command, 1, "#:Sr 04:00:00#:Sd -20*00:00#:MS#:\\t0#");

                var share = new ShareMem(new FileLogger("TitanTCS.Tests", LogType.Error, false));
                // The record is found by the same port name that the server keys its link by.
                share.Open(Port);
                var info = new TcsInfo();
                // Read can fail or show the old position until the server has written a status
                // frame, so it is retried for up to five seconds.
                Assert.True(Rig.Wait(() => share.Read(ref info) && Math.Abs(info.mount.RA - 4.0) < 0.01 && Math.Abs(info.mount.DEC + 20.0) < 0.01));
                Assert.Equal(0, info.mount.MountType);
                Assert.Equal(0, info.mount.TrackingStop);
                Assert.Equal(1.0, info.mount.SpeedRA);
                Assert.Equal(37.5 * 3600, info.obs.Latitude);
                Assert.Equal(0x100000, info.mountconfig.TotStepSecondary);
                share.Close();
            }
        }

        [Fact]
        public void LastPipeReleasesTheLinkAndAClosedLinkDropsItsPipes()
        {
            TcsContext link;
            using (var first = new PipeClient())
            using (var second = new PipeClient())
            {
                first.Send(msgType.PortAssign, Port);
                second.Send(msgType.PortAssign, Port);
                link = Rig.Server.GetSerial(Port);
                first.Dispose();
                // Waiting one second must time out, because the link stays open while the second
                // pipe still holds it.
                Assert.False(Rig.Wait(() => !link.IsOpen(), 1000));   // second still uses it
            }
            // Once both pipes are gone, the link closes.
            Assert.True(Rig.Wait(() => !link.IsOpen()));

            using (var client = new PipeClient())
            {
                client.Send(msgType.PortAssign, Port);
                // Closing the link from the server side drops the pipe that uses it.
                Rig.Server.GetSerial(Port).Close();
                Assert.True(Rig.Wait(() => client.Closed));
            }
        }

        [Fact]
        public void DirectQueriesOnALink()
        {
            Rig.Start();
            var link = new TcsContext(new FileLogger("TitanTCS.Tests", LogType.Error, false));
            // Opens a link of its own in network mode (true), without the pipe or the server's
            // pool.
            Assert.True(link.Open(true, Port, 0));
            try
            {
                Assert.True(link.QueryMount());
                Assert.InRange(link.info.mount.DEC, -90, 90);
                Assert.True(link.QueryObservatory());
                Assert.Equal(37.5 * 3600, link.LatitudeSec);
                link.QueryFirmware();
                Assert.Equal("2.1.0", link.FirmwareVersion);
                Assert.Equal("StandIn", link.firmware.Product);
                link.QueryParking(0);
                Assert.Equal("Park0", link.parking[0].Name);
                Assert.True(link.Query_Echo());

                string product = "";
                Assert.True(link.Query_String("#:GVP#", ref product));
                Assert.Equal("StandIn", product);
                var parkDec = new StringResponse("#:\\Ghd0#");
                // Query_String2 fills a StringResponse and Query_Number reads the same reply as an
                // integer, and both must agree with QueryParking's DEC_sec.
                Assert.True(link.Query_String2(ref parkDec));
                int number = 0;
                Assert.True(link.Query_Number("#:\\Ghd0#", ref number));
                Assert.Equal(link.parking[0].DEC_sec, number);
                Assert.Equal(number, parkDec.Value);
            }
            finally
            {
                link.Close();
            }
        }
    }
}
