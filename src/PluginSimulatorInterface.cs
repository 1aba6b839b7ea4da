using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;

namespace VeldaTor
{
    /// <summary>
    /// Connection to a simulator through the program's plugin inside it (X-Plane, ELITE): one
    /// line-based text link over loopback TCP, fields separated by tabs (see the protocol section
    /// of the README). Lines from the plugin are read on a background thread and handled on the
    /// form's thread; requests go out from any thread. Each member follows Prepar3Dv3Interface
    /// where the simulator can do the same.
    /// </summary>
    internal abstract class PluginSimulatorInterface : ISimulatorInterface
    {
        public string SimulatorName { get; private set; }

        public string ConnectivityVersion { get; private set; }

        public abstract string FileExtension { get; }

        public FlightHistory History { get; private set; }

        public int FlightDataFrequency { get; set; }

        public AircraftData SelectedAircraft { get; private set; }

        public string SelectedVariation { get; private set; }

        public int FuelPercentage { get; private set; }

        public int BatteryPercentage { get; private set; }

        public uint EnginesRunning { get; private set; }

        public int LocalTimeInSeconds { get; private set; }

        public int TimeOffsetInSeconds { get; private set; }

        public int LocalDayOfYear { get; private set; }

        public ApproachData CurrentApproach { get; private set; }

        public uint IsPaused { get; private set; }

        public bool UsingLiveWeather { get; set; }

        public string NearestMetar { get; set; }

        public FailureState Failures { get; set; }

        public bool IsUpdating { get; private set; }

        protected VeldaTorForm parent;
        protected FlightData CurrentData;

        private readonly int Port;
        private TcpClient Link;
        private StreamWriter Writer;
        private readonly object WriteLock = new object();
        private volatile bool ShuttingDown;

        private Thread FrameThread;
        private volatile bool ShouldFly;

        private System.Timers.Timer ConditionTimer;
        private System.Timers.Timer WeatherTimer;
        private System.Timers.Timer LoadTimer;

        private bool Playingback;
        private volatile bool PlaybackRunning;
        private int PlaybackTime = 0;
        private double PlaybackFrameCount = 0;

        private string CurrentNavIdent = string.Empty;
        private double RequestedAltitude;
        private bool Repositioning = false;
        private bool StartingEngines = false;

        private bool PushbackRequested = false;
        private volatile bool PushingBack = false;
        private double PushbackHeading;
        private double PushbackStraightTime;
        private double PushbackTurnTime;
        private double PushbackTurnAngle;

        protected PluginSimulatorInterface(VeldaTorForm parent, int frequency, int port)
        {
            this.parent = parent;
            Port = port;
            Failures = new FailureState();

            FlightDataFrequency = frequency;
            History = new FlightHistory(FlightDataFrequency, 60);
        }

        /// <summary>
        /// Folder the simulator keeps its saved flights in.
        /// </summary>
        protected abstract string SavesFolder { get; }

        protected abstract List<byte> WeatherMessage(WeatherState weather);

        protected abstract List<byte> GetLiveMetar(out string metarName);

        /// <summary>
        /// The plugin's name for one failure, or null when the simulator has no such failure.
        /// </summary>
        protected abstract string FailureId(string category, string failure);

        /// <summary>
        /// Percentages from the tank quantities and battery value the plugin reports.
        /// </summary>
        protected abstract int FuelPercent(double[] tanks);

        protected abstract int BatteryPercent(double battery);

        public abstract void Refuel(Client client);

        public abstract void Recharge(Client client);

        /// <summary>
        /// Starts the engines once AutoStart has cleared their failures.
        /// </summary>
        protected abstract void StartEngines();

        public void Start()
        {
            try
            {
                Link = new TcpClient();
                Link.Connect(IPAddress.Loopback, Port);
                Writer = new StreamWriter(Link.GetStream(), new UTF8Encoding(false));
                Writer.NewLine = "\n";
                Writer.AutoFlush = true;
                Thread reader = new Thread(Receive);
                reader.IsBackground = true;
                reader.Start(new StreamReader(Link.GetStream(), Encoding.UTF8));
            }
            catch (SocketException)
            {
                Print("Unable to connect, check that simulator is running and try again.\n\n");
                parent.SimQuit();
            }
            catch (Exception ex)
            {
                Print(SimulatorName + " Interface Error (2): " + ex.Message + "\n\n");
                parent.SimQuit();
            }
        }

