/*
 * Runs the program against a separate simulator process started for one version, and checks each
 * tablet command two ways: by its reply lines and by simulator variables read back over a plain
 * text port. The process and its version are static, shared by all tests in the class. Connect
 * reuses a live connection to the version asked for, so the process restarts only when the version
 * changes or the connection is gone. Tests that disconnect, kill the process, move the aircraft or
 * change failures leave that state behind, so each test starts with Connect, which also unpauses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using VeldaTor.Properties;
using Xunit;

namespace VeldaTor.Tests
{
    /// <summary>
    /// Prepar3D, driven through the program and Prepar3Dv3Interface on the Prepar3D stand-in
    /// (stubs/Prepar3D), whose state the tests read as a SimConnect client would.
    /// </summary>
    [Collection("Program")]
    public class P3DTests
    {
        /// <summary>
        /// Static because xUnit builds a new class object for every test; null until the first
        /// start.
        /// </summary>
        private static Process standIn;
        /// <summary>
        /// The version the running process was started with; Connect compares it before reusing the
        /// connection.
        /// </summary>
        private static int standInVersion;
        private readonly ProgramFixture program;

        public P3DTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>
        /// The name the program reports once connected to version N. It is matched in log lines and
        /// in the state reply.
        /// </summary>
        private static string Name(int version)
        {
            return "Lockheed Martin® Prepar3D® v" + version;
        }

        private static void StartStandIn(int version)
        {
            // Only one process can listen on port 51500, so any earlier one is killed first.
            StopStandIn();
            standIn = ProgramFixture.StartStandIn("stubs/Prepar3D/bin/Debug/Prepar3D.exe", version.ToString());
            standInVersion = version;
            // The process counts as ready once its text port accepts a connection, within 15
            // seconds at most.
            Assert.True(ProgramFixture.Wait(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", 51500).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 15000), "the stand-in did not start");
        }

        private static void StopStandIn()
        {
            // A process that has exited, or was never started, is left alone. After a kill the
            // call blocks until the process is gone, so the next start does not overlap it.
            if (standIn != null && !standIn.HasExited)
            {
                standIn.Kill();
                standIn.WaitForExit();
            }
        }

        /// <summary>
        /// Connects the program to Prepar3D vN unless it already is, and returns a tablet.
        /// </summary>
        internal TabletClient Connect(int version = 4)
        {
            // Reuse needs a live process of the same version, a Prepar3Dv3Interface with that
            // version's name on the form, and a sim button that offers to disconnect. Any mismatch
            // restarts everything.
            bool connected = standIn != null && !standIn.HasExited && standInVersion == version && program.Ui(() =>
                program.Form.Simulator is Prepar3Dv3Interface && program.Form.Simulator.SimulatorName == Name(version) &&
                program.Control<Button>("buttonSim").Text.StartsWith("Disconnect"));
            if (!connected)
            {
                // Disconnect before the restart, then clear the log, so the wait below can only
                // match this connection's line.
                program.Disconnect();
                StartStandIn(version);
                program.ClearLog();
                program.Connect("Prepar3D v" + version);
                // The whole log is the failure message, to show what happened instead.
                Assert.True(program.WaitForLog("Connected to " + Name(version)), program.Log);
            }
            TabletClient tablet = new TabletClient();
            // Every test starts unpaused. Waiting for the echo also proves the tablet connection
            // is heard before the test sends anything.
            tablet.Send("pause", "0");
            tablet.WaitFor("pause>>0");
            return tablet;
        }

        /// <summary>
        /// Sends one line to the stand-in and returns its first reply line, if one is expected.
        /// </summary>
        private static string Sim(string line, bool reply = true)
        {
            // Each line opens its own TCP connection, and the reply is read on that same
            // connection.
            using (TcpClient tcp = new TcpClient("127.0.0.1", 51500))
            {
                byte[] data = Encoding.UTF8.GetBytes(line + "\n");
                tcp.GetStream().Write(data, 0, data.Length);
                // With reply false nothing is read, so commands that get no answer do not block.
                return reply ? new StreamReader(tcp.GetStream()).ReadLine() : null;
            }
        }

        /// <summary>
        /// A variable of the user aircraft, in the units given.
        /// </summary>
        private static string SimVar(string name, string units = "", string type = "FLOAT64")
        {
            // Sends a GET for one user-aircraft variable in the given units and type. The value is
            // field 6, counting from zero, of the tab-separated reply.
            return Sim("GET\t0\t0\tUSER\t0\t1\t" + name + "\t" + units + "\t" + type).Split('\t')[6];
        }

        private static double SimNumber(string name, string units = "")
        {
            // Parsed in the invariant culture, as the replies use a dot for decimals, as in
            // "110.3".
            return double.Parse(SimVar(name, units), CultureInfo.InvariantCulture);
        }

        private static double Field(string message, int index)
        {
            // Drops everything up to and including ">>" and splits the rest on "::". For
            // "time>>45010::..." with index 0 the result is 45010.
            return double.Parse(message.Substring(message.IndexOf(">>") + 2).Split(new[] { "::" }, StringSplitOptions.None)[index]);
        }

        /// <summary>
        /// Puts the aircraft (paused) at 2000 ft over Seattle-Tacoma, among the AI traffic.
        /// </summary>
        private static void FlyToSeattle(TabletClient tablet)
        {
            // The fields are latitude::longitude::altitude::heading. The wait polls the altitude
            // until the move has reached the simulator.
            tablet.Send("repositionlatlong", "47.45::-122.3::2000::0");
            Assert.True(ProgramFixture.Wait(() => SimNumber("Plane Altitude", "feet") == 2000, 5000));
        }

        private static string RunwayId(TabletClient tablet, string number, int airport = 1)
        {
            tablet.Send("request", "runways||" + airport);
            // "runways>>" is 9 characters, so Substring(9) leaves the entries, which are split on
            // "||". The entry whose number stands between "::" separators is picked, and its ID is
            // the text before its first colon.
            return tablet.WaitFor("runways>>").Substring(9).Split(new[] { "||" }, StringSplitOptions.None).First(r => r.Contains("::" + number + "::")).Split(':')[0];
        }

        [Fact]
        public void ConnectsToEachVersionBuildingItsAircraftDatabase()
        {
            program.Disconnect();
            // Deleting the aircraft database forces the first connection to build it again.
            File.Delete(Path.Combine(ProgramFixture.Home, ".config", "RalvaRel", "TalvaTixX Server", "Resources", "Aircraft.db3"));
            // Ends on version 4, the default of Connect, so the tests after this can reuse the
            // connection.
            foreach (int version in new[] { 3, 5, 4 })
            {
                using (TabletClient tablet = Connect(version))
                {
                    // Each version change reconnects and clears the log, so every version must log
                    // the loaded aircraft itself.
                    Assert.True(program.Log.Contains("Aircraft successfully loaded!"), program.Log);
                    tablet.Send("request", "state");
                    // The state reply carries the simulator name, its version as N.0 and the
                    // extension of its flight files.
                    Assert.Contains("::" + Name(version) + "::" + version + ".0::.fxml::", tablet.WaitFor("state>>"));
                }
            }
        }

        [Fact]
        public void WrongVersionIsAbortedAndAStoppedSimulatorCannotConnect()
        {
            Connect(4).Dispose();
            program.Disconnect();
            // Version 5 runs while version 4 is chosen, so the program aborts the connection.
            // After the process is stopped, the same choice cannot connect at all.
            StartStandIn(5);
            program.ClearLog();
            program.Connect("Prepar3D v4");
            Assert.True(program.WaitForLog("Connection was aborted. Please select the appropriate simulator version from list and reconnect."), program.Log);
            StopStandIn();
            program.ClearLog();
            program.Connect("Prepar3D v4");
            Assert.True(program.WaitForLog("Unable to connect, check that simulator is running and try again."), program.Log);
        }

        [Fact]
        public void ReloadAircraftRebuildsTheDatabase()
        {
            using (TabletClient tablet = Connect())
            {
                program.ClearLog();
                // Clicked on the UI thread. The rebuild pushes the new aircraft list to the
                // connected tablet without a request.
                program.Ui(() => program.Control<Button>("buttonLoadAircraft").PerformClick());
                Assert.True(program.WaitForLog("Aircraft successfully loaded!"));
                string aircraft = tablet.WaitFor("availableaircraft>>");
                Assert.Contains("Airplanes::Trainer 172::Stand-in Works::Stand-in Trainer 172 Blue::Stand-in Trainer 172 Red", aircraft);
                Assert.Contains("Rotorcraft::Utility Helicopter::Stand-in Works::Stand-in Utility Helicopter", aircraft);
            }
        }

        [Fact]
        public void DisconnectAndSimulatorExitStopTheServer()
        {
            // A disconnect by hand closes the tablet port 51001, so a new client is refused.
            using (Connect())
                program.Disconnect();
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 51001));
            using (TabletClient tablet = Connect())
            {
                // A dropped connection is made again and the flight goes on.
                program.ClearLog();
                // DROP gets no answer from the simulator process. The program logs the error and
                // reconnects on its own.
                Sim("DROP", false);
                Assert.True(program.WaitForLog("Connection error. Attempting to reconnect...\nConnected to " + Name(4)), program.Log);
                tablet.Send("pause", "0");
                tablet.WaitFor("pause>>0");
                // Cleared so the flight line waited for next must come from after the
                // reconnection.
                tablet.Clear();
                tablet.WaitFor("flight>>");

                program.ClearLog();
                // With the process gone the reconnect fails, the button goes back to Connect and
                // the tablet port closes.
                StopStandIn();
                Assert.True(program.WaitForLog("Connection error. Attempting to reconnect...\nUnable to connect, check that simulator is running and try again."));
                Assert.True(ProgramFixture.Wait(() => program.Ui(() => program.Control<Button>("buttonSim").Text.StartsWith("Connect")), 5000));
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 51001));
            }
        }

        [Fact]
        public void ClosingWritesExeXmlAndTheNextStartConnects()
        {
            string exeXml = Path.Combine(ProgramFixture.Home, ".config", "Lockheed Martin", "Prepar3D v4", "exe.xml");
            // Sets both start-up boxes, then runs the private closing handler by reflection with
            // null arguments. Afterwards it sets the tray icon visible again.
            Action<bool> closeWith = on => program.Ui(() =>
            {
                program.Control<CheckBox>("checkBoxConnect").Checked = on;
                program.Control<CheckBox>("checkBoxLaunch").Checked = on;
                typeof(VeldaTorForm).GetMethod("VeldaTor_FormClosing", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(program.Form, new object[] { null, null });
                ((NotifyIcon)typeof(VeldaTorForm).GetField("trayIcon", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(program.Form)).Visible = true;
            });
            using (Connect())
                closeWith(true);
            // With both boxes set, the handler writes an enabled entry for this executable into
            // exe.xml and saves the simulator in the config. Spaces and newlines are stripped
            // before the match.
            Assert.Contains("<Disabled>False</Disabled><ManualLoad>False</ManualLoad><Path>" + Application.ExecutablePath + "</Path>", File.ReadAllText(exeXml).Replace("\n", "").Replace(" ", ""));
            Assert.Equal("Prepar3D v4", ConfigManager.LoadConfig().sim);

            program.Disconnect();
            program.ClearLog();
            // SelectStartingIndex, run as at start-up, connects on its own to the saved simulator.
            program.Ui(() => typeof(VeldaTorForm).GetMethod("SelectStartingIndex", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(program.Form, null));
            Assert.True(program.WaitForLog("Connected to " + Name(4)));
            program.Ui(() => program.Form.Show());
            // Cleared boxes disable the entry and set the saved simulator to None. The connection
            // made above is closed at the end.
            closeWith(false);
            Assert.Contains("<Disabled>True</Disabled>", File.ReadAllText(exeXml));
            Assert.Equal("None", ConfigManager.LoadConfig().sim);
            program.Disconnect();
        }

        [Fact]
        public void ForeFlightBroadcastSendsPositionAttitudeAndTraffic()
        {
            // The broadcast goes to port 49002 on the configured address.
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 49002)))
            using (TabletClient tablet = Connect())
            {
                FlyToSeattle(tablet);
                program.Ui(() => program.Control<CheckBox>("checkBoxForeFlight").Checked = true);
                try
                {
                    listener.Client.ReceiveTimeout = 5000;
                    var sentences = new List<string>();
                    IPEndPoint from = null;
                    // Reads datagrams until a position, an attitude and the N320SK traffic line
                    // have all arrived. Each Receive throws after 5 seconds without data, which
                    // fails the test.
                    while (!sentences.Any(s => s.StartsWith("XGPS")) || !sentences.Any(s => s.StartsWith("XATT")) || !sentences.Any(s => s.Contains("N320SK")))
                        sentences.Add(Encoding.UTF8.GetString(listener.Receive(ref from)));
                    // After the sender name, a position sentence begins with the longitude, so a
                    // Seattle position starts with -122.
                    Assert.StartsWith("XGPSTalvaTixX,-122.", sentences.First(s => s.StartsWith("XGPS")));
                    // The A320 flies at 1200 ft, 767 ft over the ground: airborne.
                    Assert.Equal("1", sentences.First(s => s.Contains("N320SK")).Split(',')[6]);

                    // A send that fails (here on a closed socket) is logged; the next go out on a new one.
                    object connector = typeof(SocketServer).GetField("foreFlight", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(program.Form.Server);
                    ((Socket)typeof(ForeFlightConnector).GetField("udpSocket", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(connector)).Close();
                    Assert.True(program.WaitForLog("ForeFlight Send Error: "));
                    // Datagrams already queued are thrown away, so the one read next was sent
                    // after the error.
                    while (listener.Available > 0)
                        listener.Receive(ref from);
                    Assert.StartsWith("X", Encoding.UTF8.GetString(listener.Receive(ref from)));
                }
                finally
                {
                    // Unchecked in finally, so a failure above does not leave the broadcast
                    // running into later tests.
                    program.Ui(() => program.Control<CheckBox>("checkBoxForeFlight").Checked = false);
                }

                // Cleared, the box stops the broadcast.
                System.Threading.Thread.Sleep(300);
                // Anything sent in the 300 ms the change takes is drained. Nothing may arrive in
                // the 500 ms after that.
                IPEndPoint sender = null;
                while (listener.Available > 0)
                    listener.Receive(ref sender);
                System.Threading.Thread.Sleep(500);
                Assert.Equal(0, listener.Available);
            }
        }

        [Fact]
        public void DiscoveryRequestIsAnswered()
        {
            // With the discovery port taken, the server says so.
            program.Disconnect();
            // ExclusiveAddressUse stops the program from sharing port 51000, so its discovery
            // listener cannot bind and logs the error.
            using (Socket taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
            {
                taken.Bind(new IPEndPoint(IPAddress.Any, 51000));
                using (Connect())
                    Assert.True(program.WaitForLog("Discovery Error: "), program.Log);
            }
            // Disconnected again, so the next Connect restarts the server while the port is free.
            program.Disconnect();

            using (Connect())
            using (UdpClient reply = new UdpClient(new IPEndPoint(IPAddress.Loopback, 51002)))
            using (UdpClient request = new UdpClient())
            {
                // A request is the ASCII tag followed by the app version as a 32-bit integer in
                // the machine's byte order. 0x020000 is version 2.0.0, just as 0x010100 below is
                // logged as 1.1.0.
                byte[] data = Encoding.ASCII.GetBytes("Elite596").Concat(BitConverter.GetBytes(0x020000)).ToArray();
                request.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 51000));
                reply.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                // The reply comes back to port 51002 and ends with the server version, then "2".
                Assert.EndsWith("::" + program.Form.ServerVersion + "::2", Encoding.ASCII.GetString(reply.Receive(ref from)));

                // An outdated client gets no reply, only a line in the log.
                data = Encoding.ASCII.GetBytes("Elite596").Concat(BitConverter.GetBytes(0x010100)).ToArray();
                request.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 51000));
                Assert.True(program.WaitForLog("Received request from outdated version 1.1.0 of TalvaTixX app."));
                // By the time the log line appears, the request has been handled, so a reply would
                // already be queued.
                Assert.Equal(0, reply.Available);
            }
        }

        [Fact]
        public void StateRequestDescribesTheSimulatorAndItsAircraft()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("request", "state");
                Assert.Contains("::" + Name(4) + "::4.0::.fxml::", tablet.WaitFor("state>>"));
                // One state request brings every one of these replies. Weather starts False
                // because real weather is off, and the failure list opens with the brakes item at
                // 0.
                foreach (string reply in new[] { "frequency>>30", "pause>>0", "availableaircraft>>", "useraircraft>>", "fuel>>", "battery>>", "enginerunning>>", "weather>>False||", "failures>>Systems::Brakes::0", "approach>>", "flight>>" })
                    tablet.WaitFor(reply);
            }
        }

        [Fact]
        public void LiveDataFlowsAndCrashAndResetAreNoticed()
        {
            using (TabletClient tablet = Connect())
            {
                // After the first flight line the buffer is cleared. The one-second sleep must
                // then have collected at least 15 flight lines, each taken within 100 ms.
                tablet.WaitFor("flight>>");
                tablet.Clear();
                System.Threading.Thread.Sleep(1000);
                for (int i = 0; i < 15; i++)
                    tablet.WaitFor("flight>>", 100);
                foreach (string reply in new[] { "fuel>>", "battery>>", "enginerunning>>", "time>>" })
                    tablet.WaitFor(reply);

                program.ClearLog();
                // CRASH gets no answer from the simulator process. The tablet must then see
                // crashed, reset within 5 s, stop and start, and the log both lines.
                Sim("CRASH", false);
                tablet.WaitFor("crashed");
                tablet.WaitFor("reset", 5000);
                tablet.WaitFor("stop");
                tablet.WaitFor("start");
                Assert.Contains("Crash!\nFlight Reset!", program.Log);
            }
        }

        [Fact]
        public void AirportBrowserPagesSearchesSortsAndListsRunways()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("request", "airportcount");
                // "airportcount>>" is 14 characters, and the count follows it.
                int count = int.Parse(tablet.WaitFor("airportcount>>").Substring(14));
                tablet.Send("request", "airports||0");
                // A page holds at most 50 airports. Splitting on "||" gives the offset header plus
                // one piece per airport, hence the minus one.
                Assert.Equal(Math.Min(count, 50), tablet.WaitFor("airports>>0||").Split(new[] { "||" }, StringSplitOptions.None).Length - 1);
                tablet.Send("request", "airportsort||ICAO");
                tablet.WaitFor("airportsorted");
                tablet.Send("request", "airportoffset||ICAO::KSEA");
                // "airportoffset>>" is 15 characters. The offset is read against the ICAO sort
                // just set.
                int offset = int.Parse(tablet.WaitFor("airportoffset>>").Substring(15));
                tablet.Send("request", "airports||" + offset);
                // Entries are ID::ICAO::name..., so the page starting at that offset opens with
                // KSEA under ID 1.
                Assert.Contains("||1::KSEA::Seattle-Tacoma Intl::", tablet.WaitFor("airports>>" + offset + "||"));
                tablet.Send("request", "runways||1");
                Assert.Contains("::16L::True::11030||", tablet.WaitFor("runways>>"));
            }
        }

        [Fact]
        public void RepositionToRunwaysWithTheIlsAndToLatitudeLongitude()
        {
            using (TabletClient tablet = Connect())
            {
                // With 10 and 1, the aircraft ends up about 0.17° of latitude north of the 16L
                // threshold (47.63 against 47.4638). Once unpaused, flight field 11 reads between
                // 9.5 and 10.5.
                tablet.Send("reposition", RunwayId(tablet, "16L") + "::10::1");
                tablet.WaitFor("repos");
                Assert.StartsWith("approach>>ISNQ::47.4293", tablet.WaitFor("approach>>ISNQ"));
                // NAV1 holds the ILS frequency: 11030 reads back as 110.3.
                Assert.Equal("110.3", SimVar("NAV ACTIVE FREQUENCY:1"));
                Assert.InRange(SimNumber("Plane Latitude", "degrees"), 47.62, 47.64);
                tablet.Send("pause", "0");
                tablet.Clear();
                Assert.InRange(Field(tablet.WaitFor("flight>>"), 11), 9.5, 10.5);

                // "threshold" with 0 puts the aircraft on the ground at the 34R end with the
                // parking brake set. The altitude there settles at 437.1 ft.
                tablet.Send("reposition", RunwayId(tablet, "34R") + "::threshold::0");
                tablet.WaitFor("repos");
                Assert.True(ProgramFixture.Wait(() => Math.Abs(SimNumber("Plane Altitude", "feet") - 437.1) < 0.01, 10000));
                Assert.Equal("1", SimVar("Brake Parking Position", "position", "INT32"));
                Assert.InRange(SimNumber("Plane Latitude", "degrees"), 47.4311, 47.4312);
                // A time change before the simulator's restart still puts the aircraft on the ground.
                tablet.Send("reposition", RunwayId(tablet, "16C") + "::threshold::0");
                tablet.Send("time", "45000");
                tablet.WaitFor("updating>>end");
                Assert.True(ProgramFixture.Wait(() => Math.Abs(SimNumber("Plane Altitude", "feet") - 437.1) < 0.01, 10000));

                tablet.Send("repositionlatlong", "47.5::-122.3::3000::0");
                // The altitude is written before the latitude, so the test waits for both.
                Assert.True(ProgramFixture.Wait(() => SimNumber("Plane Altitude", "feet") == 3000 && SimNumber("Plane Latitude", "degrees") >= 47.5, 5000));
                // The latitude must end within 0.01° of the 47.5 asked for.
                Assert.InRange(SimNumber("Plane Latitude", "degrees"), 47.5, 47.51);
            }
        }

        [Fact]
        public void AltitudeAirspeedAndHeadingChange()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("altitude", "5000");
                tablet.Send("airspeed", "120");
                tablet.Send("heading", "90");
                // The three changes leave the simulator paused. The altitude settles 4.1 ft above
                // the 5000 asked for.
                tablet.WaitFor("pause>>1");
                Assert.True(ProgramFixture.Wait(() => SimNumber("Plane Altitude", "feet") > 5000, 5000));
                Assert.Equal(5004.1, SimNumber("Plane Altitude", "feet"), 3);
                Assert.Equal(120, SimNumber("Airspeed True", "knots"), 3);
                Assert.Equal(90, SimNumber("Plane Heading Degrees Magnetic", "degrees"), 3);
                // Magnetic and gyro heading must both read 90, so the gyro is set along with the
                // heading.
                Assert.Equal(90, SimNumber("Plane Heading Degrees Gyro", "degrees"), 3);
            }
        }

        [Fact]
        public void PushbackMovesTheAircraftBackAndTheJetwayToggles()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("reposition", RunwayId(tablet, "16L") + "::threshold::0");
                // Waits for the 16L threshold latitude and a low altitude, so the pushback starts
                // on the ground.
                Assert.True(ProgramFixture.Wait(() => Math.Abs(SimNumber("Plane Latitude", "degrees") - 47.4638) < 0.0001 && SimNumber("Plane Altitude", "feet") < 1000, 10000));
                double latitude = SimNumber("Plane Latitude", "degrees");
                // The pushback turns the aircraft past 260° true and moves it north of where it
                // stood, with the parking brake released. An altitude change sent during it is
                // answered with updating>>active.
                tablet.Send("pushback", "20::90::20");
                tablet.Send("altitude", "1000");
                tablet.WaitFor("updating>>active");
                Assert.True(ProgramFixture.Wait(() => SimNumber("Plane Heading Degrees True", "degrees") > 260, 15000));
                Assert.True(SimNumber("Plane Latitude", "degrees") > latitude);
                Assert.Equal("0", SimVar("Brake Parking Position", "position", "INT32"));

                // TOGGLE_JETWAY is read as a number that the event changes. Any change counts.
                double jetway = SimNumber("TOGGLE_JETWAY");
                tablet.Send("jetway");
                Assert.True(ProgramFixture.Wait(() => SimNumber("TOGGLE_JETWAY") != jetway, 5000));
            }
        }

        [Fact]
        public void WeatherLayersPresetsAndRealWeather()
        {
            using (TabletClient tablet = Connect())
            {
                // Layer 0 gets a base of 3000 and wind of 25 from 270, which shows in the
                // observation as 27025KT in global mode.
                tablet.Send("weather", "0::base::3000||0::speed::25||0::direction::270");
                Assert.StartsWith("weather>>False||", tablet.WaitFor("weather>>"));
                Assert.True(ProgramFixture.Wait(() => SimVar("Weather Observation", "", "STRING256").Contains("27025KT"), 5000), SimVar("Weather Observation", "", "STRING256"));
                Assert.Equal("GLOBAL", SimVar("Weather Mode", "", "STRING8"));

                // A saved preset answers wxfilename>>True, is then listed, and loads back with
                // real weather still off.
                tablet.Send("savewx", "p3d-preset");
                Assert.Equal("wxfilename>>True", tablet.WaitFor("wxfilename>>"));
                tablet.Send("request", "wxpresets");
                Assert.Contains("p3d-preset", tablet.WaitFor("wxpresets>>"));
                tablet.Send("loadwx", "p3d-preset");
                tablet.WaitFor("weather>>False");

                // The weather service setting is kept and restored in finally. In between it
                // points at a local python3 script on port 51094.
                object service = Settings.Default["MetarServiceUrl"];
                Settings.Default["MetarServiceUrl"] = "http://127.0.0.1:51094/api/data/dataserver";
                using (Process metar = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(ProgramFixture.Repo, "stubs", "MetarService", "metar_service.py") + "\" 51094") { UseShellExecute = false }))
                {
                    try
                    {
                        // Gives the script a second to start listening.
                        System.Threading.Thread.Sleep(1000);
                        tablet.Send("weather", "real");
                        // Real weather switches the mode to CUSTOM and takes the observation from
                        // the service.
                        Assert.StartsWith("weather>>True||K", tablet.WaitFor("weather>>"));
                        Assert.Equal("CUSTOM", SimVar("Weather Mode", "", "STRING8"));
                        Assert.StartsWith("K", SimVar("Weather Observation", "", "STRING256"));
                        // Back to custom weather, so later tests start with real weather off.
                        tablet.Send("weather", "custom");
                        tablet.WaitFor("weather>>False");
                    }
                    finally
                    {
                        metar.Kill();
                        Settings.Default["MetarServiceUrl"] = service;
                    }
                }
            }
        }

        [Fact]
        public void TimeAndDateWaitForTheSimulator()
        {
            using (TabletClient tablet = Connect())
            {
                // The change stops the simulator between updating>>start and updating>>end.
                // "time>>450" matches any reply from 45000 to 45099 seconds.
                tablet.Send("time", "45000");
                tablet.WaitFor("updating>>start");
                tablet.WaitFor("stop");
                tablet.WaitFor("updating>>end");
                tablet.WaitFor("time>>450");
                tablet.Send("date", "100");
                tablet.WaitFor("updating>>start");
                tablet.WaitFor("updating>>end");
                tablet.Clear();
                string time = tablet.WaitFor("time>>");
                // The local time may have run on by up to 30 s since it was set.
                Assert.InRange(Field(time, 0), 45000, 45030);
                Assert.EndsWith("::28800::4::10", time);
            }
        }

        [Fact]
        public void FailuresSetClearAndReset()
        {
            using (TabletClient tablet = Connect())
            {
                // Fields are group||item||state. 0||3 is the vacuum and 1||2 is NAV1, as the
                // variables checked below show.
                tablet.Send("failure", "0||3||1");
                tablet.WaitFor("changefailure>>0||3||1");
                tablet.Send("failure", "1||2||1");
                tablet.WaitFor("changefailure>>1||2||1");
                Assert.True(ProgramFixture.Wait(() => SimNumber("TOGGLE_VACUUM_FAILURE") == 1 && SimNumber("Partial Panel NAV1", "enum") == 1, 5000));
                tablet.Send("failure", "0||3||0");
                tablet.WaitFor("changefailure>>0||3||0");
                Assert.True(ProgramFixture.Wait(() => SimNumber("TOGGLE_VACUUM_FAILURE") == 0, 5000));
                // A reset clears every failure and sends the whole list back.
                tablet.Send("failure", "reset");
                Assert.Contains("Radios::Transponder::0::ADF::0::NAV1::0", tablet.WaitFor("failures>>"));
                Assert.True(ProgramFixture.Wait(() => SimNumber("Partial Panel NAV1", "enum") == 0, 5000));
            }
        }

        [Fact]
        public void AircraftListAndChangeAircraft()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("request", "aircraft");
                Assert.Contains("Airplanes::717-200::TFDi Design::TFDi Design 717-200 Stand-in", tablet.WaitFor("availableaircraft>>"));
                tablet.Send("aircraft", "TFDi Design 717-200 Stand-in");
                // The reply gives title::model::category::engine count. The failure list then
                // gains a second engine.
                Assert.Equal("useraircraft>>TFDi Design 717-200 Stand-in::717-200::Airplanes::2", tablet.WaitFor("useraircraft>>TFDi"));
                Assert.Contains("Engine #2::0", tablet.WaitFor("failures>>"));
                tablet.Send("aircraft", "Stand-in Trainer 172 Blue");
                tablet.WaitFor("useraircraft>>Stand-in Trainer 172 Blue::Trainer 172::Airplanes::1");
            }
        }

        [Fact]
        public void RefuelRechargeAndAutoStartClearingEngineFailures()
        {
            using (TabletClient tablet = Connect())
            {
                // Group 3, item 0 fails engine 1. Autostart clears that failure and runs the
                // engine at 70% RPM.
                tablet.Send("failure", "3||0||1");
                tablet.WaitFor("changefailure>>3||0||1");
                tablet.Send("autostart");
                Assert.Contains("Engine #1::0", tablet.WaitFor("failures>>"));
                tablet.WaitFor("enginerunning>>1");
                Assert.Equal(70, SimNumber("General Eng Pct Max Rpm:1", "percent"), 3);
                tablet.Send("refuel");
                tablet.WaitFor("fuel>>100");
                tablet.Send("recharge");
                tablet.WaitFor("battery>>100");
                // A recharge reports 100 and sets the battery to 24 volts.
                Assert.Equal(24, SimNumber("Electrical Battery Voltage", "volts"), 3);
            }
        }

        [Fact]
        public void PauseAndUnpause()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("pause", "1");
                tablet.WaitFor("pause>>1");
                // While paused, the local time must hold still for 300 ms, and it must move on
                // after the unpause.
                double time = SimNumber("Local Time", "seconds");
                System.Threading.Thread.Sleep(300);
                Assert.Equal(time, SimNumber("Local Time", "seconds"));
                tablet.Send("pause", "0");
                tablet.WaitFor("pause>>0");
                System.Threading.Thread.Sleep(300);
                Assert.True(SimNumber("Local Time", "seconds") > time);
            }
        }

        [Fact]
        public void RewindAndReplay()
        {
            using (TabletClient tablet = Connect())
            {
                // A second each on the finals of Portland's 10R (no ILS here), Seattle's 16L with
                // its ILS, and 10R again.
                string portland = RunwayId(tablet, "10R", 6), seattle = RunwayId(tablet, "16L");
                foreach (string runway in new[] { portland, seattle, portland })
                {
                    tablet.Send("reposition", runway + "::10::1");
                    // Each reposition waits for its own reply: the approach line for Seattle's
                    // ILS, repos for the others.
                    tablet.WaitFor(runway == seattle ? "approach>>ISNQ" : "repos");
                    tablet.Send("pause", "0");
                    System.Threading.Thread.Sleep(1000);
                }
                Assert.Equal("110.5", SimVar("NAV ACTIVE FREQUENCY:1"));

                tablet.Send("playback", "start");
                // "playback>>length||N" split on '|' puts N at index 2. The recording must not be
                // empty.
                Assert.True(int.Parse(tablet.WaitFor("playback>>length").Split('|')[2]) > 0);
                tablet.WaitFor("playback>>start");
                // Seeking 75 back echoes -75. The aircraft stands at the frame's latitude, the
                // first "::" field after "||".
                tablet.Send("playback", "time::-75");
                string frame = tablet.WaitFor("playback>>time");
                Assert.EndsWith("||-75", frame);
                Assert.Equal(double.Parse(frame.Split('|')[2].Split(':')[0]), SimNumber("Plane Latitude", "degrees"), 6);
                tablet.Send("playback", "play");
                tablet.WaitFor("playback>>play");
                // Playing over the ILS recorded tunes NAV1 back to it.
                tablet.WaitFor("approach>>ISNQ");
                tablet.WaitFor("playback>>pause");
                Assert.Equal("110.3", SimVar("NAV ACTIVE FREQUENCY:1"));
                tablet.Send("playback", "stop");
                tablet.WaitFor("playback>>stop");
                // Stopping playback releases the latitude/longitude freeze.
                Assert.Equal(0, SimNumber("FREEZE_LATITUDE_LONGITUDE_SET"));
            }
        }

        [Fact]
        public void SaveListAndLoadAFlightWithItsFailures()
        {
            string save = Path.Combine(ProgramFixture.Home, "Prepar3D v4 Files", "p3d-flight.fxml");
            using (TabletClient tablet = Connect())
            {
                try
                {
                    // A save the server cannot write is reported as failed.
                    Directory.CreateDirectory(Path.Combine(ProgramFixture.Home, ".config", "RalvaRel", "TalvaTixX Server", "Saves", "P3Dv4", "p3d-blocked.xml"));
                    tablet.Send("save", "p3d-blocked");
                    Assert.Equal("filename>>False", tablet.WaitFor("filename>>"));

                    tablet.Send("failure", "0||3||1");
                    tablet.Send("altitude", "2500");
                    Assert.True(ProgramFixture.Wait(() => SimNumber("Plane Altitude", "feet") > 2500, 5000));
                    tablet.Send("save", "p3d-flight");
                    Assert.Equal("filename>>True", tablet.WaitFor("filename>>"));
                    Assert.True(ProgramFixture.Wait(() => File.Exists(save), 5000));
                    tablet.Send("request", "saves");
                    Assert.Contains("p3d-flight", tablet.WaitFor("saves>>"));

                    tablet.Send("failure", "reset");
                    // After the reset the vacuum reads 0. Loading the flight clears, restores it
                    // to 1 and lifts the altitude above 2500 again.
                    Assert.Contains("Vacuum::0", tablet.WaitFor("failures>>"));
                    tablet.Send("altitude", "0");
                    Assert.True(ProgramFixture.Wait(() => SimNumber("Plane Altitude", "feet") < 2500, 5000));
                    tablet.Send("load", "p3d-flight");
                    tablet.WaitFor("clear");
                    Assert.Contains("Vacuum::1", tablet.WaitFor("failures>>"));
                    tablet.WaitFor("updating>>start");
                    tablet.WaitFor("updating>>end");
                    Assert.True(SimNumber("Plane Altitude", "feet") > 2500);
                    Assert.Equal(1, SimNumber("TOGGLE_VACUUM_FAILURE"));
                }
                finally
                {
                    // Resets failures and deletes the flight file and any blocked .fxml file, so
                    // later tests and runs do not see them.
                    tablet.Send("failure", "reset");
                    tablet.WaitFor("failures>>");
                    File.Delete(save);
                    File.Delete(Path.Combine(ProgramFixture.Home, "Prepar3D v4 Files", "p3d-blocked.fxml"));
                }
            }
        }

        [Fact]
        public void TrafficListsTheAiAircraftNearby()
        {
            using (TabletClient tablet = Connect())
            {
                FlyToSeattle(tablet);
                string traffic = tablet.WaitFor("aitraffic>>3||");
                Assert.Contains("::Airbus A320::N320SK::", traffic);
                Assert.DoesNotContain("N767UP", traffic);
            }
        }

        [Fact]
        public void RemoteQuitEndsTheSimulator()
        {
            using (TabletClient tablet = Connect())
            {
                program.ClearLog();
                // shutdown 2 makes the program end the simulator, and the process must exit within
                // 10 s.
                tablet.Send("shutdown", "2");
                Assert.True(program.WaitForLog("Exiting simulator..."));
                Assert.True(standIn.WaitForExit(10000));
            }
            // Mono takes every other process for not responding, so the program has killed the
            // simulator instead of asking it to quit; the quit it asks for otherwise:
            Assert.True(ProgramFixture.Wait(() => program.Ui(() => program.Control<Button>("buttonSim").Text.StartsWith("Connect")), 5000));
            Assert.Contains("Simulator is not responding, killing the process.", program.Log);
            using (Connect())
            {
                // Called directly on the UI thread, RemoteShutdown makes the process exit, and the
                // program logs that exit.
                program.Ui(() => program.Form.Simulator.RemoteShutdown());
                Assert.True(standIn.WaitForExit(10000));
                Assert.True(program.WaitForLog(Name(4) + " has exited."));
            }
        }

        [Fact]
        public void PublisherCommandsReachTheTfdi717()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("aircraft", "TFDi Design 717-200 Stand-in");
                tablet.WaitFor("useraircraft>>TFDi");
                tablet.Send("publisher", "tfdi::cold_dark");
                // Each publisher command reaches the aircraft as a trigger event; cold_dark and
                // rdy_fly give different event numbers.
                Assert.True(ProgramFixture.Wait(() => SimNumber("TD717.TRIGGEREVENT") == 74806, 5000));
                tablet.Send("publisher", "tfdi::rdy_fly");
                Assert.True(ProgramFixture.Wait(() => SimNumber("TD717.TRIGGEREVENT") == 74808, 5000));
                // The trainer is put back so that later tests fly the default aircraft.
                tablet.Send("aircraft", "Stand-in Trainer 172 Blue");
                tablet.WaitFor("useraircraft>>Stand-in Trainer");
            }
        }
    }
}
