using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.TitanTCS;
using ASCOM.Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A host's connected telescope : the profile points the driver at the stand-in on this machine.
    /// </summary>
    public class ConnectedTelescope : IDisposable
    {
        /// <summary>
        /// The one Telescope that every test of DriverTests uses; it is created and connected once,
        /// before the first test.
        /// </summary>
        public readonly Telescope Scope;

        /// <summary>
        /// The profile is written before the Telescope is created and connected. "True" is the
        /// Network Type value the setup dialog saves for Wi-Fi, as SetupDialogSavesTheProfileOnOK
        /// checks.
        /// </summary>
        public ConnectedTelescope()
        {
            Rig.Start();
            DriverTests.WriteProfile("True", "127.0.0.1");
            Scope = new Telescope();
            Scope.Connected = true;
        }

        /// <summary>
        /// Runs once, after the last test of the class, and only disconnects.
        /// </summary>
        public void Dispose()
        {
            Scope.Connected = false;
        }
    }

    public class DriverTests : IClassFixture<ConnectedTelescope>
    {
        const string DriverId = "ASCOM.TitanTCS.Telescope";
        /// <summary>
        /// Typed as the interface, so tests reach the driver only through the members a host sees;
        /// the setup dialog test casts back to Telescope.
        /// </summary>
        readonly ITelescopeV3 T;

        /// <summary>
        /// xUnit runs this before every test. AParkedMountRefusesToMove and SiteAndTime both end
        /// with the mount parked, and the order of tests is not fixed, so each test first unparks
        /// and waits until AtPark reads false.
        /// </summary>
        public DriverTests(ConnectedTelescope fixture)
        {
            T = fixture.Scope;
            if (T.AtPark)
                T.Unpark();
            Assert.True(Rig.Wait(() => !T.AtPark));
        }

        /// <summary>
        /// Internal and static so the fixture can call it too. Profile.KeyName throws while
        /// DeviceType is empty, so DeviceType is set in the initializer before any WriteValue.
        /// </summary>
        internal static void WriteProfile(string wifi, string ipAddr)
        {
            using (var profile = new Profile { DeviceType = "Telescope" })
            {
                profile.WriteValue(DriverId, "Network Type", wifi);
                profile.WriteValue(DriverId, "IP_Addr", ipAddr);
            }
        }

        /// <summary>
        /// The default of null makes a missing value come back as null. The empty name reads the
        /// key's default value, which Profile.Register writes, as RegisterAndUnregisterInTheProfile
        /// relies on.
        /// </summary>
        static string ReadProfile(string name)
        {
            using (var profile = new Profile { DeviceType = "Telescope" })
                return profile.GetValue(DriverId, name, "", null);
        }

        /// <summary>
        /// Strict bound: Near(3.2505, 3.25, 0.001) is true, but a difference of exactly 0.001 is
        /// not.
        /// </summary>
        static bool Near(double value, double expected, double tolerance)
        {
            return Math.Abs(value - expected) < tolerance;
        }

        /// <summary>
        /// Places the mount with a sync rather than a slew, then waits until both readouts agree to
        /// 0.001 (hours for RA, degrees for Dec).
        /// </summary>
        void MoveTo(double ra, double dec)
        {
            T.SyncToCoordinates(ra, dec);
            Assert.True(Rig.Wait(() => Near(T.RightAscension, ra, 0.001) && Near(T.Declination, dec, 0.001)));
        }

        // runs SetupDialog as the host does, and hands its form to 'use' on the form's thread
        static void WithSetupDialog(Telescope scope, Action<Form> use)
        {
            var thread = new Thread(scope.SetupDialog);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Form form = null;
            Assert.True(Rig.Wait(() =>
            {
                // ToArray copies the open forms first, because closing one changes
                // Application.OpenForms during the loop.
                foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (open is SetupDialogForm && open.IsHandleCreated && open.Visible)
                        form = open;
                    else if (open.IsHandleCreated && open.Visible)    // the message box
                        open.Invoke((Action)open.Close);
                }
                return form != null;
            }, 10000));
            // Invoke runs `use` on the dialog's own thread, the only thread allowed to touch its
            // controls.
            form.Invoke((Action)(() => use(form)));
            Assert.True(thread.Join(5000));
        }

        /// <summary>
        /// Form.Controls holds only direct children, so this finds a control placed straight on the
        /// form, and First throws if there is none.
        /// </summary>
        static T1 Find<T1>(Form form) where T1 : Control
        {
            return form.Controls.OfType<T1>().First();
        }

        [Fact]
        public void SetupDialogSavesTheProfileOnOK()
        {
            // Starts from a wired profile and another address, so both saved values can only come
            // from the OK click.
            WriteProfile("False", "10.0.0.1");
            WithSetupDialog(new Telescope(), form =>
            {
                Assert.True(Find<TextBox>(form).Enabled);
                Find<ComboBox>(form).SelectedIndex = 1;     // Wi-Fi
                Find<TextBox>(form).Text = "127.0.0.1";
                form.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
            });
            Assert.Equal("True", ReadProfile("Network Type"));
            Assert.Equal("127.0.0.1", ReadProfile("IP_Addr"));
        }

        [Fact]
        public void SetupDialogIsReadOnlyWhileConnected()
        {
            // Uses the shared, connected telescope, so both fields must be disabled. The dialog is
            // closed without OK, and the connection must survive it.
            WithSetupDialog((Telescope)T, form =>
            {
                Assert.False(Find<TextBox>(form).Enabled);
                Assert.False(Find<ComboBox>(form).Enabled);
                form.Close();
            });
            Assert.True(T.Connected);
        }

        [Fact]
        public void RegisterAndUnregisterInTheProfile()
        {
            // Unregister deletes the whole driver key, including the Network Type and IP_Addr the
            // fixture wrote. That is why the profile is written again at the end for later tests
            // and new Telescopes.
            Telescope.RegisterASCOM(typeof(Telescope));
            Assert.Equal("DRANEVIO TitanTCS", ReadProfile(""));
            Telescope.UnregisterASCOM(typeof(Telescope));
            Assert.Null(ReadProfile(""));
            WriteProfile("True", "127.0.0.1");
        }

        [Fact]
        public void ConnectedDisconnectsAndConnectsAgain()
        {
            Assert.True(T.Connected);
            T.Connected = false;
            Assert.False(T.Connected);
            T.Connected = true;
            Assert.True(T.Connected);
        }

        [Fact]
        public void AnAddressCheckConfigRefusesDoesNotConnect()
        {
            // 999 is above 255, so this is no IPv4 address. Connecting must leave Connected false
            // rather than throw, and finally restores the loopback address for the other tests.
            WriteProfile("True", "999.1.1.1");
            try
            {
                var scope = new Telescope();
                scope.Connected = true;
                Assert.False(scope.Connected);
            }
            finally
            {
                WriteProfile("True", "127.0.0.1");
            }
        }

        [Fact]
        public void ThePipeReportsAFailedConnectAndItsClose()
        {
            // The pipe name has no server behind it. Connect must leave the pool unconnected, and
            // WriteString must then return false instead of sending.
            var pool = new ClientPool(new FileLogger("TitanTCS.Tests", LogType.Error, false), ".", "TitanTCS.NoServer", TitanPipe.AuthCode());
            pool.Connect();     // no server on this pipe
            Assert.False(pool._IsConnected);
            Assert.False(pool.WriteString(msgType.Command, 1, "#:Q#"));

            using (var client = new PipeClient())
            {
                Assert.True(client.Pool._IsConnected);
                client.Pool.Close();     // its pending read fails: the pool still hears the pipe close
                Assert.True(Rig.Wait(() => client.Closed));
            }
        }

        [Fact]
        public void Readouts()
        {
            // With RA equal to the sidereal time the hour angle is 0, so the target sits on the
            // meridian due south: azimuth 180.
            double lst = T.SiderealTime;
            MoveTo(lst, 20.0);     // on the meridian
            Assert.InRange(T.Altitude, 72.4, 72.6);     // 90 - (37.5 - 20)
            Assert.InRange(T.Azimuth, 179.5, 180.5);
            Assert.Equal(PierSide.pierEast, T.SideOfPier);
            Assert.Equal(AlignmentModes.algGermanPolar, T.AlignmentMode);
            Assert.False(T.AtPark);
            Assert.False(T.AtHome);
            Assert.False(T.IsPulseGuiding);
            Assert.True(T.Tracking);
            Assert.Equal(DriveRates.driveSidereal, T.TrackingRate);
            // Guide rate 0.5 x sidereal is 0.5 x 15"/s = 7.5"/s, that is 0.0020833 degrees per
            // second.
            Assert.Equal(0.5 * 15 / 3600, T.GuideRateRightAscension, 6);
            Assert.Equal(0.5 * 15 / 3600, T.GuideRateDeclination, 6);
            Assert.Equal(37.5, T.SiteLatitude, 4);
            // The mount keeps longitude west-positive, starting at -127, and the driver reports it
            // east-positive as 127.
            Assert.Equal(127.0, T.SiteLongitude, 4);
            Assert.InRange((T.UTCDate - DateTime.UtcNow).TotalSeconds, -5, 5);
            Assert.Equal(EquatorialCoordinateType.equTopocentric, T.EquatorialSystem);
            Assert.False(T.DoesRefraction);
        }

        [Fact]
        public void SlewAndSync()
        {
            T.SlewToCoordinates(3.25, -15.5);
            Assert.True(T.Slewing);
            Assert.Equal(3.25, T.TargetRightAscension);
            Assert.True(Rig.Wait(() => Near(T.RightAscension, 3.25, 0.001) && Near(T.Declination, -15.5, 0.001)));

            T.TargetRightAscension = 4.5;
            T.TargetDeclination = 10.0;
            T.SlewToTargetAsync();
            Assert.True(Rig.Wait(() => Near(T.RightAscension, 4.5, 0.001) && Near(T.Declination, 10.0, 0.001)));

            T.SlewToAltAzAsync(200.0, 45.0);
            Assert.True(Rig.Wait(() => Near(T.Azimuth, 200.0, 0.1) && Near(T.Altitude, 45.0, 0.1)));
            T.SyncToAltAz(150.0, 60.0);
            Assert.True(Rig.Wait(() => Near(T.Azimuth, 150.0, 0.1) && Near(T.Altitude, 60.0, 0.1)));

            T.TargetRightAscension = 4.5;
            T.TargetDeclination = 10.0;
            T.SyncToTarget();
            Assert.True(Rig.Wait(() => Near(T.RightAscension, 4.5, 0.001) && Near(T.Declination, 10.0, 0.001)));
            T.SlewToCoordinatesAsync(5.0, 5.0);
            Assert.True(Rig.Wait(() => Near(T.RightAscension, 5.0, 0.001)));
        }

        [Fact]
        public void OutOfRangeValuesAreRefused()
        {
            // Each call has one value just outside its range: RA 24.5 h and -1 h, Dec 90.5 and -91
            // degrees, azimuth 361 degrees and altitude -1 degree.
            Assert.Throws<InvalidValueException>(() => T.SlewToCoordinates(24.5, 0.0));
            Assert.Throws<InvalidValueException>(() => T.SlewToCoordinates(1.0, 90.5));
            Assert.Throws<InvalidValueException>(() => T.SyncToCoordinates(-1.0, 0.0));
            Assert.Throws<InvalidValueException>(() => T.TargetDeclination = -91.0);
            Assert.Throws<InvalidValueException>(() => T.SlewToAltAz(361.0, 10.0));
            Assert.Throws<InvalidValueException>(() => T.SyncToAltAz(10.0, -1.0));
        }

        [Fact]
        public void AParkedMountRefusesToMove()
        {
            // Once parked, every motion, including AbortSlew, must throw
            // InvalidOperationException; the next test's constructor unparks.
            T.Park();
            Assert.True(Rig.Wait(() => T.AtPark));
            Assert.Throws<InvalidOperationException>(() => T.SlewToCoordinates(1.0, 1.0));
            Assert.Throws<InvalidOperationException>(() => T.SlewToTarget());
            Assert.Throws<InvalidOperationException>(() => T.SyncToTarget());
            Assert.Throws<InvalidOperationException>(() => T.SlewToAltAz(100.0, 30.0));
            Assert.Throws<InvalidOperationException>(() => T.PulseGuide(GuideDirections.guideNorth, 100));
            Assert.Throws<InvalidOperationException>(() => T.AbortSlew());
        }

        [Fact]
        public void MoveAxisAndPulseGuide()
        {
            MoveTo(T.SiderealTime, 10.0);
            Assert.True(T.CanMoveAxis(TelescopeAxes.axisPrimary));
            Assert.False(T.CanMoveAxis(TelescopeAxes.axisTertiary));
            // The rate collections are read from index 1, as TrackingRates is below. 240 x
            // sidereal is 240 x 15"/s = 1 degree per second, so the mount's 1200 x sidereal gives
            // a maximum of 5 degrees per second.
            IRate rate = T.AxisRates(TelescopeAxes.axisSecondary)[1];
            Assert.Equal(0.0, rate.Minimum);
            Assert.Equal(1200 / 240.0, rate.Maximum);

            double ra = T.RightAscension;
            T.MoveAxis(TelescopeAxes.axisPrimary, 1.0);    // degrees per second
            Assert.True(Rig.Wait(() => !T.Tracking));     // the axis runs at 240x sidereal
            Assert.True(T.Slewing);
            T.MoveAxis(TelescopeAxes.axisPrimary, 0.0);
            Assert.True(Rig.Wait(() => T.Tracking));
            // At 1 degree per second the axis turns 15 minutes of RA (0.0667 h) in each second, so
            // even a short move passes 0.01 h.
            Assert.True(T.RightAscension - ra > 0.01);

            double dec = T.Declination;
            T.MoveAxis(TelescopeAxes.axisSecondary, -0.5);
            Assert.True(Rig.Wait(() => T.Declination < dec - 0.1));
            T.AbortSlew();
            Assert.True(Rig.Wait(() => T.Tracking));

            dec = T.Declination;
            T.PulseGuide(GuideDirections.guideNorth, 2000);     // 0.5 x sidereal for 2 s = 15"
            Assert.True(T.IsPulseGuiding);
            Assert.True(Rig.Wait(() => Near(T.Declination, dec + 15.0 / 3600, 0.001)));
        }

        [Fact]
        public void SetParkParkAndUnpark()
        {
            // Two hours east of the meridian, wrapped into 0 to 24: with sidereal time 23.5, ra is
            // 1.5.
            double ra = (T.SiderealTime + 2) % 24;
            MoveTo(ra, 25.0);
            T.SetPark();
            // Moves 3 h and 35 degrees away, so Park must bring the mount back to the stored
            // position.
            T.SlewToCoordinates((ra + 3) % 24, -10.0);
            Assert.True(Rig.Wait(() => Near(T.Declination, -10.0, 0.001)));

            T.Park();
            Assert.True(Rig.Wait(() => T.AtPark));
            Assert.Equal(25.0, T.Declination, 2);
            // The park position is held as an hour angle, so its RA follows sidereal time.
            // Checking to one decimal place (0.05 h) allows for the seconds between SetPark and
            // Park.
            Assert.Equal(ra, T.RightAscension, 1);
            Assert.False(T.Tracking);
            T.Unpark();
            Assert.True(Rig.Wait(() => !T.AtPark && T.Tracking));
        }

        [Fact]
        public void TrackingAndTrackingRate()
        {
            T.Tracking = false;
            double ra = T.RightAscension;
            Thread.Sleep(1500);
            // Without tracking the sky turns under the mount: 1.5 s x 1.0027 / 3600 is about
            // 0.00042 h, more than the 0.0002 required.
            Assert.True(T.RightAscension - ra > 0.0002);    // the sky turns under the mount
            T.Tracking = true;
            Assert.True(Rig.Wait(() => T.Tracking));
            ra = T.RightAscension;
            Thread.Sleep(1000);
            // While tracking with no axis moving, RA must read exactly the same a second later.
            Assert.Equal(ra, T.RightAscension);

            T.TrackingRate = DriveRates.driveLunar;
            Thread.Sleep(700);
            Assert.Equal(DriveRates.driveLunar, T.TrackingRate);
            T.TrackingRate = DriveRates.driveSidereal;
            Assert.True(Rig.Wait(() => T.TrackingRate == DriveRates.driveSidereal));

            ITrackingRates rates = T.TrackingRates;
            // Four drive rates, starting at index 1 with sidereal; the enumerator must give all
            // four with no repeat.
            Assert.Equal(4, rates.Count);
            Assert.Equal(DriveRates.driveSidereal, rates[1]);
            var listed = new System.Collections.Generic.List<DriveRates>();
            foreach (DriveRates listedRate in rates)
                listed.Add(listedRate);
            Assert.Equal(4, listed.Distinct().Count());
        }

        [Fact]
        public void SiteAndTime()
        {
            try
            {
                // The changed site is restored in finally, because Readouts expects 37.5 and 127
                // on the shared connection.
                T.SiteLatitude = 40.25;
                T.SiteLongitude = -70.5;
                Assert.True(Rig.Wait(() => Near(T.SiteLatitude, 40.25, 0.001) && Near(T.SiteLongitude, -70.5, 0.001)));
                Assert.Throws<InvalidValueException>(() => T.SiteLatitude = 91.0);
                Assert.Throws<InvalidValueException>(() => T.SiteLongitude = -181.0);
            }
            finally
            {
                T.SiteLatitude = 37.5;
                T.SiteLongitude = 127.0;
            }
            T.SiteElevation = 120.0;
            Assert.Equal(120.0, T.SiteElevation);

            // the mount's clock places the park position in the sky
            T.UTCDate = DateTime.UtcNow.AddHours(2);
            T.Park();
            Assert.True(Rig.Wait(() => T.AtPark));
            double ahead = T.RightAscension;
            T.Unpark();
            T.UTCDate = DateTime.UtcNow;
            Assert.True(Rig.Wait(() => !T.AtPark));
            T.Park();
            Assert.True(Rig.Wait(() => T.AtPark));
            Assert.Equal(2.0, (ahead - T.RightAscension + 24) % 24, 1);
        }

        [Fact]
        public void IdentityCapabilitiesAndWhatIsNotImplemented()
        {
            Assert.Equal("DRANEVIO TitanTCS", T.Description);
            Assert.Equal("DRANEVIO TitanTCS", T.Name);
            Assert.StartsWith("TitanTCS ASCOM Version: ", T.DriverInfo);
            Assert.Matches(@"^\d+\.\d+$", T.DriverVersion);
            // Interface version 3 goes with ITelescopeV3. The Can flags listed true must all hold,
            // and those listed false must all be false.
            Assert.Equal(3, T.InterfaceVersion);
            Assert.Empty(T.SupportedActions);
            Assert.True(T.CanPark && T.CanUnpark && T.CanSetPark && T.CanSlew && T.CanSlewAsync && T.CanSync && T.CanPulseGuide && T.CanSetTracking);
            Assert.False(T.CanFindHome || T.CanSetPierSide || T.CanSlewAltAz || T.CanSyncAltAz || T.CanSetGuideRates);

            // Each member the driver leaves out must throw its own not-implemented exception type,
            // not return a value.
            Assert.Throws<ActionNotImplementedException>(() => T.Action("x", ""));
            Assert.Throws<MethodNotImplementedException>(() => T.CommandBlind(":GR#", true));
            Assert.Throws<MethodNotImplementedException>(() => T.CommandString(":GR#", true));
            Assert.Throws<MethodNotImplementedException>(() => T.FindHome());
            Assert.Throws<PropertyNotImplementedException>(() => T.DestinationSideOfPier(1.0, 1.0));
            Assert.Throws<PropertyNotImplementedException>(() => T.ApertureArea);
            Assert.Throws<PropertyNotImplementedException>(() => T.SlewSettleTime = 1);
        }
    }
}