        public void Shutdown()
        {
            CloseConnection();
        }

        public void RemoteShutdown()
        {
            if (!ShuttingDown)
            {
                Send("quit");
            }
        }

        public void Reposition(RunwayData runway, string icao, string position, bool tuneApproach, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            CurrentNavIdent = string.Empty;
            if (tuneApproach)
            {
                Send("nav1", NavFrequency(runway.Frequency));
            }
            PositionData newPosition = Utilities.CalculatePosition(runway, position);

            Place(newPosition, false);
            Send("pause", 1);
            parent.PositionChanged();
        }

        public void Reposition(PositionData newPosition, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            // The tablet's heading here is magnetic, as in Prepar3Dv3Interface.
            Place(newPosition, true);
            parent.PositionChanged();
            Send("pause", 1);
        }

        /// <summary>
        /// Unpauses and freezes the aircraft, places it with its static pitch, wings level and zero
        /// vertical speed (a moving placement flies at ApproachSpeed with the gear up and the brake
        /// released), then unfreezes it. A stationary placement is then put on the ground through
        /// ChangeAltitude, with the gear down and the parking brake set.
        /// </summary>
        private void Place(PositionData newPosition, bool magneticHeading)
        {
            Send("pause", 0);
            Send("freeze", 1);
            RequestedAltitude = newPosition.Altitude;
            Send("gear", 1 - newPosition.IsMoving);
            Send("brake", 1 - newPosition.IsMoving);
            Send("place", newPosition.Latitude, newPosition.Longitude, newPosition.Altitude, SelectedAircraft.StaticPitch, 0,
                Utilities.RadiansToDegrees(newPosition.Heading), magneticHeading ? 1 : 0, SelectedAircraft.ApproachSpeed * newPosition.IsMoving, 0);
            if (newPosition.IsMoving == 0)
            {
                Repositioning = true;
                ChangeAltitude(RequestedAltitude, null);
            }
            Send("freeze", 0);
        }

        public void ChangeAltitude(double altitude, Client client)
        {
            if (!Repositioning && IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            Send("pause", 1);
            RequestedAltitude = altitude;
            // The altitude is applied when the ground reply reaches SetAboveGroundAltitude.
            Send("ground");
        }

        /// <summary>
        /// Places the aircraft at RequestedAltitude plus its static height, or on the ground with the
        /// gear down when the ground is at or above the request (feet). Clears Repositioning.
        /// </summary>
        private void SetAboveGroundAltitude(double groundAltitude)
        {
            double aboveGround = RequestedAltitude + SelectedAircraft.StaticHeight;
            if (groundAltitude >= RequestedAltitude)
            {
                Send("gear", 1);
                aboveGround = groundAltitude + SelectedAircraft.StaticHeight;
            }

            Send("attitude", SelectedAircraft.StaticPitch, 0);
            Send("altitude", aboveGround);
            Repositioning = false;
        }

        public void ChangeAirspeed(double airspeed, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            Send("pause", 1);
            Send("airspeed", airspeed);
            Send("attitude", SelectedAircraft.StaticPitch, 0);
        }

        public void ChangeHeading(double heading, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            Send("pause", 1);
            Send("heading", heading, 1);
            Send("attitude", SelectedAircraft.StaticPitch, 0);
        }

        public void BeginPushback(int pushbackDistance, int pushbackAngle, int pushbackRadius, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }
            // IsUpdating stays set until Pushback has run both phases out.
            IsUpdating = true;

            // Feet per second; straight time is distance / speed, the turn is the arc (angle in
            // radians x radius) at the same speed.
            double pushbackSpeed = 5.8666667;
            PushbackStraightTime = pushbackDistance / pushbackSpeed;
            PushbackTurnTime = Math.Abs(Utilities.DegreesToRadians(pushbackAngle) * pushbackRadius / pushbackSpeed);
            PushbackTurnAngle = Utilities.DegreesToRadians(pushbackAngle) / PushbackTurnTime;

            Send("brake", 0);
            Send("pause", 0);
            // Motion starts when the next flight frame gives the heading.
            PushbackRequested = true;
        }

