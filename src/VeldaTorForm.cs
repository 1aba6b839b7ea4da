/*
 * Runs the main window of a server that sits between a flight simulator and remote clients. The
 * user picks a simulator, and the form creates the matching ISimulatorInterface and loads its
 * aircraft database; once the interface reports a connection, the form starts a SocketServer.
 * Client commands arrive as public methods that split a text payload on "::" and "||" and pass it
 * to Simulator. Simulator callbacks and the Send methods push replies through Server as
 * "type>>payload" strings. Shared state (RunningSimulator, Weather, the airport reader and
 * SimConnected) is set in ConnectionEstablished and cleared by SimQuit or Shutdown. A 100 ms timer
 * streams flight data over UDP, one background thread checks an online manifest for updates, and
 * another can close the simulator and then restart or power off the machine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Windows.Forms;
using System.Xml;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using VeldaTor.Properties;
using Timer = System.Timers.Timer;

namespace VeldaTor
{
    public partial class VeldaTorForm : Form
    {
        /// <summary>
        /// Created on the first successful connection in ConnectionEstablished and set back to null
        /// by SimQuit and Shutdown, so every Send method checks it for null before use.
        /// </summary>
        public SocketServer Server;
        /// <summary>
        /// Chosen in buttonSim_Click from the selected list entry; client commands are forwarded to
        /// it, and it calls back into this form's public callback methods.
        /// </summary>
        public ISimulatorInterface Simulator;
        /// <summary>
        /// Maps an aircraft variation key to its data; filled by LoadAircraft and indexed directly
        /// by ChangeAircraft, so a variation must be present here to be selectable.
        /// </summary>
        public Dictionary<string, AircraftData> AircraftByVariation;
        /// <summary>
        /// Pre-built text sent verbatim as the availableaircraft payload; it is the out value of
        /// the same database read that fills AircraftByVariation.
        /// </summary>
        string AvailableAircraft;
        public string ServerVersion;
        public LicenseTypes ServerType;
        private string ServerUpdateUrl;
        private string ServerUpdateDescription;

        /// <summary>
        /// Set once a remote shutdown thread has been started and cleared when that thread
        /// finishes, so RemoteShutdown refuses a second request in between.
        /// </summary>
        public bool RemoteShutdownInProgress = false;
        /// <summary>
        /// RemoteShutdown sets at most one of these two flags; with neither set, RemoteShutdownProc
        /// powers the machine off.
        /// </summary>
        public bool RemoteRebootFlag = false;
        public bool RemoteQuitFlag = false;

        private bool SimConnected;
        /// <summary>
        /// Passed to each simulator interface's constructor and reported to clients in the
        /// frequency message.
        /// </summary>
        private int FlightDataFrequency = 30;
        private string SelectedSim;
        private AirportDataReader DatabaseReader;
        private Dictionary<string, RunwayData> AvailableRunways;
        /// <summary>
        /// Custom weather state, created per connection in ConnectionEstablished and replaced by
        /// preset or saved-flight loads; SendWeather reads it even in live-weather mode, so it must
        /// exist before the first weather send.
        /// </summary>
        WeatherState Weather = null;
        /// <summary>
        /// Re-read from disk by LoadWeatherPresetList on every preset request or load, and null
        /// when that read fails.
        /// </summary>
        List<WeatherPresetData> WeatherPresets;
        /// <summary>
        /// Internal key of the connected simulator, one of "P3Dv3", "P3Dv4", "P3Dv5", "XPLN",
        /// "XPLNv11" or "ELITEv9", set in buttonSim_Click and used to pick the database, save
        /// location, name check and shutdown target.
        /// </summary>
        string RunningSimulator;
        /// <summary>
        /// Captured in ConnectionEstablished so FormClosing can still set the auto-launch option
        /// after the interface has been shut down.
        /// </summary>
        string XPlanePath;
        string ELITEPath;
        NotifyIcon trayIcon;
        ContextMenu trayMenu;
        /// <summary>
        /// Ticks every 100 ms on a thread-pool thread, not the UI thread; each tick sends attitude,
        /// and every tenth tick also sends position.
        /// </summary>
        Timer ForeFlightDataTimer;
        /// <summary>
        /// Cycles 0 to 9 in UpdateForeFlight; the position message goes out only when it is 0.
        /// </summary>
        int ForeFlightCounter = 0;
        bool EnableForeFlight = false;
        List<FlightData> FlightHistory;
        List<AIAircraftData> AITrafficList;

        Licensing licensor;
        /// <summary>
        /// Read from the saved config in SelectStartingIndex and handed to the Licensing
        /// constructor, so it has to be loaded before the licensor is created.
        /// </summary>
        DateTime LastLicenseCheckUTC;

        // These strings are delimiters used to split apart message components
        static string[] ItemDelimiter = { "||" };
        /// <summary>
        /// Kept as one-element arrays because string.Split takes delimiter arrays; message builders
        /// use element [0].
        /// </summary>
        static string[] ComponentDelimiter = { "::" };

        /// <summary>
        /// Builds only the tray icon and its menu here; the timer, saved configuration and license
        /// check wait for VeldaTor_HandleCreated, when the form has a window handle that
        /// BeginInvoke calls from other threads can target.
        /// </summary>
        public VeldaTorForm()
        {
            InitializeComponent();
            this.HandleCreated += VeldaTor_HandleCreated;
            
            trayMenu = new ContextMenu();
            trayMenu.MenuItems.Add("Show", OnShow);
            trayMenu.MenuItems.Add("Exit", OnExit);

            trayIcon = new NotifyIcon();
            trayIcon.Text = "TalvaTixX Server";
            
            trayIcon.Icon = Resources.TalvaTixX;
            trayIcon.BalloonTipIcon = ToolTipIcon.Info;
            trayIcon.BalloonTipText = "TalvaTixX Server is already running";
            trayIcon.BalloonTipTitle = "Server Status";
            // A balloon click and a double click on the icon both bring the window back through
            // ShowMe.
            trayIcon.BalloonTipClicked += trayIcon_BalloonTipClicked;
            trayIcon.MouseDoubleClick += trayIcon_BalloonTipClicked;
            trayIcon.ContextMenu = trayMenu;
            trayIcon.Visible = true;
        }

        private void trayIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            ShowMe();
        }

        /// <summary>
        /// Reuses the single tray icon, so each call overwrites the previous balloon's title and
        /// text.
        /// </summary>
        public void showBalloon(string title, string text)
        {   
            trayIcon.BalloonTipText = text;
            trayIcon.BalloonTipTitle = title;
            trayIcon.ShowBalloonTip(3000);
        }

        void OnShow(object sender, EventArgs e)
        {
            ShowMe();
        }

        void OnExit(object sender, EventArgs e)
        {
            // The icon is hidden before exiting so it is removed from the notification area
            // instead of lingering there.
            trayIcon.Visible = false;
            Application.Exit();            
        }

        protected override void WndProc(ref Message m)
        {
            // A custom window message that simply shows the window, so another process can surface
            // this one by posting it.
            if (m.Msg == NativeMethods.WM_SHOWTALVATIX)
                ShowMe();

            if (m.Msg == NativeMethods.WM_SYSCOMMAND)
            {
                // Minimizing is intercepted: the window hides to the tray and the early return
                // keeps the message from reaching base.WndProc, so the normal minimize never
                // happens.
                if (m.WParam.ToInt32() == NativeMethods.SC_MINIMIZE)
                {
                    Hide();
                    showBalloon("Server Running", "TalvaTixX Server is running in your tray.");
                    return;
                }
            }

            base.WndProc(ref m);
        }

        private void ShowMe()
        {
            Show();
            // Setting TopMost to true and back to its previous value raises the window above
            // others without leaving it pinned on top.
            bool topmost = TopMost;
            TopMost = true;
            TopMost = topmost;
        }

        // Looks at the saved config file and decides what simulator item should be selected and the Form should automatically connect to
        private void SelectStartingIndex()
        {
            // A missing config file leaves everything unselected and starts no connection.
            ConfigItems config = ConfigManager.LoadConfig();
            
            if (config != null)
            {
                SelectedSim = config.sim;
                // Any saved name other than "None" starts an automatic connect; FormClosing saves
                // "None" whenever auto-connect was unchecked, which stops this next time.
                if (!SelectedSim.Equals("None"))
                {
                    listBoxSimulator.SelectedItem = SelectedSim;
                    // The click handler is called directly with null arguments, so it runs exactly
                    // as a user click with that list entry selected.
                    buttonSim_Click(null, null);
                    checkBoxConnect.Checked = true;

                    bool enableForeFlight = config.enableForeFlight;

                    // The broadcast option is not restored for ELITEv9, the simulator for which
                    // buttonSim_Click clears it and ConnectionEstablished hides it.
                    if (!RunningSimulator.Equals("ELITEv9"))
                        checkBoxForeFlight.Checked = enableForeFlight;
                }

                checkBoxLaunch.Checked = config.launchAtStart;

                LastLicenseCheckUTC = config.lastLicenseCheck;

            }
        }

        //----------------------------------------------------------------------
        #region Connectivity

        // This function loads the information about available aircraft in the simulator
        // finds aircraft in the directory and builds the database of the aircraft
        public bool LoadAircraft(bool recursion)
        {
            // Reads the stored database keyed by RunningSimulator, so RunningSimulator must be set
            // first. On a miss it rebuilds from disk and calls itself once with recursion true; a
            // second miss returns false, so at most one rebuild is tried.
            AircraftByVariation = AircraftDataBase.ReadFromDataBase(RunningSimulator, out AvailableAircraft);

            if (AircraftByVariation != null)
            {
                // With a null client the list goes out like the other change notifications; on a
                // first connect Server is still null and SendAircraft sends nothing.
                SendAircraft(null);
                return true;
            }
            else
            {
                if (!recursion)
                    return BuildAircraftData() && LoadAircraft(true);
                else return false;
            }
        }

        public void Reposition(string message, Client client)
        {
            // Payload is "runwayID::value::flag": the runway is found by numeric ID, its airport's
            // ICAO through runway.AirportID, and the middle value is passed through unchanged.
            string[] parts = message.Split(ComponentDelimiter, StringSplitOptions.RemoveEmptyEntries);

            RunwayData runway = DatabaseReader.GetRunway(int.Parse(parts[0]));

            AirportData airport = DatabaseReader.GetAirportForID(runway.AirportID);
            // Any non-zero flag, such as "1" or "2", asks the simulator to tune the approach; "0"
            // does not.
            bool tuneApproach = int.Parse(parts[2]) != 0;

            Simulator.Reposition(runway, airport.ICAO, parts[1], tuneApproach, client);
        }

        public void RepositionLatLong(string message, Client client)
        {
            // Payload is "latitude::longitude::altitude::heading", each parsed with double.Parse;
            // IsMoving is always 1 for this kind of reposition.
            string[] parts = message.Split(ComponentDelimiter, StringSplitOptions.RemoveEmptyEntries);

            PositionData position = new PositionData();

            position.Latitude = double.Parse(parts[0]);
            position.Longitude = double.Parse(parts[1]);
            position.Altitude = double.Parse(parts[2]);
            position.Heading = double.Parse(parts[3]);
            position.IsMoving = 1;

            Simulator.Reposition(position, client);
        }

        public void Pushback(string message, Client client)
        {
            string[] parts = message.Split(ComponentDelimiter, StringSplitOptions.RemoveEmptyEntries);

            // Payload is "distance::angle::radius", three integers handed to BeginPushback in that
            // order.
            int distance = int.Parse(parts[0]);
            int angle = int.Parse(parts[1]);
            int radius = int.Parse(parts[2]);

            Simulator.BeginPushback(distance, angle, radius, client);
        }

        public void ToggleJetway(Client client)
        {
            Simulator.ToggleJetway(client);
        }

        public void ChangeAltitude(string message, Client client)
        {
            // The altitude, airspeed and heading commands all carry one bare number as their whole
            // payload.
            double altitude = double.Parse(message);
            Simulator.ChangeAltitude(altitude, client);
        }

        public void ChangeAirspeed(string message, Client client)
        {
            double airspeed = double.Parse(message);
            Simulator.ChangeAirspeed(airspeed, client);
        }

        public void ChangeHeading(string message, Client client)
        {
            double heading = double.Parse(message);
            Simulator.ChangeHeading(heading, client);
        }

        public void ChangeWeather(string message, Client client)
        {
            // "real" switches to live weather; "custom" turns live weather off and pushes the
            // stored Weather; any other payload is an update message applied to Weather before it
            // is pushed. Both custom paths then send the resulting weather to all clients.
            if (message.Equals("real"))
            {
                Simulator.UseLiveWeather(true, client);
            }
            else if (message.Equals("custom"))
            {
                Simulator.UseLiveWeather(false, client);
                Simulator.ChangeWeather(Weather, client);

                SendWeather(null);
            }
            else
            {
                Weather.Update(message);
                Simulator.ChangeWeather(Weather, client);

                SendWeather(null);
            }
        }

        public void ChangeTime(string message, Client client)
        {
            int hh, mm;
            // Seconds since midnight are split into hour and minute, dropping leftover seconds;
            // for example 45296 gives hh 12 and mm 34, since 45296 mod 3600 is 2096 and 2096 / 60
            // is 34.
            int secondsOfDay = int.Parse(message);
            hh = secondsOfDay / 3600;
            mm = (secondsOfDay % 3600) / 60;
            Simulator.ChangeTime(hh, mm, client);
        }

        public void ChangeDate(string message, Client client)
        {
            // A bare day-of-year number, passed on without any range check here.
            int dayOfYear = int.Parse(message);
            Simulator.ChangeDate(dayOfYear, client);
        }

        public void ChangeFailures(string failure, Client client)
        {
            // Split on "||", not "::": exactly three integers change one failure, and the raw
            // payload is echoed as changefailure. Any other count, including an empty payload,
            // resets all failures and resends the full list.
            string[] parts = failure.Split(ItemDelimiter, StringSplitOptions.RemoveEmptyEntries);

            // Change failures
            if (parts.Length == 3)
            {
                Simulator.ChangeFailure(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), client);
                Server.Send("changefailure>>" + failure, null);
            }
            // Reset failures
            else
            {
                Simulator.ResetFailures(client);
                SendFailures(null);
            }
        }

        public void ChangeAircraft(string message, Client client)
        {
            // StringSplitOptions.None keeps empty fields, so field positions stay fixed even when
            // a field is blank.
            string[] parts = message.Split(ComponentDelimiter, StringSplitOptions.None);

            // Only the P3D and XPLN keys are handled; for ELITEv9 the request does nothing.
            switch (RunningSimulator)
            {
                case "P3Dv5":
                case "P3Dv4":
                case "P3Dv3":
                    Simulator.ChangeAircraft(AircraftByVariation[parts[0]], parts[0], client);
                    break;

                case "XPLNv11":
                case "XPLN":
                    // Fields are joined in reverse order with backslashes, for example "a::b::c"
                    // becomes "c\b\a", which must match a key stored in AircraftByVariation.
                    string variation = parts[2] + "\\" + parts[1] + "\\" + parts[0];
                    Simulator.ChangeAircraft(AircraftByVariation[variation], variation, client);
                    break;

                default:
                    break;
            }
        }

        public void Refuel(Client client)
        {
            Simulator.Refuel(client);
        }

        public void Recharge(Client client)
        {
            Simulator.Recharge(client);
        }

        public void AutoStart(Client client)
        {
            Simulator.AutoStart(client);
        }

        public void SetPaused(string message, Client client)
        {
            // The pause state is an integer passed through unchanged.
            int pauseStatus = int.Parse(message);
            Simulator.SetPaused(pauseStatus, client);
        }

        public void RequestData(Client client, string message)
        {
            // The first "||" item names the request; requests that take an argument read it from
            // the second item.
            string[] request = message.Split(ItemDelimiter, StringSplitOptions.RemoveEmptyEntries);
            switch (request[0])
            {
                // Airports are paged by offset, and the offset text is echoed as the first item of
                // the reply so the client can match the page.
                case "airports":   // <offset>
                    int offset = int.Parse(request[1]);
                    List<AirportData> airports = DatabaseReader.GetAirports(offset);
                    SendAirportData(airports, request[1], client);
                    break;

                case "airportcount":
                    Server.Send("airportcount>>" + DatabaseReader.AirportCount.ToString(), client);
                    break;

                // Finds the offset of one airport from "name::ICAO", letting the client jump to
                // the page that holds it.
                case "airportoffset":   // <Airport>::<ICAO>
                    string[] parts = request[1].Split(ComponentDelimiter, StringSplitOptions.None);
                    offset = DatabaseReader.GetOffset(parts[0], parts[1]);
                    Server.Send("airportoffset>>" + offset.ToString(), client);
                    break;

                // Re-sorts the reader's list by the given key, which changes what later offsets
                // refer to; the client only gets a completion tag.
                case "airportsort":     // <ICAO|NAME>
                    DatabaseReader.SortAirports(request[1]);
                    Server.Send("airportsorted", client);
                    break;

                case "runways":         // <AirportID>
                    int airportID = int.Parse(request[1]);
                    // Runways are fetched through a static reader call, not through the
                    // DatabaseReader instance.
                    List<RunwayData> runways = AirportDataReader.GetRunwaysAtAirport(airportID);
                    SendRunwayData(runways, client);
                    break;

                case "aircraft":
                    SendAircraft(client);
                    break;

                case "engines":
                    Server.Send("engines>>" + Simulator.SelectedAircraft.NumberOfEngines.ToString(), client);
                    break;

                case "state":
                    SendState(client);
                    break;

                case "time":
                    SendTime(client);
                    break;

                case "saves":
                    SendSaves(client);
                    break;

                case "wxpresets":
                    SendWxPresets(client);
                    break;

                default:
                    break;
            }
        }

        private void SendFrequency(Client client)
        {
            if (Server != null)
            {
                Server.Send("frequency>>" + FlightDataFrequency.ToString(), client);
            }
        }

        public void SendPause(Client client)
        {
            if (Server != null)
            {
                Server.Send("pause>>" + Simulator.IsPaused, client);
            }
        }
        public void SendUserAircraft(Client client)
        {
            // Sends nothing until the simulator has a selected aircraft; the fields are variation,
            // model, type and engine count joined by "::".
            if (Server == null || Simulator.SelectedAircraft == null)
                return;

            StringBuilder builder = new StringBuilder("useraircraft>>");
            builder.Append(Simulator.SelectedVariation + "::");
            builder.Append(Simulator.SelectedAircraft.Model + "::");
            builder.Append(Simulator.SelectedAircraft.Type + "::");
            builder.Append(Simulator.SelectedAircraft.NumberOfEngines);
            Server.Send(builder.ToString(), client);
        }

        public void SendAircraft(Client client)
        {
            if (Server != null)
            {
                Server.Send("availableaircraft>>" + AvailableAircraft, client);
            }
        }

        public void SendState(Client client)
        {
            if (Server != null)
            {
                // Sends everything a newly connected client needs. First comes a state header with
                // server version, simulator name, connectivity version and save-file extension,
                // followed by the file-name characters this machine rejects; then separate
                // messages for each other piece of state, all to the same client.
                StringBuilder state = new StringBuilder("state>>");
                state.Append((this.ServerVersion) + ComponentDelimiter[0]);
                state.Append(Simulator.SimulatorName + ComponentDelimiter[0]);
                state.Append(Simulator.ConnectivityVersion + ComponentDelimiter[0]);
                state.Append(Simulator.FileExtension + ComponentDelimiter[0]);
                state.Append(new string(Path.GetInvalidFileNameChars()));
                Server.Send(state.ToString(), client);

                SendFrequency(client);
                SendPause(client);
                SendAircraft(client);
                SendUserAircraft(client);
                SendFuel(client);
                SendBattery(client);
                SendEngineRunning(client);
                SendWeather(client);
                SendFailures(client);
                SendApproach(Simulator.CurrentApproach, client);

                // The latest flight frame is added only when history holds one; after ClearHistory
                // it may be empty.
                FlightData data = Simulator.History.GetLastFrame();
                if (data != null)
                {
                    Server.Send("flight>>" + data.ToMessage(ComponentDelimiter[0]), client);
                }
            }
        }

        public void SendFuel(Client client)
        {
            if (Server != null)
            {
                Server.Send("fuel>>" + Simulator.FuelPercentage, client);
            }
        }

        public void SendBattery(Client client)
        {
            if (Server != null)
            {
                Server.Send("battery>>" + Simulator.BatteryPercentage, client);
            }
        }

        public void SendEngineRunning(Client client)
        {
            if (Server != null)
            {
                Server.Send("enginerunning>>" + Simulator.EnginesRunning, client);
            }
        }

        public void SendWeather(Client client)
        {
            if (Server != null)
            {
                // The first field is the live-weather flag. The second is a METAR: the simulator's
                // nearest report in live mode, or text generated from Weather otherwise.
                StringBuilder weatherMsg = new StringBuilder("weather>>" + Simulator.UsingLiveWeather + ItemDelimiter[0]);
                if (Simulator.UsingLiveWeather)
                {
                    weatherMsg.Append(Simulator.NearestMetar + ItemDelimiter[0]);
                }
                else
                {
                    weatherMsg.Append(Weather.ToPlainMetar() + ItemDelimiter[0]);
                }
                // The full Weather state always follows as the last part, in both modes.
                weatherMsg.Append(Weather.ToMessage(ItemDelimiter[0], ComponentDelimiter[0]));
                Server.Send(weatherMsg.ToString(), client);
            }
        }

        public void SendMetarFail(Client client)
        {
            if (Server != null)
            {
                Server.Send("metarerror>>" + Simulator.UsingLiveWeather, client);
            }
        }

        public void SendTime(Client client)
        {
            if (Server != null)
            {
                // A day of year is turned into month and day by adding it to the first of January
                // of a non-leap year; for example, day 60 becomes the first of March and never a
                // leap day. Only month and day are sent, so the year chosen does not matter.
                DateTime now = DateTime.Now;
                int year = now.Year;
                year = DateTime.IsLeapYear(year) ? year - 1 : year; // Use a non-leap year for the day of year conversion
                var newYear = new DateTime(year, 1, 1);
                var simLocalDate = newYear.AddDays(Simulator.LocalDayOfYear - 1);
                // Payload is local seconds of day, time offset in seconds, month and day, joined
                // by "::".
                Server.Send("time>>" + Simulator.LocalTimeInSeconds + "::" + Simulator.TimeOffsetInSeconds + "::" + simLocalDate.Month + "::" + simLocalDate.Day, client);
            }
        }

        public void SendDH(int value, Client client)
        {
            if (Server != null)
            {
                Server.Send("dh>>" + value, client);
            }
        }

        public void SendApproach(ApproachData approachData, Client client)
        {
            if (Server != null)
            {
                StringBuilder builder = new StringBuilder("approach>>");

                // With a null approach the bare "approach>>" tag is sent with no payload.
                if (approachData != null)
                {
                    builder.Append(approachData.ToMessage(ComponentDelimiter[0]));
                }

                Server.Send(builder.ToString(), client);
            }
        }

        public void SendFailures(Client client)
        {
            if (Server != null)
            {
                Server.Send("failures>>" + Simulator.Failures.ToMessage(), client);
            }
        }

        #endregion

        //----------------------------------------------------------------------
        #region Send Methods

        private void SendAirportData(List<AirportData> data, string request, Client client)
        {
            // The payload starts with the requested offset, then one item per airport: ID, ICAO,
            // name, city, state and country. All items but the last end in "||", so an empty page
            // is just the offset followed by "||".
            StringBuilder builder = new StringBuilder("airports>>" + request + "||");
            for (int i = 0; i < data.Count - 1; i++)
            {
                builder.Append(data[i].ID + "::");
                builder.Append(data[i].ICAO + "::");
                builder.Append(data[i].Name + "::");
                builder.Append(data[i].City + "::");
                builder.Append(data[i].State + "::");
                builder.Append(data[i].Country + "||");
            }
            if (0 < data.Count)
            {
                int last = data.Count - 1;
                builder.Append(data[last].ID + "::");
                builder.Append(data[last].ICAO + "::");
                builder.Append(data[last].Name + "::");
                builder.Append(data[last].City + "::");
                builder.Append(data[last].State + "::");
                builder.Append(data[last].Country);
            }
            Server.Send(builder.ToString(), client);
        }

        private void SendRunwayData(List<RunwayData> data, Client client)
        {
            AvailableRunways = new Dictionary<string, RunwayData>();
            StringBuilder builder = new StringBuilder("runways>>");
            foreach (RunwayData runway in data)
            {
                // Each runway item is ID, number, whether a frequency exists, and the frequency;
                // for example, ID 7, number "09" and frequency 110300 give "7::09::True::110300".
                builder.Append(runway.RunwayID + ComponentDelimiter[0]);
                builder.Append(runway.Number + ComponentDelimiter[0]);
                builder.Append((0 != runway.Frequency) + ComponentDelimiter[0]);
                builder.Append(runway.Frequency.ToString() + ItemDelimiter[0]);
            }

            // The trailing "||" after the last runway is cut off; with no runways the payload is
            // empty.
            if (0 < data.Count)
                builder.Remove(builder.Length - ItemDelimiter[0].Length, ItemDelimiter[0].Length);
            Server.Send(builder.ToString(), client);
        }

        private void SendSaves(Client client)
        {
            // Save entries are sent as given by the simulator, separated by "||", with the final
            // separator trimmed.
            List<String> saveInfo = Simulator.GetSaves();

            StringBuilder builder = new StringBuilder("saves>>");
            foreach (string entry in saveInfo)
            {
                builder.Append(entry + ItemDelimiter[0]);
            }
            if (0 < saveInfo.Count)
                builder.Remove(builder.Length - ItemDelimiter[0].Length, ItemDelimiter[0].Length);
            Server.Send(builder.ToString(), client);
        }

        private void SendWxPresets(Client client)
        {
            // The preset list is read again from disk so the reply reflects files added since the
            // last request.
            LoadWeatherPresetList();

            StringBuilder builder = new StringBuilder("wxpresets>>");
            if (WeatherPresets != null)
            {
                foreach (WeatherPresetData entry in WeatherPresets)
                {
                    builder.Append(entry.Name + ItemDelimiter[0]);
                }
            }
            // WeatherPresets?.Count is a nullable int, and comparing null with 0 gives false, so
            // after a failed load nothing is trimmed and an empty list is sent.
            if (0 < WeatherPresets?.Count)
                builder.Remove(builder.Length - ItemDelimiter[0].Length, ItemDelimiter[0].Length);

            Server.Send(builder.ToString(), client);
        }

        #endregion

        //----------------------------------------------------------------------
        #region FlightData Related
        public void UpdateFlight(FlightData data)
        {
            if (Server != null)
            {
                // Called for each new flight frame and sent with a null client, like the other
                // broadcast notifications.
                Server.Send("flight>>" + data.ToMessage(ComponentDelimiter[0]), null);
            }
        }

        public void UpdateTraffic(AIAircraftData data)
        {
            // Ignored while AITrafficList is null, which is before ConnectionEstablished and after
            // SimQuit.
            if (AITrafficList != null)
            {
                // Signal for clearance of list
                if (data == null)
                {
                    AITrafficList.Clear();
                    return;
                }
                
                AITrafficList.Add(data);
            }
        }

        public void SendTraffic(Client client)
        {
            if (Server != null)
            {
                StringBuilder message = new StringBuilder("aitraffic>>");
                // Payload is the aircraft count, then one "||" item per aircraft; trimming the
                // final "||" with zero aircraft removes the separator after the count.
                message.Append(AITrafficList.Count.ToString() + ItemDelimiter[0]);

                foreach (AIAircraftData ai in AITrafficList)
                {
                    message.Append(ai.ToMessage(ComponentDelimiter[0]) + ItemDelimiter[0]);

                    // While connected with broadcasting on, each aircraft is also sent over UDP.
                    if (SimConnected && EnableForeFlight)
                        Server.SendToForeFlight(ai.ToForeFlightMessage());
                }

                message.Remove(message.Length - ItemDelimiter[0].Length, ItemDelimiter[0].Length);

                Server.Send(message.ToString(), client);
            }
        }

        public void UpdatePlaybackTime(FlightData data, int time)
        {
            if (Server != null)
            {
                // Payload is "time", the frame, and the playback time, separated by "||".
                StringBuilder message = new StringBuilder("playback>>time" + ItemDelimiter[0]);
                message.Append(data.ToMessage(ComponentDelimiter[0]) + ItemDelimiter[0]);
                message.Append(time);

                Server.Send(message.ToString(), null);
            }
        }

        public void UpdatePlaybackState(string state)
        {
            if (Server != null)
            {
                Server.Send("playback>>" + state, null);
            }
        }

        public void ClearHistory()
        {
            // Clears the server-side flight history and tells clients with a bare "clear" tag.
            Simulator.History.Clear();

            if (Server != null)
            {
                Server.Send("clear", null);
            }
        }

        public void SetPlaybackLength(int time)
        {
            if (Server != null)
            {
                Server.Send("playback>>length" + ItemDelimiter[0] + time, null);
            }
        }
        #endregion

        public void SaveWeatherPreset(string name, Client client)
        {
            // The preset is stored with the ground altitude from the last flight frame, which
            // LoadWeatherPreset uses to shift layers to a new location. The client gets "True"
            // only when the name was valid and the save succeeded.
            bool isValidFilename = Utilities.ValidateFileName(name);
            bool saved = false;
            if (isValidFilename)
            {
                FlightData data = Simulator.History.GetLastFrame();
                saved = WeatherPresetManager.SavePreset(RunningSimulator, name, Weather, (int)data.GroundAltitude);
                if (!saved)
                {
                    AppendToOutput("Could not save weather preset");
                }
            }
            // Notify client of result of save
            Server.Send("wxfilename>>" + (isValidFilename && saved), client);
        }

        public void LoadWeatherPreset(string name, Client client)
        {
            // A fresh copy of the presets, so offsetting the layers never changes a cached preset.
            LoadWeatherPresetList();
            // Exists followed by Find yields the first preset whose name matches exactly, with
            // case counting, or null when none does.
            WeatherPresetData preset = WeatherPresets.Exists(x => x.Name.Equals(name)) ? WeatherPresets.Find(x => x.Name.Equals(name)) : null;

            if (preset != null)
            {
                FlightData data = Simulator.History.GetLastFrame();
                // Layers are shifted by the difference in ground altitude; for example, a preset
                // saved at 500 and loaded where the ground is 1200 moves every layer up by 700.
                int offset = (-preset.GroundAlt) + (int)data.GroundAltitude;
                preset.Weather.OffsetLayerHeights(offset);
                Weather = preset.Weather;

                // Loading a preset always turns live weather off so the preset takes effect.
                Simulator.UseLiveWeather(false, client);
                Simulator.ChangeWeather(Weather, client);
            }
            else
            {
                AppendToOutput("Could not find selected weather quick setting");
            }
        }

        private void LoadWeatherPresetList()
        {
            string error;
            WeatherPresets = WeatherPresetManager.GetPresets(RunningSimulator, out error);

            if (WeatherPresets == null)
            {
                AppendToOutput("Error loading weather quick setting.");
                AppendToOutput(error);
            }
        }

        public void SaveFlight(string name, Client client)
        {
            bool isValidFilename = Utilities.ValidateFileName(name);
            bool saved = false;
            if (isValidFilename)
            {
                // Save flight state to server save location
                saved = SaveManager.Save(RunningSimulator, name, Simulator.UsingLiveWeather, Weather, Simulator.Failures);

                // Save flight on Simulator
                Simulator.SaveFlight(name, client);
            }

            // Notify client of result of save
            Server.Send("filename>>" + (isValidFilename && saved), client);
        }

        public void LoadFlight(string name, Client client)
        {
            // An invalid name is dropped with no reply to the client.
            if (!Utilities.ValidateFileName(name))
                return;

            // Tell simulator to load flight
            Simulator.LoadFlight(name, client);
            // History is cleared right after the simulator is asked to load, so frames from the
            // previous flight are not kept alongside the loaded one.
            ClearHistory();

            // Load  server data
            bool savedWithLiveWeather;
            WeatherState savedWeather;
            FailureState savedFailures;
            // When no server-side save exists under the name, only the simulator's load happens
            // and weather and failures stay as they were.
            if (SaveManager.Load(RunningSimulator, name, out savedWithLiveWeather, out savedWeather, out savedFailures))
            {
                Weather = savedWeather;
                Simulator.UseLiveWeather(savedWithLiveWeather, null);
                Simulator.Failures = savedFailures;

                // For ELITEv9 the restored failures are also applied through SetFailureConfig on
                // the interface.
                if (RunningSimulator.Equals("ELITEv9"))
                    ((ELITEv9Interface)Simulator).SetFailureConfig();

                SendFailures(null);
            }
        }

        #region Simulator Callbacks
        /// <summary>
        /// Runs when the chosen interface reports a live connection, and sets up every
        /// per-connection object before the socket server is started.
        /// </summary>
        public void ConnectionEstablished()
        {
            // This block is to verify that correct Simulator version is connected as originally chosen
            // If not, it clears the established connection and displays a message.
            Dictionary<string, string> simNames = new Dictionary<string, string>();
            simNames["P3Dv5"] = "Lockheed Martin® Prepar3D® v5";
            simNames["P3Dv4"] = "Lockheed Martin® Prepar3D® v4";
            simNames["P3Dv3"] = "Lockheed Martin® Prepar3D® v3";
            simNames["XPLNv11"] = "X-Plane 11";
            simNames["XPLN"] = "X-Plane 10";

            // For P3D and XPLN keys, the name reported by the simulator must match the expected
            // one for the selected version. Otherwise the connection is torn down with SimQuit and
            // Shutdown before any database or weather object is created.
            if (RunningSimulator.StartsWith("P3D") || RunningSimulator.StartsWith("XPLN"))
            {
                // Abort connection
                if (!Simulator.SimulatorName.Equals(simNames[RunningSimulator]))
                {
                    SimQuit();
                    Shutdown();
                    AppendToOutput("Connection was aborted. Please select the appropriate simulator version from list and reconnect.\n");
                    return;
                }
            }
            // Store XPlane path and ELITE path for use in checking auto-launch options at quit
            if (RunningSimulator.Equals("XPLN") || RunningSimulator.Equals("XPLNv11"))
                XPlanePath = ((XPlaneInterface)Simulator).XPlanePath;
            if (RunningSimulator.Equals("ELITEv9"))
                ELITEPath = ((ELITEv9Interface)Simulator).ELITEPath;

            // checkBoxConnect is ticked during an automatic start by SelectStartingIndex, so in
            // that case (or when the user ticked it) the window goes straight to the tray.
            if (checkBoxConnect.Checked)
            {
                // Hide window away to tray if autoconnecting (i.e. start operation)
                this.Hide();
                showBalloon("Server Connected", "TalvaTixX Server is connected to " + Simulator.SimulatorName);
            }

            // Creates database reader after successful connection
            DatabaseReader = new AirportDataReader(RunningSimulator);

            // Initialize any connection objects needed
            Weather = new WeatherState(RunningSimulator);
            // The fresh default weather is pushed to the simulator straight away.
            this.Simulator.ChangeWeather(Weather, null);
            FlightHistory = new List<FlightData>();
            AITrafficList = new List<AIAircraftData>();

            // Updates UI
            listBoxSimulator.Enabled = false;
            // Re-enables the button that buttonSim_Click disabled while connecting, now as a
            // disconnect button.
            buttonSim.Enabled = true;
            buttonSim.Text = "Disconnect from Simulator";
            buttonLoadAircraft.Visible = true;
            checkBoxConnect.Visible = true;
            checkBoxLaunch.Visible = true;
            checkBoxForeFlight.Visible = !(RunningSimulator.Equals("ELITEv9"));
            SimConnected = true;

            // Start up ForeFlight UDP transmissions
            if (EnableForeFlight && !ForeFlightDataTimer.Enabled)
            {
                ForeFlightCounter = 0;
                ForeFlightDataTimer.Start();
                AppendToOutput("ForeFlight broadcast initiated.");
            }

            // The socket server is created only after a connection succeeds; an existing one is
            // kept.
            if (Server == null)
            {
                Server = new SocketServer(this);
            }
        }
        
        /// <summary>
        /// Called when the simulator goes away. It drops the per-connection lists, restores the
        /// connect controls, stops UDP broadcasting and closes the socket server; unlike Shutdown,
        /// it does not call Simulator.Shutdown.
        /// </summary>
        public void SimQuit()
        {
            FlightHistory = null;
            AITrafficList = null;

            listBoxSimulator.Enabled = true;
            buttonSim.Enabled = true;
            buttonSim.Text = "Connect to Simulator";
            buttonLoadAircraft.Visible = false;
            checkBoxConnect.Visible = false;
            checkBoxLaunch.Visible = false;
            checkBoxForeFlight.Visible = false;
            SimConnected = false;

            // Stop ForeFlight UDP transmissions
            if (ForeFlightDataTimer.Enabled)
            {
                ForeFlightDataTimer.Stop();
            }

            if (Server != null)
            {
                Server.Shutdown();
                Server = null;
            }
        }

        /// <summary>
        /// These simulator event callbacks forward each event to all clients as a bare tag with a
        /// null client.
        /// </summary>
        public void SimStart()
        {
            if (Server != null)
            {
                Server.Send("start", null);
            }
        }

        public void SimStop()
        {
            if (Server != null)
            {
                Server.Send("stop", null);
            }
        }

        public void Crashed()
        {
            AppendToOutput("Crash!");
            if (Server != null)
            {
                Server.Send("crashed", null);
            }
        }

        public void CrashReset()
        {
            AppendToOutput("Flight Reset!");
            if (Server != null)
            {
                Server.Send("reset", null);
            }
        }

        public void PositionChanged()
        {
            if (Server != null)
            {
                Server.Send("repos", null);
            }
        }

        public void SimUpdating(string status, Client client)
        {
            if (Server != null)
            {
                // The status text goes to the given client, or to all clients when that is null.
                Server.Send("updating>>" + status, client);
            }
        }

        public void ControlPlayback(string message, Client client)
        {
            // The first field is the command; only "time" reads a second field, an integer
            // playback position. Unknown commands are ignored.
            string[] parts = message.Split(ComponentDelimiter, StringSplitOptions.RemoveEmptyEntries);

            switch (parts[0])
            {
                case "start":
                    Simulator.StartPlayback(client);
                    break;

                case "stop":
                    Simulator.StopPlayback(client);
                    break;

                case "play":
                    Simulator.RunPlayback(client);
                    break;

                case "pause":
                    Simulator.PausePlayback(client);
                    break;

                case "time":
                    int time = int.Parse(parts[1]);
                    Simulator.SetPlaybackTime(time, client);
                    break;

                default:
                    break;
            }
        }
        #endregion

        //----------------------------------------------------------------------
        #region UI Event Handling

        private void buttonSim_Click(object sender, EventArgs e)
        {
            // The one button toggles between connecting and disconnecting depending on
            // SimConnected.
            if(!SimConnected)
            {
                // Both controls stay disabled until ConnectionEstablished or a failure below
                // re-enables them, so a second connect cannot start while one is pending.
                listBoxSimulator.Enabled = false;
                buttonSim.Enabled = false;
                bool success = false;

                // Determine selected simulator and create appropriate interface
                switch (listBoxSimulator.SelectedItem?.ToString().Trim())
                {
                    case "ELITE":
                        RunningSimulator = "ELITEv9";
                        success = LoadAircraft(false);
                        // Broadcasting is not offered for ELITEv9, so the box is cleared, which
                        // also clears EnableForeFlight through its change handler.
                        if (checkBoxForeFlight.Checked)
                            checkBoxForeFlight.Checked = false;
                        Simulator = new ELITEv9Interface(this, FlightDataFrequency);
                        break;

                    case "X-Plane 10":
                        RunningSimulator = "XPLN";
                        success = LoadAircraft(false);
                        Simulator = new XPlaneInterface(this, FlightDataFrequency);
                        break;

                    case "X-Plane 11":
                        RunningSimulator = "XPLNv11";
                        success = LoadAircraft(false);
                        Simulator = new XPlaneInterface(this, FlightDataFrequency);
                        break;

                    case "Prepar3D v3":
                        RunningSimulator = "P3Dv3";
                        success = LoadAircraft(false);
                        // All three P3D keys share Prepar3Dv3Interface; only RunningSimulator
                        // differs between them.
                        Simulator = new Prepar3Dv3Interface(this, FlightDataFrequency);
                        break;

                    case "Prepar3D v4":
                        RunningSimulator = "P3Dv4";
                        success = LoadAircraft(false);
                        Simulator = new Prepar3Dv3Interface(this, FlightDataFrequency);
                        break;

                    case "Prepar3D v5":
                        RunningSimulator = "P3Dv5";
                        success = LoadAircraft(false);
                        Simulator = new Prepar3Dv3Interface(this, FlightDataFrequency);
                        break;

                    default:
                        listBoxSimulator.Enabled = true;
                        buttonSim.Enabled = true;
                        AppendToOutput("Please select type of simulator.\n");
                        return;
                }

                // Simulator.Start runs only when an aircraft database was loaded or built;
                // otherwise the controls are unlocked and nothing connects.
                if (success)
                    Simulator.Start();
                else
                {
                    listBoxSimulator.Enabled = true;
                    buttonSim.Enabled = true;
                }
            }
            else
            {
                Shutdown();
            }
        }

        private void buttonLoadAircraft_Click(object sender, EventArgs e)
        {
            ReloadAircraft();
        }

        private void VeldaTor_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Shuts down the tray icon, server and interface before saving settings.
            trayIcon.Visible = false;

            if (Server != null)
            {
                Server.Shutdown();
            }
            if (Simulator != null)
            {
                Simulator.Shutdown();
            }

            // With auto-connect checked the selected simulator is saved so the next start
            // reconnects; otherwise "None" is saved, which SelectStartingIndex treats as no
            // auto-connect.
            if (checkBoxConnect.Checked)
            {
                string selectedSim = listBoxSimulator.SelectedItem != null ? listBoxSimulator.SelectedItem.ToString().Trim() : "None";
                ConfigItems config = new ConfigItems
                {
                    sim = selectedSim,
                    launchAtStart = checkBoxLaunch.Checked,
                    enableForeFlight = checkBoxForeFlight.Checked,
                    lastLicenseCheck = licensor.LastValidationDate
                };
                ConfigManager.SaveConfig(config);
            }
            else
            {
                ConfigItems config = new ConfigItems
                {
                    sim = "None",
                    launchAtStart = checkBoxLaunch.Checked,
                    enableForeFlight = checkBoxForeFlight.Checked,
                    lastLicenseCheck = licensor.LastValidationDate
                };
                ConfigManager.SaveConfig(config);
            }

            

            // Sets auto-start option in Simulator configuration
            switch (RunningSimulator)
            {
                case "P3Dv5":
                case "P3Dv4":
                case "P3Dv3":
                    ConfigManager.SetLaunchWithFlightSim(RunningSimulator, checkBoxLaunch.Checked);
                    break;
                case "XPLNv11":
                case "XPLN":
                    ConfigManager.SetLaunchWithXPlane(XPlanePath, checkBoxLaunch.Checked);                    
                    break;
                case "ELITEv9":
                    ConfigManager.SetLaunchWithELITE(ELITEPath, checkBoxLaunch.Checked);
                    break;
                default:
                    break;
            }
        }

        #endregion

        private bool CheckForUpdates(out string url, out string description)
        {
            string doc;
            // The manifest is downloaded synchronously; network and parse errors propagate to
            // UpdateCheckProc, which reports them.
            using (System.Net.WebClient client = new System.Net.WebClient())
                doc = client.DownloadString(Properties.Settings.Default.UpdateManifestUrl);

            // Both out values stay empty when the manifest text is empty, which UpdateCheckProc
            // uses to tell a failed check from an up-to-date one.
            url = string.Empty;
            description = string.Empty;

            if (!string.IsNullOrEmpty(doc))
            {
                XmlDocument manifest = new XmlDocument();
                manifest.LoadXml(doc);

                // Version compares component by component, so 1.10 counts as newer than 1.9.
                var current = new Version(ServerVersion);                
                var available = new Version(manifest.SelectSingleNode("//latestversion").InnerText);
                url = manifest.SelectSingleNode("//latestversionurl").InnerText;
                description = manifest.SelectSingleNode("//description").InnerText;

                // True only when the manifest's version is strictly higher than the running one.
                return current < available;
            }
            else
                return false;
        }

        private void DownloadUpdate(string url)
        {
            // Only open web addresses, never arbitrary programs
            Uri updateUri;
            // A relative, unparsable or non-HTTP(S) address is ignored without any message.
            if (!Uri.TryCreate(url, UriKind.Absolute, out updateUri) || (updateUri.Scheme != Uri.UriSchemeHttp && updateUri.Scheme != Uri.UriSchemeHttps))
                return;

            var browser = new Process();
            // A ProcessStartInfo built from a URL opens it through the shell, normally in the
            // default browser.
            browser.StartInfo = new ProcessStartInfo(url);
            browser.StartInfo.Arguments = "-n";
            browser.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;
            browser.Start();
        }

        /// <summary>
        /// Runs on its own thread started in VeldaTorForm_Load, so every control change goes
        /// through BeginInvoke. There are three outcomes: a newer version shows the download link,
        /// a readable but not newer manifest shows the up-to-date text, and an empty manifest or
        /// any exception shows the connection error.
        /// </summary>
        private void UpdateCheckProc(object frm)
        {
            var window = (VeldaTorForm)frm;

            try
            {
                window.BeginInvoke(new Action(() => updateDownloadLink.LinkColor = Color.FromArgb(90, 200, 250)));
                if (CheckForUpdates(out ServerUpdateUrl, out ServerUpdateDescription))
                {
                    window.BeginInvoke(new Action(() =>
                    {
                        updateStatusLabel.ForeColor = Color.FromArgb(255, 204, 0);
                        updateStatusLabel.Text = string.Format("A new version of TalvaTixX Server is available for download.", ServerUpdateUrl);
                        updateDownloadLink.Visible = true;
                    }));
                }
                else if (!string.IsNullOrEmpty(ServerUpdateUrl))
                {
                    window.BeginInvoke(new Action(() =>
                    {
                        updateStatusLabel.ForeColor = Color.FromArgb(76, 217, 100);
                        updateStatusLabel.Text = "TalvaTixX Server is running the latest version";
                        updateDownloadLink.Visible = false;
                    }));
                }
                else
                {
                    // Thrown on purpose so the empty-manifest case shares the catch block's error
                    // display.
                    throw new Exception("Update check failure");
                }
            }
            catch (Exception)
            {
                window.BeginInvoke(new Action(() =>
                {
                    updateStatusLabel.ForeColor = Color.FromArgb(255, 59, 48);
                    updateStatusLabel.Text = "Could not check for updates. Please check your internet connection.";
                    updateDownloadLink.Visible = false;
                }));
            }
        }

        private void updateDownloadLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            DownloadUpdate(ServerUpdateUrl);
        }
        
        private void VeldaTor_HandleCreated(object sender, EventArgs e)
        {

            ServerVersion = Application.ProductVersion.Substring(0, Application.ProductVersion.LastIndexOf('.'));
            // The timer must exist before SelectStartingIndex, because an automatic connect and
            // the checkbox change handler both read ForeFlightDataTimer.
            ForeFlightDataTimer = new Timer(100);
            ForeFlightDataTimer.Elapsed += UpdateForeFlight;
            ForeFlightDataTimer.AutoReset = true;

            // Also loads LastLicenseCheckUTC, which the Licensing constructor below needs.
            SelectStartingIndex();

            // Create licensor and check for valid license
            licensor = new Licensing(LastLicenseCheckUTC);
            licensor.CheckLicense();
            // ServerType drives the window title and which way the activation dialog works.
            this.ServerType = licensor.ServerType;

            this.Text = "TalvaTixX Server v" + ServerVersion + " (" + ServerType.ToString() + ")";

            // Report any error and display message on the log
            if (!String.IsNullOrEmpty(licensor.LastError))
                this.AppendToOutput("License Error: " + licensor.LastError);
        }

        private void VeldaTorForm_Load(object sender, EventArgs e)
        {
            updateStatusLabel.Text = "Checking for updates ....";
            // The update check runs on a separate thread so the network request does not block the
            // form while it loads.
            Thread updateCheckThread = new Thread(UpdateCheckProc);
            updateCheckThread.Start(this);
        }

        private void UpdateForeFlight(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a timer thread, so it only reads frame data and sends; any control change is
            // posted to the UI thread.
            if (SimConnected && EnableForeFlight)
            {
                try
                {
                    FlightData data = Simulator.History.GetLastFrame();

                    if (data != null)
                    {
                        Server.SendToForeFlight(data.ToForeFlightAttitudeMessage());
                        // Attitude goes out on every tick and position only when the counter is 0;
                        // the counter runs 0, 1, …, 9, 0, so position is sent on one tick in ten,
                        // about once a second at 100 ms.
                        if (ForeFlightCounter == 0)
                            Server.SendToForeFlight(data.ToForeFlightGPSMessage());
                        ForeFlightCounter = ++ForeFlightCounter % 10;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are reported on the UI thread, where unchecking the box also clears
                    // EnableForeFlight; the timer is stopped here directly.
                    BeginInvoke(new Action(() =>
                    {
                        AppendToOutput("Error in ForeFlight transmission. Stopping Broadcast.");
                        AppendToOutput(ex.Message);
                        checkBoxForeFlight.Checked = false;
                    }));
                    ForeFlightDataTimer.Stop();
                }
            }
            else
                ForeFlightDataTimer.Stop();
        }

        private void listBoxSimulator_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        public void AppendToOutput(String text)
        {
            // Appends a line and moves the caret to the end so the log stays scrolled to the
            // newest entry; other threads call it through BeginInvoke, as the update and shutdown
            // threads do.
            richTextBoxOutput.Text += text + "\n";
            richTextBoxOutput.SelectionStart = richTextBoxOutput.Text.Length;
            richTextBoxOutput.ScrollToCaret();
        }

        //----------------------------------------------------------------------
        #region Shutdown Methods

        private bool BuildAircraftData()
        {
            // Finds the selected simulator's aircraft folder and builds the aircraft database from
            // it. The P3D entries read the AppPath registry value under the current user; the
            // other entries take the folder of a running process, so those simulators must be
            // running.
            string simulatorPath = string.Empty;

            // Determine the installation path of the selected simulator
            switch (listBoxSimulator.SelectedItem.ToString().Trim())
            {
                case "ELITE":
                    simulatorPath = GetElitePath();
                    break;

                case "X-Plane 10":
                    simulatorPath = GetXPlanePath();
                    break;

                case "X-Plane 11":
                    simulatorPath = GetXPlanePath();
                    break;

                case "Prepar3D v3":
                    simulatorPath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Lockheed Martin\Prepar3D v3\", "AppPath", null);
                    break;

                case "Prepar3D v4":
                    simulatorPath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Lockheed Martin\Prepar3D v4\", "AppPath", null);
                    break;

                case "Prepar3D v5":
                    simulatorPath = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Lockheed Martin\Prepar3D v5\", "AppPath", null);
                    break;

                default:
                    return false;
            }

            // Parse the registry value
            if (!string.IsNullOrEmpty(simulatorPath))
            {
                // NUL characters are stripped from the registry string before "SimObjects" is
                // appended with no separator added.
                if (listBoxSimulator.SelectedItem.ToString().Trim().Contains("Prepar3D"))
                    simulatorPath = simulatorPath.Replace("\0", "") + "SimObjects";
            }
            else
            {
                AppendToOutput("No installation of selected simulator detected on this machine!");
                return false;
            }

            // A missing registry value and a folder that does not exist both log the same message
            // and return false.
            if (Directory.Exists(simulatorPath))
            {
                // Read from disk and create database
                string dbOutput;
                // CreateDatabase reports its progress text through dbOutput, which is logged
                // whether or not the build succeeded.
                var build = AircraftDataBase.CreateDatabase(simulatorPath, RunningSimulator, out dbOutput);
                
                // Log message
                AppendToOutput(dbOutput);

                return build;
            }
            else
            {
                AppendToOutput("No installation of selected simulator detected on this machine!");
                return false;
            }
        }

        public void ReloadAircraft()
        {
            // A failed rebuild disconnects entirely through Shutdown; a successful one re-reads
            // the new database and resends the aircraft list.
            if (BuildAircraftData())
                LoadAircraft(true);
            else
                Shutdown();
        }

        public void Shutdown()
        {
            // Disconnects on user request: shuts the interface down, closes the socket server and
            // resets the controls. Unlike SimQuit it leaves the traffic list and timer alone; the
            // timer handler stops itself once SimConnected is false.
            if (Simulator != null)
            {
                Simulator.Shutdown();
                AppendToOutput("Disconnected from simulator.\n");
            }

            if (Server != null)
            {
                Server.Shutdown();
                Server = null;
            }

            checkBoxConnect.Visible = false;
            checkBoxLaunch.Visible = false;
            checkBoxForeFlight.Visible = false;
            buttonLoadAircraft.Visible = false;
            listBoxSimulator.Enabled = true;
            buttonSim.Text = "Connect to Simulator";
            SimConnected = false;
        }

        public void RemoteShutdown(int rebootFlag)
        {
            if (!RemoteShutdownInProgress)
            {
                // rebootFlag 1 reboots the machine and 2 only closes the simulator; any other
                // value powers the machine off once the simulator has closed.
                RemoteRebootFlag = rebootFlag == 1;
                RemoteQuitFlag = rebootFlag == 2;

                if (RemoteRebootFlag)
                    AppendToOutput("Initiating reboot...");
                else if (RemoteQuitFlag)
                    AppendToOutput("Exiting simulator...");
                else
                    AppendToOutput("Initiating shutdown...");

                // The simulator is closed on a new thread so waiting for it to exit does not
                // freeze the window.
                Thread remoteShutdownThread = new Thread(RemoteShutdownProc);
                remoteShutdownThread.Start(this);

                RemoteShutdownInProgress = true;
            }
            else
                AppendToOutput("Previous command is in progress...");
        }

        private void RemoteShutdownProc(object frm)
        {
            VeldaTorForm parent = (VeldaTorForm)frm;

            // Determines which simulator to close
            string processName = string.Empty;
            string terminationChar = string.Empty;
            // Maps the simulator key to the process to look for; only ELITEv9 is closed by a
            // keystroke, "%Q" in SendKeys notation, which is Alt+Q.
            switch (parent.RunningSimulator)
            {
                case "P3Dv5":
                case "P3Dv4":
                case "P3Dv3":
                    processName = "Prepar3D";
                    break;
                case "XPLNv11":
                case "XPLN":
                    processName = "X-Plane";
                    break;
                case "ELITEv9":
                    processName = "PROP";
                    terminationChar = "%Q";
                    break;
                default:
                    break;
            }

            // See if the simulator is running
            Process process;
            Utilities.GetProcessPath(processName, out process);

            // Terminates if process exists and is responding
            if (process != null)
            {
                if (process.Responding)
                {
                    if (!string.IsNullOrEmpty(terminationChar))
                    {
                        // The process's window is brought to the front first, because SendKeys
                        // types into whichever window has focus.
                        NativeMethods.BringProcessToFront(process);
                        SendKeys.SendWait(terminationChar);
                    }
                    else
                    {
                        Simulator.RemoteShutdown();
                    }

                    // Wait upto 15 seconds before stopping the process
                    if (process.WaitForExit(15000))
                    {
                        process.WaitForExit();
                    }
                    else
                    {
                        string text = "Simulator is not exiting, killing the process due to timeout.";
                        parent.BeginInvoke(new Action(() => parent.AppendToOutput(text)));
                        process.Kill();
                    }
                }
                else
                {
                    string text = "Simulator is not responding, killing the process.";
                    parent.BeginInvoke(new Action(() => parent.AppendToOutput(text)));
                    process.Kill();
                }
            }
            else
            {
                string text = "Simulator is not running. Proceeding...";
                parent.BeginInvoke(new Action(() => parent.AppendToOutput(text)));
            }

            // Quit mode ends here with the machine left running; each mode's flag is reset so the
            // next request starts clean.
            if (RemoteQuitFlag)
            {
                RemoteQuitFlag = false;
            }
            else if (RemoteRebootFlag)
            {
                RemoteRebootFlag = false;
                parent.BeginInvoke(new Action(() => parent.AppendToOutput("Restarting...")));
                // "/r /t 0" restarts at once, and "/s /t 0" below powers off at once.
                Process.Start("shutdown", "/r /t 0");
            }
            else
            {
                parent.BeginInvoke(new Action(() => parent.AppendToOutput("Shutting down...")));
                Process.Start("shutdown", "/s /t 0");
            }

            // Cleared last, so new requests are refused until the machine command has been issued.
            RemoteShutdownInProgress = false;
        }

        private string GetXPlanePath()
        {
            Process process;
            // Uses the running process's folder, so a simulator that is not running gives an empty
            // string and BuildAircraftData reports that no installation was found.
            string path = Utilities.GetProcessPath("X-Plane", out process);
            if (!string.IsNullOrEmpty(path))
                return path + @"\Aircraft";
            else
                return string.Empty;
        }

        private string GetElitePath()
        {
            Process process;
            // Same as GetXPlanePath, but the aircraft data sits under the "\Pref" folder of the
            // running process.
            string rootPath = Utilities.GetProcessPath("PROP", out process);
            if (!string.IsNullOrEmpty(rootPath))
                return rootPath + @"\Pref";
            else
                return string.Empty;
        }
        #endregion

        private void checkBoxForeFlight_CheckedChanged(object sender, EventArgs e)
        {
            // Only starts or stops the timer while connected; when not connected,
            // ConnectionEstablished starts it later if the box is ticked.
            EnableForeFlight = checkBoxForeFlight.Checked;
            
            if (SimConnected)
            {
                if (EnableForeFlight && !ForeFlightDataTimer.Enabled)
                {
                    // Resetting the counter makes the first tick send a position message as well
                    // as attitude.
                    ForeFlightCounter = 0;
                    ForeFlightDataTimer.Start();
                    AppendToOutput("ForeFlight broadcast initiated.");
                }
                else if (!EnableForeFlight)
                {
                    ForeFlightDataTimer.Stop();
                }
            }
        }

        private void activationButton_Click(object sender, EventArgs e)
        {
            // Show the activation dialog
            ActivationForm activationForm = new ActivationForm(licensor, ServerType);
            // The dialog works in the direction given by ServerType: a Pro server deactivates, any
            // other activates.
            DialogResult result = activationForm.ShowDialog();

            // Get the label to use for the successful message depending on license type
            String verb = (this.ServerType == LicenseTypes.Pro) ? "Deactivation" : "Activation";

            // No logs licensor.LastError; Yes means success and the program exits so the change
            // applies at the next start; any other result does nothing.
            if (result == DialogResult.No)
            {
                // Report the error if the operation failed
                this.AppendToOutput(verb + " Error: " + licensor.LastError);
            }
            else if (result == DialogResult.Yes)
            {
                MessageBox.Show(verb + " successful!" + "\r\nTalvaTixX Server will now exit for changes to take effect. Please restart the program for continued use.", verb + " Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Application.Exit();
            }
        }

        public void ProcessPublisher(string message, Client client)
        {
            // Payload is "publisher::command", both passed unchanged; RemoveEmptyEntries drops
            // blank fields, so both must be non-empty to land in parts[0] and parts[1].
            string[] parts = message.Split(ComponentDelimiter, StringSplitOptions.RemoveEmptyEntries);

            string publisher = parts[0];
            string command = parts[1];

            Simulator.ProcessPublisherCommand(publisher, command, client);
        }
    }
}
