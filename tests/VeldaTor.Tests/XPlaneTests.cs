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
    /// What X-Plane and ELITE share, driven through the program on a simulator stand-in (see
    /// the README): each family's test class derives from this one.
    /// </summary>
    public abstract class PluginSimulatorTests
    {
        /// <summary>
        /// Static because each test runs on a new instance. It is keyed by Exe and holds the last
        /// process started for that executable.
        /// </summary>
        private static readonly Dictionary<string, Process> StandIns = new Dictionary<string, Process>();
        protected readonly ProgramFixture program;

        protected PluginSimulatorTests(ProgramFixture program)
        {
            this.program = program;
            // Sets the ForeFlightAddress setting to loopback, which is where the UDP listener in
            // ForeFlightGetsPositionAttitudeAndTraffic is bound.
            Settings.Default["ForeFlightAddress"] = "127.0.0.1";
        }

        /// <summary>
        /// Entry is the name given to program.Connect and saved in the config. Name is what the
        /// program reports in its log and its state reply.
        /// </summary>
        protected abstract string Entry { get; }
        protected abstract string Name { get; }
        protected abstract string Folder { get; }
        protected abstract string Exe { get; }
        protected abstract string Args { get; }
        protected abstract int Port { get; }
        /// <summary>"category||failure" of the Vacuum failure, and the plugin's name for it.</summary>
        protected abstract string Vacuum { get; }
        protected abstract string VacuumId { get; }

        private int logStart;

        /// <summary>
        /// What the stand-in has logged since this test connected.
        /// </summary>
        protected string StandInLog
        {
            get
            {
                string log = File.ReadAllText(Path.Combine(ProgramFixture.Repo, Folder, "Log.txt"));
                // If the file is now shorter than the recorded offset, an empty string is returned
                // rather than Substring throwing.
                return log.Substring(Math.Min(logStart, log.Length));
            }
        }

        protected void StartStandIn(string args)
        {
            Process process;
            // A running process for this Exe is reused whatever args it was started with. A caller
            // that needs different args must call StopStandIn first.
            if (StandIns.TryGetValue(Exe, out process) && !process.HasExited)
                return;
            StandIns[Exe] = ProgramFixture.StartStandIn(Path.Combine(Folder, Exe), args);
            // Readiness is judged by a TCP connection to Port succeeding. A refused connection
            // counts as not yet ready and is retried until the 15000 limit given to
            // ProgramFixture.Wait.
            Assert.True(ProgramFixture.Wait(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 15000), "the stand-in did not start");
        }

        /// <summary>
        /// Waits up to 5000 ms for the recorded process to exit.
        /// </summary>
        protected bool StandInExited => StandIns[Exe].WaitForExit(5000);

        protected void StopStandIn()
        {
            Process process;
            if (StandIns.TryGetValue(Exe, out process) && !process.HasExited)
            {
                // Waiting after Kill matters because StartStandIn checks HasExited. A process that
                // is still exiting would be reused instead of replaced.
                process.Kill();
                process.WaitForExit(10000);
            }
        }

        /// <summary>
        /// Connects the program to this family's stand-in unless it already is, and returns a tablet.
        /// </summary>
        protected TabletClient Connect()
        {
            Process process;
            // The && chain stops before program.Ui when no live process exists. Otherwise it
            // requires a plugin simulator with this Name and a button that offers Disconnect.
            bool connected = StandIns.TryGetValue(Exe, out process) && !process.HasExited && program.Ui(() =>
                (program.Form.Simulator is PluginSimulatorInterface) && program.Form.Simulator.SimulatorName == Name &&
                program.Control<Button>("buttonSim").Text.StartsWith("Disconnect"));
            if (!connected)
            {
                program.Disconnect();
                StartStandIn(Args);
                // The log is cleared before connecting, so WaitForLog can only match this
                // connection's message.
                program.ClearLog();
                program.Connect(Entry);
                Assert.True(program.WaitForLog("Connected to " + Name), program.Log);
            }
            // logStart is zeroed first because StandInLog starts reading at logStart. With 0 it
            // returns the whole file, and that length becomes the new offset.
            logStart = 0;
            logStart = StandInLog.Length;
            TabletClient tablet = new TabletClient();
            // Unpaused (a pause the simulator already has is not reported again) and flying.
            tablet.Send("pause", "0");
            tablet.WaitFor("flight>>");
            tablet.Clear();
            return tablet;
        }

        /// <summary>
        /// Parses the index-th "::" field after "&gt;&gt;" using the current culture. For example,
        /// "flight&gt;&gt;47.5::-122.3::3005" with index 2 gives 3005.
        /// </summary>
        protected static double Field(string message, int index)
        {
            return double.Parse(message.Substring(message.IndexOf(">>") + 2).Split(new[] { "::" }, StringSplitOptions.None)[index]);
        }

        [Fact]
        public void ConnectBuildsTheAircraftDatabaseFromTheSimulatorOrSaysItIsNotRunning()
        {
            program.Disconnect();
            // Deleting the aircraft database forces Connect to rebuild it, which the "Aircraft
            // successfully loaded!" log line then confirms.
            File.Delete(Path.Combine(ProgramFixture.Home, ".config", "RalvaRel", "TalvaTixX Server", "Resources", "Aircraft.db3"));
            using (TabletClient tablet = Connect())
            {
                Assert.Contains("Aircraft successfully loaded!", program.Log);
                tablet.Send("request", "state");
                Assert.StartsWith("state>>", tablet.WaitFor("state>>"));
                Assert.Contains("Cessna", tablet.WaitFor("availableaircraft>>"));
            }
            program.Disconnect();
            StopStandIn();
            program.ClearLog();
            program.Connect(Entry);
            Assert.True(program.WaitForLog("Unable to connect, check that simulator is running and try again."));
        }

        [Fact]
        public void ReloadAircraftRebuildsTheDatabase()
        {
            using (Connect())
            {
                program.ClearLog();
                program.Ui(() => program.Control<Button>("buttonLoadAircraft").PerformClick());
                Assert.True(program.WaitForLog("Aircraft successfully loaded!"));
            }
        }

        [Fact]
        public void DisconnectAndSimulatorExitStopTheServer()
        {
            using (Connect())
                program.Disconnect();
            // Once disconnected, port 51001 must refuse connections.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 51001));
            using (Connect())
            {
                // Killing the simulator alone must make the program log the exit and turn its
                // button back to Connect.
                StopStandIn();
                Assert.True(program.WaitForLog(Name + " has exited."));
                Assert.True(ProgramFixture.Wait(() => program.Ui(() => program.Control<Button>("buttonSim").Text.StartsWith("Connect")), 5000));
            }
        }

        [Fact]
        public void ClosingWritesTheLaunchFilesAndTheNextStartConnects()
        {
            string launchFile = Path.Combine(ProgramFixture.Repo, Folder, LaunchFile);
            // Runs the private VeldaTor_FormClosing handler by reflection with null sender and
            // args, without closing the form, and then sets the private trayIcon visible again.
            Action closing = () => program.Ui(() =>
            {
                typeof(VeldaTorForm).GetMethod("VeldaTor_FormClosing", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(program.Form, new object[] { null, null });
                ((NotifyIcon)typeof(VeldaTorForm).GetField("trayIcon", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(program.Form)).Visible = true;
            });
            Action<bool> check = on => program.Ui(() =>
            {
                program.Control<CheckBox>("checkBoxConnect").Checked = on;
                program.Control<CheckBox>("checkBoxLaunch").Checked = on;
            });
            using (Connect())
            {
                check(true);
                closing();
            }
            // With both boxes checked, closing writes the quoted executable path into the launch
            // file and saves Entry as the config's sim.
            Assert.Equal("\"" + Application.ExecutablePath + "\"", File.ReadAllText(launchFile));
            Assert.Equal(Entry, ConfigManager.LoadConfig().sim);

            program.Disconnect();
            program.ClearLog();
            // SelectStartingIndex is run as at startup, and with Entry saved as sim it must
            // connect on its own.
            program.Ui(() => typeof(VeldaTorForm).GetMethod("SelectStartingIndex", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(program.Form, null));
            Assert.True(program.WaitForLog("Connected to " + Name));
            program.Ui(() => program.Form.Show());
            check(false);
            closing();
            // With both boxes unchecked, closing removes the launch file and saves "None" as the
            // sim.
            Assert.False(File.Exists(launchFile));
            Assert.Equal("None", ConfigManager.LoadConfig().sim);
            program.Disconnect();
        }

        protected abstract string LaunchFile { get; }

        [Fact]
        public void DiscoveryRequestIsAnswered()
        {
            // The reply socket is bound to 51002 before the request is sent, so the answer cannot
            // arrive before anything is listening.
            using (Connect())
            using (UdpClient reply = new UdpClient(new IPEndPoint(IPAddress.Loopback, 51002)))
            using (UdpClient request = new UdpClient())
            {
                // The request is the ASCII text followed by the four BitConverter bytes of the
                // integer, in machine byte order.
                byte[] data = Encoding.ASCII.GetBytes("Elite596").Concat(BitConverter.GetBytes(0x020000)).ToArray();
                request.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 51000));
                // With a 5000 ms timeout, Receive throws a SocketException instead of hanging if
                // no answer comes.
                reply.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                // The discovery answer must split into exactly three "::" fields.
                Assert.Equal(3, Encoding.ASCII.GetString(reply.Receive(ref from)).Split(new[] { "::" }, StringSplitOptions.None).Length);
            }
        }

        [Fact]
        public void StateRequestDescribesTheSimulator()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("request", "state");
                Assert.Contains("::" + Name + "::1.0::", tablet.WaitFor("state>>"));
                // A single state request must produce every one of these replies.
                foreach (string reply in new[] { "frequency>>30", "pause>>0", "availableaircraft>>", "useraircraft>>", "fuel>>", "battery>>", "enginerunning>>", "weather>>", "failures>>Systems::", "approach>>", "flight>>" })
                    tablet.WaitFor(reply);
            }
        }

        [Fact]
        public void FlightFramesAndConditionUpdatesArrive()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.WaitFor("flight>>");
                tablet.Clear();
                System.Threading.Thread.Sleep(1000);
                // After a one-second settle, 15 flight frames must arrive in a row, each awaited
                // with a limit of 100.
                for (int i = 0; i < 15; i++)
                    tablet.WaitFor("flight>>", 100);
                foreach (string reply in new[] { "fuel>>", "battery>>", "enginerunning>>", "time>>" })
                    tablet.WaitFor(reply);
            }
        }

        protected static string RunwayId(TabletClient tablet, string number)
        {
            tablet.Send("request", "runways||1");
            // Substring(9) removes "runways>>". Records are split on "||", the first containing
            // "::number::" is taken, and the text before its first ':' is the id. First throws if
            // no runway matches.
            return tablet.WaitFor("runways>>").Substring(9).Split(new[] { "||" }, StringSplitOptions.None).First(r => r.Contains("::" + number + "::")).Split(':')[0];
        }

        [Fact]
        public void AirportBrowserCountsAndListsRunways()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("request", "airportcount");
                // Substring(14) removes "airportcount>>", leaving the count, which must be
                // positive.
                Assert.True(int.Parse(tablet.WaitFor("airportcount>>").Substring(14)) > 0);
                tablet.Send("request", "runways||1");
                Assert.Contains("16L::True::11030", tablet.WaitFor("runways>>"));
            }
        }

        [Fact]
        public void RepositionToRunwayTunesTheIlsAndToLatitudeLongitude()
        {
            using (TabletClient tablet = Connect())
            {
                // Repositioning to the runway must report its ILS approach and write nav1 with the
                // same 11030 the runway record carries.
                tablet.Send("reposition", RunwayId(tablet, "16L") + "::10::1");
                tablet.WaitFor("repos");
                Assert.StartsWith("approach>>ISZI::", tablet.WaitFor("approach>>ISZI"));
                Assert.Contains("nav1\t11030", StandInLog);
                Assert.Contains("place\t47.630", StandInLog);

                tablet.Send("reposition", RunwayId(tablet, "16L") + "::threshold::0");
                tablet.WaitFor("repos");
                // This is polled because the altitude line is not required to be in the log when
                // "repos" arrives.
                Assert.True(ProgramFixture.Wait(() => StandInLog.Contains("altitude\t430"), 5000), StandInLog);

                tablet.Send("repositionlatlong", "47.5::-122.3::3000::0");
                tablet.WaitFor("repos");
                Assert.Contains("place\t47.5\t-122.3\t3000", StandInLog);
                // A latitude/longitude reposition leaves the simulator paused.
                tablet.WaitFor("pause>>1");
            }
        }

        [Fact]
        public void AltitudeAirspeedAndHeadingChange()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("altitude", "3000");
                tablet.Send("airspeed", "120");
                tablet.Send("heading", "90");
                // The changes pause the simulator, so it is unpaused before frames are checked.
                tablet.WaitFor("pause>>1");
                tablet.Send("pause", "0");
                // Altitude (ft), magnetic heading (rad) and true airspeed of a frame.
                Assert.True(ProgramFixture.Wait(() =>
                {
                    string frame = tablet.WaitFor("flight>>");
                    // Setting 3000 must read back within 5 of 3005. 90 degrees is π/2 radians, and
                    // airspeed must be exactly 120.
                    return Math.Abs(Field(frame, 2) - 3005) < 5 && Math.Abs(Field(frame, 6) - Math.PI / 2) < 0.01 && Field(frame, 7) == 120;
                }, 5000));
            }
        }

        [Fact]
        public void PushbackMovesTheAircraftBackAndBlocksOtherChanges()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("reposition", RunwayId(tablet, "16L") + "::threshold::0");
                Assert.True(ProgramFixture.Wait(() => StandInLog.Contains("altitude\t430"), 5000));
                tablet.Send("pushback", "10::45::10");
                // The altitude change is sent during the pushback and must be answered with
                // updating>>active instead of being applied.
                tablet.Send("altitude", "1000");
                tablet.WaitFor("updating>>active");
                // The pushback has finished once a zero velocity is logged. The negative velocity
                // before it is the backward movement.
                Assert.True(ProgramFixture.Wait(() => StandInLog.Contains("velocity\t0\n"), 10000));
                Assert.Contains("velocity\t-5.86666667\nheading\t", StandInLog);
                tablet.Clear();
                Assert.True(Field(tablet.WaitFor("flight>>"), 0) > 47.4638);
            }
        }

        [Fact]
        public void WeatherLayersPresetsAndRealWeather()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("weather", "0::base::3000||0::speed::25||0::direction::270");
                // The reply begins False, which marks custom rather than real weather.
                Assert.StartsWith("weather>>False||", tablet.WaitFor("weather>>"));
                Assert.True(ProgramFixture.Wait(() => StandInLog.Contains("layer1=3000-") && StandInLog.Contains("wind1=270@25"), 5000));
                // While the first layer storms (X-Plane), an intensity for the second leaves its heights.
                tablet.Send("weather", "0::type::2");
                string storm = tablet.WaitFor("weather>>");
                tablet.Send("weather", "1::intensity::1");
                Assert.Equal(Heights(storm), Heights(tablet.WaitFor("weather>>")));
                tablet.Send("weather", "0::type::0");
                tablet.WaitFor("weather>>");

                tablet.Send("savewx", "xpe-preset");
                // savewx answers wxfilename>>True once the preset is saved.
                Assert.Equal("wxfilename>>True", tablet.WaitFor("wxfilename>>"));
                tablet.Send("request", "wxpresets");
                Assert.Contains("xpe-preset", tablet.WaitFor("wxpresets>>"));
                tablet.Send("loadwx", "xpe-preset");
                tablet.WaitFor("weather>>False");
                // Loaded twice over other ground (Yakima, at sea level here), the layers land the same.
                tablet.Send("repositionlatlong", "46.57::-120.54::5000::0");
                tablet.WaitFor("repos");
                tablet.Send("pause", "0");
                // The test waits until field 10 of a frame reads 0 before loading, so both loads
                // happen over the same ground.
                Assert.True(ProgramFixture.Wait(() => Field(tablet.WaitFor("flight>>"), 10) == 0, 5000));
                tablet.Send("loadwx", "xpe-preset");
                string loaded = tablet.WaitFor("weather>>False");
                tablet.Send("loadwx", "xpe-preset");
                Assert.Equal(Heights(loaded), Heights(tablet.WaitFor("weather>>False")));

                // Real weather is fetched from a local script on port 51093 instead of the
                // configured service.
                Settings.Default["MetarServiceUrl"] = "http://127.0.0.1:51093/api/data/dataserver";
                using (Process metar = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(ProgramFixture.Repo, "stubs", "MetarService", "metar_service.py") + "\" 51093") { UseShellExecute = false }))
                {
                    try
                    {
                        // Gives the script time to start listening before the request.
                        System.Threading.Thread.Sleep(1000);
                        tablet.Send("weather", "real");
                        // Real weather is marked True and names a station starting with K.
                        Assert.StartsWith("weather>>True||K", tablet.WaitFor("weather>>"));
                        Assert.True(ProgramFixture.Wait(() => StandInLog.Contains("pressure=300"), 5000));
                        // KYKM's overlapping SCT010 and BKN012 (field at 1062 ft) merge into the lower.
                        Assert.Contains("layer1=2062-", StandInLog);
                        tablet.Send("weather", "custom");
                        tablet.WaitFor("weather>>False");
                    }
                    finally
                    {
                        // The finally block kills the script and returns the aircraft to 47.5,
                        // -122.3, the position the other tests use.
                        metar.Kill();
                        tablet.Send("repositionlatlong", "47.5::-122.3::3000::0");
                        tablet.WaitFor("repos");
                    }
                }
            }
        }

        /// <summary>
        /// The base and top of each layer in a weather>> message.
        /// </summary>
        private static string Heights(string weather)
        {
            // Drops the first five "||" sections and keeps the first two "::" fields of each
            // layer. For example, a layer "3000::5000::2" becomes "3000::5000".
            return string.Join("||", weather.Split(new[] { "||" }, StringSplitOptions.None).Skip(5).Select(layer => string.Join("::", layer.Split(new[] { "::" }, StringSplitOptions.None).Take(2))));
        }

        [Fact]
        public void TimeAndDateWaitForTheSimulator()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("time", "45000");
                tablet.WaitFor("updating>>start");
                tablet.WaitFor("updating>>end");
                // The value 45000 is reported back as a time>> message beginning 450.
                tablet.WaitFor("time>>450");
                tablet.Send("date", "100");
                tablet.WaitFor("updating>>start");
                tablet.WaitFor("updating>>end");
                tablet.Clear();
                string time = tablet.WaitFor("time>>");
                // The clock keeps running after the change, so a range is accepted rather than
                // exactly 45000.
                Assert.InRange(Field(time, 0), 45000, 45030);
                // Day 100, less the 90 days of January to March, gives month 4 day 10.
                Assert.EndsWith("::4::10", time);
            }
        }

        [Fact]
        public void FailuresSetClearAndReset()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("failure", Vacuum + "||1");
                tablet.WaitFor("changefailure>>" + Vacuum + "||1");
                Assert.True(ProgramFixture.Wait(() => StandInLog.Contains("fail\t" + VacuumId + "\t1"), 5000));
                tablet.Send("request", "state");
                Assert.Contains("Vacuum::1", tablet.WaitFor("failures>>"));
                // Reset must clear the failure both in the failures>> reply and in the simulator.
                tablet.Send("failure", "reset");
                Assert.Contains("Vacuum::0", tablet.WaitFor("failures>>"));
                Assert.True(ProgramFixture.Wait(() => StandInLog.Contains("fail\t" + VacuumId + "\t0"), 5000));
            }
        }

        [Fact]
        public void RefuelRechargeAndAutoStartClearingEngineFailures()
        {
            using (TabletClient tablet = Connect())
            {
                // Category 3, failure 0 is Engine #1, which autostart must clear before the engine
                // reports running.
                tablet.Send("failure", "3||0||1");
                tablet.WaitFor("changefailure>>3||0||1");
                tablet.Send("autostart");
                Assert.Contains("Engine #1::0", tablet.WaitFor("failures>>"));
                tablet.WaitFor("enginerunning>>1");
                tablet.Send("refuel");
                tablet.WaitFor("fuel>>100");
                tablet.Send("recharge");
                tablet.WaitFor("battery>>100");
            }
        }

        [Fact]
        public void PauseAndUnpause()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("pause", "1");
                tablet.WaitFor("pause>>1");
                tablet.Send("pause", "0");
                tablet.WaitFor("pause>>0");
            }
        }

        [Fact]
        public void RewindAndReplay()
        {
            using (TabletClient tablet = Connect())
            {
                System.Threading.Thread.Sleep(1000);
                tablet.Send("playback", "start");
                // "playback>>length||N" split on '|' gives the name, an empty string and N, so N
                // is at index 2.
                Assert.True(int.Parse(tablet.WaitFor("playback>>length").Split('|')[2]) > 0);
                tablet.WaitFor("playback>>start");
                tablet.Send("playback", "time::-10");
                Assert.EndsWith("||-10", tablet.WaitFor("playback>>time"));
                tablet.Send("playback", "play");
                tablet.WaitFor("playback>>play");
                tablet.WaitFor("playback>>pause");
                tablet.Send("playback", "stop");
                tablet.WaitFor("playback>>stop");
                // Stopping a replay must leave the simulator paused and unfrozen, in that order.
                Assert.True(ProgramFixture.Wait(() => StandInLog.EndsWith("pause\t1\nfreeze\t0\n"), 5000));
            }
        }

        /// <summary>
        /// Saves with the Vacuum failure set, resets it, and loads the flight back.
        /// </summary>
        [Fact]
        public void SaveListAndLoadAFlightWithItsFailures()
        {
            // The save is looked for under the family's save folder with its extension.
            string save = Path.Combine(ProgramFixture.Repo, Folder, Saves, "xpe-flight" + Extension);
            using (TabletClient tablet = Connect())
            {
                try
                {
                    tablet.Send("failure", Vacuum + "||1");
                    // The failure is set before saving, so the saved flight carries it.
                    tablet.Send("save", "xpe-flight");
                    Assert.Equal("filename>>True", tablet.WaitFor("filename>>"));
                    Assert.True(ProgramFixture.Wait(() => File.Exists(save), 5000));
                    tablet.Send("request", "saves");
                    Assert.Contains("xpe-flight", tablet.WaitFor("saves>>"));

                    tablet.Send("failure", "reset");
                    Assert.Contains("Vacuum::0", tablet.WaitFor("failures>>"));
                    tablet.Send("load", "xpe-flight");
                    // Loading must bring the failure back in the program's state before the
                    // simulator confirms through updating>>start and updating>>end.
                    Assert.Contains("Vacuum::1", tablet.WaitFor("failures>>"));
                    tablet.WaitFor("updating>>start");
                    tablet.WaitFor("updating>>end");
                    CheckRestoredFailures(save);
                }
                finally
                {
                    // The finally block clears the failure and deletes the save so later tests
                    // start without either.
                    tablet.Send("failure", "reset");
                    tablet.WaitFor("failures>>");
                    File.Delete(save);
                }
            }
        }

        protected abstract string Saves { get; }
        protected abstract string Extension { get; }

        /// <summary>
        /// How the simulator has the loaded flight's failures back.
        /// </summary>
        protected abstract void CheckRestoredFailures(string save);

        [Fact]
        public void TrafficListsTheAiAircraft()
        {
            using (TabletClient tablet = Connect())
                Assert.Contains("::Boeing 737-800::N512AS::", tablet.WaitFor("aitraffic>>2||"));
        }

        [Fact]
        public void RemoteQuitEndsTheSimulator()
        {
            using (TabletClient tablet = Connect())
            {
                program.ClearLog();
                tablet.Send("shutdown", "2");
                Assert.True(program.WaitForLog("Exiting simulator..."));
                Assert.True(StandInExited);
                Assert.True(program.WaitForLog(Name + " has exited."));
            }
        }
    }

    /// <summary>
    /// All classes in the "Program" collection share one ProgramFixture, and xUnit runs them one at
    /// a time rather than in parallel.
    /// </summary>
    [Collection("Program")]
    public class XPlaneTests : PluginSimulatorTests
    {
        public XPlaneTests(ProgramFixture program) : base(program) { }

        protected override string Entry => "X-Plane 11";
        protected override string Name => "X-Plane 11";
        protected override string Folder => "stubs/XPlane/X-Plane";
        protected override string Exe => "X-Plane.exe";
        protected override string Args => "11";
        protected override int Port => 51600;
        protected override string Vacuum => "0||4";
        protected override string VacuumId => "sim/operation/failures/rel_vacuum";
        protected override string LaunchFile => "Resources/plugins/TalvaTixX/launch.cfg";
        protected override string Saves => "Output/situations";
        protected override string Extension => ".sit";

        protected override void CheckRestoredFailures(string save)
        {
            // X-Plane's saved situation must hold the Vacuum failure's id set to 1.
            Assert.Contains(VacuumId + "=1", File.ReadAllText(save));
        }

        [Fact]
        public void TheOtherVersionIsAbortedAndConnectsFromItsOwnEntry()
        {
            program.Disconnect();
            StopStandIn();
            StartStandIn("10");
            try
            {
                program.ClearLog();
                // Connecting through the other version's entry must be aborted with the version
                // message.
                program.Connect("X-Plane 11");
                Assert.True(program.WaitForLog("Connection was aborted. Please select the appropriate simulator version from list and reconnect."));
                program.ClearLog();
                program.Connect("X-Plane 10");
                Assert.True(program.WaitForLog("Connected to X-Plane 10"));
                using (TabletClient tablet = new TabletClient())
                {
                    tablet.Send("request", "aircraft");
                    string aircraft = tablet.WaitFor("availableaircraft>>");
                    Assert.Contains("Heavy Metal::B747-400 United::", aircraft);
                    // The version-10 aircraft list must differ from version 11's.
                    Assert.DoesNotContain("Baron", aircraft);
                }
                program.Disconnect();
            }
            finally
            {
                // Stopping it here lets the next Connect start the version given by Args again.
                StopStandIn();
            }
        }

        [Fact]
        public void ChangeAircraftLoadsItInTheSimulator()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("request", "aircraft");
                Assert.Contains("Laminar Research::Baron B58::Laminar Research::Baron_58.acf", tablet.WaitFor("availableaircraft>>"));
                tablet.Send("aircraft", "Baron_58.acf::Baron B58::Laminar Research");
                // The reply ends with the aircraft's engine count, and the failures are rebuilt
                // with that many engines.
                Assert.Equal("useraircraft>>Baron_58.acf::Baron B58::Laminar Research::2", tablet.WaitFor("useraircraft>>Baron"));
                Assert.Contains("Engine #2", tablet.WaitFor("failures>>"));
                // Switches back so later tests run with the first aircraft again.
                tablet.Send("aircraft", "Cessna_172SP.acf::Cessna 172SP::General Aviation");
                tablet.WaitFor("useraircraft>>Cessna_172SP.acf");
            }
        }

        [Fact]
        public void ForeFlightGetsPositionAttitudeAndTraffic()
        {
            program.Disconnect();
            using (Connect())
            using (UdpClient foreFlight = new UdpClient(new IPEndPoint(IPAddress.Loopback, 49002)))
            {
                // Sent from threads whose culture has a decimal comma, the sentences keep their fields.
                CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
                program.Ui(() => program.Control<CheckBox>("checkBoxForeFlight").Checked = true);
                try
                {
                    foreFlight.Client.ReceiveTimeout = 5000;
                    Dictionary<string, string> kinds = new Dictionary<string, string>();
                    IPEndPoint from = null;
                    // Sentences are collected until three different four-character kinds have
                    // arrived, with later sentences of a kind replacing earlier ones.
                    while (kinds.Count < 3)
                    {
                        string sentence = Encoding.UTF8.GetString(foreFlight.Receive(ref from));
                        kinds[sentence.Substring(0, 4)] = sentence;
                    }
                    Assert.Equal(new[] { "XATT", "XGPS", "XTRA" }, kinds.Keys.OrderBy(k => k));
                    // A decimal comma would add commas inside fields and change these counts of 4,
                    // 6 and 10.
                    Assert.Equal(new[] { 4, 6, 10 }, kinds.OrderBy(k => k.Key).Select(k => k.Value.Split(',').Length));
                }
                finally
                {
                    // Restores the default culture and turns the option off so other tests are
                    // unaffected.
                    CultureInfo.DefaultThreadCurrentCulture = null;
                    program.Ui(() => program.Control<CheckBox>("checkBoxForeFlight").Checked = false);
                }
            }
        }

        [Fact]
        public void RemoteShutdownQuitsThroughThePlugin()
        {
            using (Connect())
            {
                program.ClearLog();
                program.Ui(() => program.Form.Simulator.RemoteShutdown());
                Assert.True(program.WaitForLog("X-Plane 11 has exited."));
                Assert.EndsWith("quit\n", StandInLog);
                Assert.True(StandInExited);
            }
        }
    }
}