        /// <summary>
        /// Runs once per frame of the frame loop: backwards until the straight time is used up, then
        /// backwards while turning by the turn rate, then stops.
        /// </summary>
        private void Pushback(float frameRate)
        {
            float frameTime = 1f / frameRate;
            double pushbackVelocity = -5.86666667;
            if (0.0 < PushbackStraightTime)
            {
                PushbackStraightTime -= frameTime;
                Send("velocity", pushbackVelocity);
            }
            else if (0.0 < PushbackTurnTime)
            {
                PushbackHeading += PushbackTurnAngle / frameRate;
                PushbackTurnTime -= frameTime;
                Send("velocity", pushbackVelocity);
                Send("heading", Utilities.RadiansToDegrees(PushbackHeading), 0);
            }
            else
            {
                // The plugin keeps a velocity it was given, so the tug stops it.
                Send("velocity", 0);
                PushingBack = false;
                IsUpdating = false;
            }
        }

        public void ToggleJetway(Client client)
        {
        }

        public void ChangeWeather(WeatherState weather, Client client)
        {
            Send("weather", Convert.ToBase64String(WeatherMessage(weather).ToArray()));
        }

        public void UseLiveWeather(bool enabled, Client client)
        {
            UsingLiveWeather = enabled;
            if (WeatherTimer != null)
            {
                WeatherTimer.Stop();
            }
            if (enabled)
            {
                string metarName;
                List<byte> metar = GetLiveMetar(out metarName);
                if (ApplyLiveMetar(metar, metarName))
                {
                    // Live weather is refreshed every 10 minutes.
                    WeatherTimer = new System.Timers.Timer(600000.0);
                    WeatherTimer.Elapsed += UpdateLiveWeather;
                    WeatherTimer.Enabled = true;
                }
            }
            parent.SendWeather(null);
        }

        /// <summary>
        /// Sends a downloaded METAR to the simulator; a failed download switches live weather off
        /// and tells the clients.
        /// </summary>
        private bool ApplyLiveMetar(List<byte> metar, string metarName)
        {
            NearestMetar = metarName;
            if (metar != null)
            {
                Send("weather", Convert.ToBase64String(metar.ToArray()));
                return true;
            }
            UsingLiveWeather = false;
            Print("Unable to download METAR data. Weather service may be temporarily down, please try again in a little while.");
            parent.SendMetarFail(null);
            return false;
        }

        private void UpdateLiveWeather(object sender, ElapsedEventArgs e)
        {
            if (!ShuttingDown)
            {
                string metarName;
                List<byte> metar = GetLiveMetar(out metarName);
                Post(() =>
                {
                    if (!ApplyLiveMetar(metar, metarName))
                    {
                        WeatherTimer.Enabled = false;
                    }
                    parent.SendWeather(null);
                });
            }
            else
            {
                WeatherTimer.Enabled = false;
            }
        }

        public void ChangeTime(int hours, int minutes, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }
            // Released when the plugin reports the simulator running again.
            IsUpdating = true;
            parent.SimUpdating("start", null);

            Send("time", hours, minutes);
        }

        public void ChangeDate(int dayOfYear, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }
            IsUpdating = true;
            parent.SimUpdating("start", null);

            // As Prepar3Dv3Interface: a non-leap year, the day clamped to 1-365 and turned into the
            // zulu day with the simulator's local time and zone offset.
            int year = DateTime.Now.Year;
            year = DateTime.IsLeapYear(year) ? (year - 1) : year;
            dayOfYear = Math.Min(Math.Max(dayOfYear, 1), 365);
            DateTime datetime = new DateTime(year, 1, 1, 0, 0, 0).AddDays(dayOfYear - 1);
            DateTime zuluDatetime = datetime.AddSeconds(LocalTimeInSeconds + TimeOffsetInSeconds);

            Send("date", year, zuluDatetime.Date.DayOfYear);
        }

        public void ChangeFailure(int categoryIndex, int failureIndex, int state, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                parent.SendFailures(client);
                return;
            }

            if (state != Failures.AvailableFailures[categoryIndex].Failures[failureIndex])
            {
                Failures.AvailableFailures[categoryIndex].Failures[failureIndex] = state;
                string id = FailureId(Failures.AvailableFailures.Keys[categoryIndex], Failures.AvailableFailures[categoryIndex].Failures.Keys[failureIndex]);
                if (id != null)
                {
                    Send("fail", id, state);
                }
            }
        }

        public void ResetFailures(Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                parent.SendFailures(client);
            }
            else
            {
                for (int i = 0; i < Failures.AvailableFailures.Count; i++)
                {
                    FailuresCategory category = Failures.AvailableFailures[i];
                    for (int j = 0; j < category.Failures.Count; j++)
                    {
                        ChangeFailure(i, j, 0, client);
                    }
                }
            }
        }

        public virtual void ChangeAircraft(AircraftData aircraft, string variation, Client client)
        {
        }

        public void AutoStart(Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            int engines = Failures.AvailableFailures.Keys.IndexOf("Engines");
            FailuresCategory category = Failures.AvailableFailures[engines];
            for (int i = 0; i < category.Failures.Count; i++)
            {
                ChangeFailure(engines, i, 0, client);
            }
            parent.SendFailures(null);
            StartEngines();
        }

        /// <summary>
        /// Engages the starter; OnCondition releases it once every engine's N1 (UseN1 = 1) or N2
        /// has reached StartPercent.
        /// </summary>
        protected void EngageStarter()
        {
            StartingEngines = true;
            Send("starter", 1);
        }

        public void SetPaused(int isPaused, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                parent.SendPause(client);
            }
            else
            {
                Send("pause", isPaused != 0 ? 1 : 0);
            }
        }

        public void StartPlayback(Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                parent.UpdatePlaybackState("stop");
                return;
            }

            // No live frames are requested during replay; traffic is cleared and the condition
            // updates stop for the same span.
            ShouldFly = false;
            parent.UpdateTraffic(null);
            parent.SendTraffic(null);
            ConditionTimer.Stop();
            Send("freeze", 1);
            Send("pause", 1);

            Playingback = true;
            PlaybackRunning = false;
            PlaybackFrameCount = 0.0;
            parent.SetPlaybackLength((int)Math.Ceiling((double)History.Count / FlightDataFrequency));
            parent.UpdatePlaybackState("start");
        }

        public void StopPlayback(Client client)
        {
            Playingback = false;
            PlaybackRunning = false;

            // Flight resumes where the recording ended.
            SetAircraftState(History.GetLastFrame());
            RetuneApproach();

            Send("pause", 1);
            Send("freeze", 0);

            ShouldFly = true;
            ConditionTimer.Start();
            parent.UpdatePlaybackState("stop");
        }

        public void RunPlayback(Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                parent.UpdatePlaybackState("pause");
                return;
            }

            // PlaybackTime counts frames back from the newest (0), so play starts only in the past.
            if (0 > PlaybackTime)
            {
                PlaybackFrameCount = 0.0;
                PlaybackRunning = true;

                Send("pause", 0);
                parent.UpdatePlaybackState("play");
            }
        }

        public void PausePlayback(Client client)
        {
            PlaybackRunning = false;

            Send("pause", 1);
            parent.UpdatePlaybackState("pause");
        }

        public void SetPlaybackTime(int time, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                parent.UpdatePlaybackTime(History.GetFrameAtTime(PlaybackTime), PlaybackTime);
                return;
            }

            PlaybackTime = Math.Max(time, 1 - History.Count);
            History.SetApproachForTime(PlaybackTime);
            RetuneApproach();

            FlightData frameAtTime = History.GetFrameAtTime(PlaybackTime);
            SetAircraftState(frameAtTime);
            parent.UpdatePlaybackTime(frameAtTime, PlaybackTime);
        }

        /// <summary>
        /// Advances the replay by FlightDataFrequency / frameRate recorded frames per frame, carrying
        /// the fraction, and pauses on reaching the newest frame.
        /// </summary>
        private void UpdatePlayback(float frameRate)
        {
            PlaybackFrameCount += FlightDataFrequency / frameRate;
            if (1.0 <= PlaybackFrameCount)
            {
                int frames = (int)PlaybackFrameCount;
                PlaybackFrameCount -= frames;
                PlaybackTime += frames;
                if (0 <= PlaybackTime)
                {
                    PausePlayback(null);
                }
                else
                {
                    FlightData frameAtTime = History.GetFrameAtTime(PlaybackTime);
                    RetuneApproach();
                    SetAircraftState(frameAtTime);
                    parent.UpdatePlaybackTime(frameAtTime, PlaybackTime);
                }
            }
        }

        /// <summary>
        /// Retunes NAV1 and tells the clients when the replayed approach differs from the current.
        /// </summary>
        private void RetuneApproach()
        {
            if (History.CurrentApproach != CurrentApproach)
            {
                CurrentApproach = History.CurrentApproach;
                if (CurrentApproach != null)
                {
                    Send("nav1", NavFrequency(CurrentApproach.Frequency));
                }
                parent.SendApproach(CurrentApproach, null);
            }
        }

        /// <summary>
        /// Writes a recorded frame back to the aircraft (true heading, speed and vertical speed).
        /// </summary>
        private void SetAircraftState(FlightData frame)
        {
            Send("place", frame.Latitude, frame.Longitude, frame.Altitude, Utilities.RadiansToDegrees(frame.Pitch), Utilities.RadiansToDegrees(frame.Roll),
                Utilities.RadiansToDegrees(frame.HeadingTrue), 0, frame.AirSpeedTrue, frame.VerticalVelocityIndicated);
        }

        public List<string> GetSaves()
        {
            List<string> collection = new List<string>();
            collection.AddRange(Directory.GetFiles(SavesFolder));
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                string file = collection[i];
                if (Path.GetExtension(file).ToLower().Equals(FileExtension))
                {
                    collection[i] = Path.GetFileNameWithoutExtension(file);
                }
                else
                {
                    collection.RemoveAt(i);
                }
            }
            return collection;
        }

        public void SaveFlight(string name, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            Send("save", name + FileExtension);
        }

        public void LoadFlight(string name, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            Send("load", name + FileExtension);
        }

        public void ProcessPublisherCommand(string publisher, string command, Client client)
        {
        }

        /// <summary>
        /// Reads the plugin's lines until the link closes; a close that Shutdown did not cause means
        /// the simulator has exited.
        /// </summary>
        private void Receive(object state)
        {
            StreamReader reader = (StreamReader)state;
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = line.Split('\t');
                    Post(() => Dispatch(fields));
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            if (!ShuttingDown)
            {
                Post(OnQuit);
            }
        }

        private void Dispatch(string[] fields)
        {
            if (ShuttingDown)
            {
                return;
            }

            try
            {
                switch (fields[0])
                {
                    case "hello":
                        SimulatorName = fields[1];
                        ConnectivityVersion = fields[2];
                        Print("Connected to " + SimulatorName);
                        parent.ConnectionEstablished();
                        Send("aircraft");
                        Send("approach");
                        break;

                    case "state":
                        OnSimState(fields[1] == "1");
                        break;

                    case "paused":
                        IsPaused = uint.Parse(fields[1]);
                        parent.SendPause(null);
                        break;

                    case "crashed":
                        parent.Crashed();
                        ConditionTimer.Enabled = false;
                        break;

                    case "reset":
                        parent.CrashReset();
                        break;

                    case "frame":
                        OnFrame(fields);
                        break;

                    case "condition":
                        OnCondition(fields);
                        break;

                    case "aircraft":
                        OnAircraft(fields);
                        break;

                    case "ground":
                        SetAboveGroundAltitude(Number(fields[1]));
                        break;

                    case "approach":
                        OnApproach(fields);
                        break;

                    case "ai":
                        OnTraffic(fields);
                        break;
                }
            }
            catch (Exception ex)
            {
                Print(SimulatorName + " Interface Error (1): " + ex.Message + "\n\n");
            }
        }

        private void OnQuit()
        {
            ShuttingDown = true;
            CloseConnection();
            Print(SimulatorName + " has exited.");
            parent.SimQuit();
        }

        /// <summary>
        /// As Prepar3Dv3Interface's sim start and stop events: the first start creates the condition
        /// timer and the frame loop; a start ends any update; a stop lasting a second marks one.
        /// </summary>
        private void OnSimState(bool simRunning)
        {
            if (simRunning)
            {
                if (null == ConditionTimer)
                {
                    ConditionTimer = new System.Timers.Timer(1000.0);
                    ConditionTimer.Elapsed += UpdateCondition;
                    ConditionTimer.AutoReset = true;
                    ShouldFly = true;
                    FrameThread = new Thread(FrameLoop);
                    FrameThread.IsBackground = true;
                    FrameThread.Start();
                }
                if (IsUpdating)
                {
                    IsUpdating = false;
                    parent.SimUpdating("end", null);
                }
                Send("aircraft");
                parent.SimStart();
                ConditionTimer.Start();
                if (LoadTimer != null)
                {
                    LoadTimer.Stop();
                }
                UseLiveWeather(UsingLiveWeather, null);
            }
            else
            {
                parent.SimStop();
                if (ConditionTimer != null)
                {
                    ConditionTimer.Enabled = false;
                }
                LoadTimer = new System.Timers.Timer(1000.0);
                LoadTimer.Elapsed += CheckForLoading;
                LoadTimer.AutoReset = false;
                LoadTimer.Start();
            }
        }

        private void CheckForLoading(object sender, ElapsedEventArgs e)
        {
            Post(() =>
            {
                if (!IsUpdating)
                {
                    IsUpdating = true;
                    parent.SimUpdating("start", null);
                    if (PlaybackRunning)
                    {
                        PausePlayback(null);
                    }
                }
            });
        }

        private void UpdateCondition(object sender, ElapsedEventArgs e)
        {
            if (!ShuttingDown)
            {
                Send("condition");
                Send("approach");
                // Traffic within 200000 meters of the user aircraft.
                Send("traffic", 200000);
            }
            else
            {
                ConditionTimer.Stop();
            }
        }

        /// <summary>
        /// The simulator's frame: requests a flight frame at FlightDataFrequency and drives pushback
        /// and replay on the form's thread.
        /// </summary>
        private void FrameLoop()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            double frameTime = 1000.0 / FlightDataFrequency;
            double nextTime = frameTime;
            while (!ShuttingDown)
            {
                int wait = (int)(nextTime - stopwatch.ElapsedMilliseconds);
                if (0 < wait)
                {
                    Thread.Sleep(wait);
                }
                nextTime = Math.Max(nextTime, stopwatch.ElapsedMilliseconds) + frameTime;

                if (ShouldFly)
                {
                    Send("frame");
                }
                if (PushingBack || PlaybackRunning)
                {
                    Post(() =>
                    {
                        if (PushingBack)
                        {
                            Pushback(FlightDataFrequency);
                        }
                        else if (PlaybackRunning)
                        {
                            UpdatePlayback(FlightDataFrequency);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// frame: latitude, longitude, altitude (ft), pitch, roll, true and magnetic heading (deg),
        /// true and indicated airspeed (kt), vertical speed (ft/min), ground elevation (ft), ground
        /// speed (m/s), true track (deg), turn rate (deg/s), slip (deg).
        /// </summary>
        private void OnFrame(string[] fields)
        {
            if (PushbackRequested)
            {
                PushbackRequested = false;
                PushbackHeading = Utilities.DegreesToRadians(Number(fields[6]));
                PushingBack = true;
            }
            // Once a frame is recorded, frames are dropped while paused or replaying.
            if ((0 < History.Count) && ((!IsPaused.Equals(0U)) || Playingback))
            {
                return;
            }
            FlightData item = new FlightData();
            item.Latitude = Number(fields[1]);
            item.Longitude = Number(fields[2]);
            item.Altitude = (float)Number(fields[3]);
            item.Pitch = (float)Utilities.DegreesToRadians(Number(fields[4]));
            item.Roll = (float)Utilities.DegreesToRadians(Number(fields[5]));
            item.HeadingTrue = (float)Utilities.DegreesToRadians(Number(fields[6]));
            item.HeadingMagnetic = (float)Utilities.DegreesToRadians(Number(fields[7]));
            item.AirSpeedTrue = (float)Number(fields[8]);
            item.AirSpeedIndicated = (float)Number(fields[9]);
            item.VerticalVelocityIndicated = (float)Number(fields[10]);
            item.GroundAltitude = (int)Number(fields[11]);
            item.GroundSpeed = (float)Number(fields[12]);
            item.TrueTrack = (float)Number(fields[13]);
            item.TurnRate = (float)Utilities.DegreesToRadians(Number(fields[14]));
            item.Slip = (float)Utilities.DegreesToRadians(Number(fields[15]));
            item.CalculateApproachDistance(CurrentApproach);

            CurrentData = item;
            parent.UpdateFlight(item);
            History.AddFrame(item);
        }

        /// <summary>
        /// condition: tank quantities (comma separated), battery, N1 and N2 per engine (comma
        /// separated, percent), local time (s), zone offset (zulu - local, s), local day of year.
        /// </summary>
        private void OnCondition(string[] fields)
        {
            double[] tanks = Numbers(fields[1]);
            double[] n1 = Numbers(fields[3]);
            double[] n2 = Numbers(fields[4]);
            FuelPercentage = FuelPercent(tanks);
            BatteryPercentage = BatteryPercent(Number(fields[2]));

            // Running means every engine above 20% on the spool the starter watches and not failed.
            double[] spool = (1 == SelectedAircraft.UseN1) ? n1 : n2;
            FailuresCategory category = Failures.AvailableFailures["Engines"];
            bool started = true;
            EnginesRunning = 1;
            for (int i = 0; i < SelectedAircraft.NumberOfEngines; i++)
            {
                EnginesRunning = EnginesRunning * Convert.ToUInt32(spool[i] > 20.0) * ((uint)(1 - category.Failures[i]));
                started = started && (spool[i] >= SelectedAircraft.StartPercent);
            }
            if (StartingEngines && started)
            {
                StartingEngines = false;
                Send("starter", 0);
            }
            LocalTimeInSeconds = int.Parse(fields[5]);
            TimeOffsetInSeconds = int.Parse(fields[6]);
            LocalDayOfYear = int.Parse(fields[7]);

            parent.SendFuel(null);
            parent.SendBattery(null);
            parent.SendEngineRunning(null);
            parent.SendTime(null);
        }

        /// <summary>
        /// aircraft: path with "/" separators (X-Plane "Type/Model/file.acf", ELITE
        /// "Model/Variation"), engines, VS0 and VS1 (kt), static height (ft), static pitch (deg).
        /// </summary>
        private void OnAircraft(string[] fields)
        {
            string key = fields[1].Replace('/', '\\');
            SelectedVariation = key.Substring(key.LastIndexOf('\\') + 1);
            AircraftData aircraftData;
            if (!parent.AircraftByVariation.TryGetValue(key, out aircraftData))
            {
                parent.ReloadAircraft();
                if (!parent.AircraftByVariation.TryGetValue(key, out aircraftData))
                {
                    Print("Unable to load information for " + key + ", please contact customer support from your iPad. In the meantime, battery indication may not function accurately.\n");
                    aircraftData = new AircraftData("default");
                    aircraftData.MaxBattery = 24;
                }
            }

            int numberOfEngines = int.Parse(fields[2]);
            SelectedAircraft = aircraftData;
            SelectedAircraft.NumberOfEngines = numberOfEngines;
            SelectedAircraft.ApproachSpeed = Math.Max(Number(fields[3]) * 1.3, Number(fields[4]) * 1.23);
            SelectedAircraft.StaticHeight = Number(fields[5]);
            SelectedAircraft.StaticPitch = Number(fields[6]);
            if (numberOfEngines != Failures.NumberOfEngines)
            {
                Failures.UpdateEngines(numberOfEngines);
                parent.SendFailures(null);
            }
            parent.SendUserAircraft(null);
        }

        /// <summary>
        /// approach: NAV1 ident, frequency, has localizer, has glide slope, glide slope (deg),
        /// localizer course (deg true), localizer latitude and longitude, glide slope latitude,
        /// longitude and altitude (ft).
        /// </summary>
        private void OnApproach(string[] fields)
        {
            string navIdent = fields[1];
            if (fields[4] == "1")
            {
                if (!(CurrentNavIdent.Equals(navIdent) && (CurrentApproach != null)))
                {
                    ApproachData approachData = new ApproachData();
                    approachData.Ident = navIdent;
                    approachData.IsValid = true;
                    approachData.Frequency = int.Parse(fields[2]);
                    approachData.GlideSlope = Number(fields[5]);
                    approachData.Heading = Number(fields[6]);
                    approachData.LocalizerLatitude = Number(fields[7]);
                    approachData.LocalizerLongitude = Number(fields[8]);
                    approachData.GlideSlopeLatitude = Number(fields[9]);
                    approachData.GlideSlopeLongitude = Number(fields[10]);
                    approachData.Altitude = Number(fields[11]);
                    approachData.UpdateValues();

                    CurrentApproach = approachData;
                    parent.SendApproach(CurrentApproach, null);
                    History.UpdateApproach(approachData);
                }
            }
            else if ((fields[3] == "0") && (CurrentApproach != null) && CurrentApproach.IsValid)
            {
                CurrentApproach = null;
                parent.SendApproach(CurrentApproach, null);
                History.UpdateApproach(CurrentApproach);
            }
            CurrentNavIdent = navIdent;
        }

        /// <summary>
        /// ai: entry number and count (1-based), id, type, model, tail number, latitude, longitude,
        /// altitude (ft), true and magnetic heading (deg), true and indicated airspeed (kt), vertical
        /// speed (ft/min), ground elevation (ft). The batch is sent when the last entry arrives.
        /// </summary>
        private void OnTraffic(string[] fields)
        {
            AIAircraftData trafficData = new AIAircraftData();
            trafficData.Id = uint.Parse(fields[3]);
            trafficData.Name = fields[4] + " " + fields[5];
            trafficData.TailNumber = fields[6];
            trafficData.Latitude = Number(fields[7]);
            trafficData.Longitude = Number(fields[8]);
            trafficData.Altitude = (float)Number(fields[9]);
            trafficData.HeadingTrue = (float)Utilities.DegreesToRadians(Number(fields[10]));
            trafficData.HeadingMagnetic = (float)Utilities.DegreesToRadians(Number(fields[11]));
            trafficData.AirSpeedTrue = (float)Number(fields[12]);
            trafficData.AirSpeedIndicated = (float)Number(fields[13]);
            trafficData.VerticalVelocity = (float)Number(fields[14]);
            trafficData.GroundAltitude = (float)Number(fields[15]);
            trafficData.Range = (float)(Utilities.GreatCircleDistance(CurrentData.Latitude, CurrentData.Longitude, trafficData.Latitude, trafficData.Longitude) * 1.15078);
            trafficData.RelativeAltitude = trafficData.Altitude - CurrentData.Altitude;
            parent.UpdateTraffic(trafficData);
            if (fields[1] == fields[2])
            {
                parent.SendTraffic(null);
                parent.UpdateTraffic(null);
            }
        }

        /// <summary>
        /// Stops the loops and closes the link. An active replay first writes the newest frame back
        /// and leaves the aircraft paused and unfrozen.
        /// </summary>
        private void CloseConnection()
        {
            ShuttingDown = true;
            PlaybackRunning = false;
            ShouldFly = false;
            try
            {
                if (Playingback)
                {
                    Playingback = false;
                    SetAircraftState(History.GetFrameAtTime(0));
                    Send("pause", 1);
                    Send("freeze", 0);
                }
            }
            catch
            {
            }
            finally
            {
                lock (WriteLock)
                {
                    Writer = null;
                    if (Link != null)
                    {
                        Link.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Sends one line: the command and its values, tab separated, numbers in invariant culture.
        /// A closed link drops the line.
        /// </summary>
        protected void Send(string command, params object[] values)
        {
            StringBuilder line = new StringBuilder(command);
            foreach (object value in values)
            {
                line.Append('\t').Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            lock (WriteLock)
            {
                try
                {
                    if (Writer != null)
                    {
                        Writer.WriteLine(line.ToString());
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Runs an action on the form's thread; once the form has closed there is no one to tell.
        /// </summary>
        private void Post(Action action)
        {
            try
            {
                parent.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Output is marshalled to the form's thread and skipped until the form has a window handle.
        /// </summary>
        protected void Print(string text)
        {
            if (parent != null && parent.IsHandleCreated)
            {
                if (parent.InvokeRequired)
                {
                    Post(() => parent.AppendToOutput(text));
                }
                else
                {
                    parent.AppendToOutput(text);
                }
            }
        }

        /// <summary>
        /// A frequency in 10 kHz units (11170 for 111.70 MHz), from any number of trailing digits
        /// (as Utilities.GetBCDFrequency reads it).
        /// </summary>
        private static int NavFrequency(int frequency)
        {
            while (frequency > 11795)
            {
                frequency /= 10;
            }
            return frequency;
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static double[] Numbers(string text)
        {
            return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
        }
    }
}
