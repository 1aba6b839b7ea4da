// Stand-in for Prepar3D v3/v4/v5 (Lockheed Martin), the simulator host program, serving the
// SimConnect stand-in library (stubs/SimConnect; the line protocol is described there). Run as
// `mono Prepar3D.exe <3|4|5>`: the version is its own setting, reported on open as
// "Lockheed Martin® Prepar3D® vN". On start it registers its folder as an installer would (AppPath
// under HKEY_CURRENT_USER\SOFTWARE\Lockheed Martin\Prepar3D vN, with a trailing separator), reads
// the aircraft installed under SimObjects, and listens on 127.0.0.1:51500.
// Its small world: the user aircraft's simulation variables, kept by name in one base unit per kind
// (degrees, feet, feet per second, fractions) and converted to the units a request names; flat
// ground at Seattle-Tacoma's elevation; the KSEA ILS below; AI traffic around Seattle; the clock
// (Pacific standard time); pause, freeze and crash state; weather settings; flights saved as .fxml
// files under <Documents>/Prepar3D vN Files. A big move while frozen, a clock change, a flight load
// and a crash reset reload the scenery: "Sim" stopped, then running. A line "CRASH" on a connection,
// or the aircraft sinking below the ground, makes it crash; a line "DROP" drops every other
// connection, as a simulator losing its clients would. "EXC 1" answers what it cannot serve.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Prepar3D
{
    class SimObject
    {
        public uint Id;
        public readonly Dictionary<string, double> Num = new Dictionary<string, double>();
        public readonly Dictionary<string, string> Text = new Dictionary<string, string>();

        public double this[string name]
        {
            get { double value; return Num.TryGetValue(name, out value) ? value : 0; }
            set { Num[name] = value; }
        }
    }

    class Ils
    {
        public string Ident;
        public double Mhz, LocLat, LocLon, LocFeet, GsLat, GsLon, GsFeet, Course, Slope;
    }

    class Connection
    {
        public TcpClient Tcp;
        public StreamWriter Writer;
        public bool Open;

        public void Send(params object[] fields)
        {
            try
            {
                lock (Writer)
                    Writer.WriteLine(string.Join("\t", fields.Select(f => Convert.ToString(f, CultureInfo.InvariantCulture))));
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        }
    }

    static class Program
    {
        const int Port = 51500;
        /// <summary>
        /// Magnetic variation is one fixed value, 16 degrees east, wherever the aircraft is, and
        /// the zone offset never changes for daylight saving; Prepar3D takes both from the
        /// aircraft's position and the date.
        /// </summary>
        const double GroundFeet = 433, MagVar = 16, ZoneHours = 8, Tick = 1.0 / 30, Knots = 1.68781, FeetPerMeter = 3.28084;
        const double StartLatitude = 47.4447, StartLongitude = -122.3016, StartHeading = 270;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly object Gate = new object();
        static readonly List<Connection> Connections = new List<Connection>();
        static readonly string[] Tanks = { "CENTER", "CENTER2", "CENTER3", "LEFT MAIN", "LEFT AUX", "LEFT TIP", "RIGHT MAIN", "RIGHT AUX", "RIGHT TIP", "EXTERNAL1", "EXTERNAL2" };
        static readonly string[] TankKeys = { "Center1", "Center2", "Center3", "LeftMain", "LeftAux", "LeftTip", "RightMain", "RightAux", "RightTip", "External1", "External2" };

        // Seattle-Tacoma's ILS (localizer and glide slope sites from the nav.dat of Debian's
        // flightgear-data-base, cycle 2013.10, as src/Resources/AirportData.sql uses):
        //   16L ISNQ 110.30, 34R ISEA 110.30, 16C ISZI 111.70, 34C ITUC 111.70, 16R ICJL 110.75, 34L IBEJ 110.75.
        // A frequency shared by both ends gives the one whose front course the aircraft is on.
        static readonly Ils[] IlsList =
        {
            new Ils { Ident = "ISNQ", Mhz = 110.30, LocLat = 47.429392, LocLon = -122.308056, LocFeet = 338, GsLat = 47.460817, GsLon = -122.309394, GsFeet = 425, Course = 180.343, Slope = 3.00 },
            new Ils { Ident = "ISEA", Mhz = 110.30, LocLat = 47.465075, LocLon = -122.307739, LocFeet = 428, GsLat = 47.434278, GsLon = -122.306397, GsFeet = 355, Course = 0.343, Slope = 2.75 },
            new Ils { Ident = "ISZI", Mhz = 111.70, LocLat = 47.435778, LocLon = -122.311231, LocFeet = 355, GsLat = 47.460747, GsLon = -122.312628, GsFeet = 418, Course = 180.337, Slope = 3.00 },
            new Ils { Ident = "ITUC", Mhz = 111.70, LocLat = 47.465097, LocLon = -122.310975, LocFeet = 422, GsLat = 47.440444, GsLon = -122.312825, GsFeet = 367, Course = 0.337, Slope = 3.00 },
            new Ils { Ident = "ICJL", Mhz = 110.75, LocLat = 47.437756, LocLon = -122.318033, LocFeet = 410, GsLat = 47.460683, GsLon = -122.316833, GsFeet = 410, Course = 180.336, Slope = 3.00 },
            new Ils { Ident = "IBEJ", Mhz = 110.75, LocLat = 47.466597, LocLon = -122.317833, LocFeet = 433, GsLat = 47.443036, GsLon = -122.316664, GsFeet = 360, Course = 0.336, Slope = 3.00 }
        };

        static int Version;
        static string FlightsFolder;
        static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> Installed = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        static readonly SimObject User = new SimObject { Id = 1 };
        static readonly List<SimObject> Traffic = new List<SimObject>();
        static DateTime Zulu = DateTime.UtcNow;
        static bool Running = true, Paused, Crashed, MovedWhileFrozen;

        static void Main(string[] args)
        {
            Version = args.Length > 0 ? int.Parse(args[0]) : 5;
            string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Lockheed Martin\Prepar3D v" + Version))
            {
                key.SetValue("AppPath", folder);
                key.Flush();
            }
            FlightsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Prepar3D v" + Version + " Files");
            Directory.CreateDirectory(FlightsFolder);
            // Its settings folder, where add-ons put their launch file (exe.xml).
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lockheed Martin", "Prepar3D v" + Version));

            foreach (string file in Directory.GetFiles(Path.Combine(folder, "SimObjects"), "aircraft.cfg", SearchOption.AllDirectories))
            {
                var cfg = ReadCfg(file);
                foreach (var section in cfg.Where(s => s.Key.StartsWith("fltsim.", StringComparison.OrdinalIgnoreCase) && s.Value.ContainsKey("title")))
                    Installed[section.Value["title"]] = cfg;
            }

            User["PLANE LATITUDE"] = StartLatitude;
            User["PLANE LONGITUDE"] = StartLongitude;
            User["PLANE HEADING DEGREES TRUE"] = StartHeading;
            User["BRAKE PARKING POSITION"] = 1;
            LoadAircraft(Installed.Keys.OrderBy(t => t, StringComparer.Ordinal).First());
            AddTraffic("Boeing", "N401AS", "737-800", 47.52, -122.31, 3000, 180, 180, 2);
            AddTraffic("Airbus", "N320SK", "A320", 47.38, -122.30, 1200, 0, 140, 1.5);
            AddTraffic("Cessna", "N172SP", "172", 47.4455, -122.3045, GroundFeet, 90, 0, 0);
            AddTraffic("Boeing", "N767UP", "767-300", 47.62, -117.53, 10000, 270, 280, 1);

            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Console.WriteLine("Lockheed Martin® Prepar3D® v" + Version + " running, " + Installed.Count + " aircraft installed in " + folder);
            new Thread(Run) { IsBackground = true }.Start();
            while (true)
            {
                TcpClient tcp = listener.AcceptTcpClient();
                new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
            }
        }

        static Dictionary<string, Dictionary<string, string>> ReadCfg(string file)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> section = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Split(';')[0].Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("["))
                    sections[line.Trim('[', ']')] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                else if (section != null && equals > 0)
                    section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim().Trim('"');
            }
            return sections;
        }

        // A number from the aircraft's configuration; comma lists give their field at index.
        static double Cfg(Dictionary<string, Dictionary<string, string>> cfg, string section, string key, double fallback, int index = 0)
        {
            Dictionary<string, string> values;
            string value;
            double number;
            return cfg.TryGetValue(section, out values) && values.TryGetValue(key, out value) && double.TryParse(value.Split(',')[index], NumberStyles.Float, Inv, out number) ? number : fallback;
        }

        static void LoadAircraft(string title)
        {
            var cfg = Installed[title];
            bool onGround = OnGround();
            Dictionary<string, string> engines;
            User.Text["TITLE"] = title;
            User["NUMBER OF ENGINES"] = cfg.TryGetValue("GeneralEngineData", out engines) ? engines.Keys.Count(k => k.StartsWith("Engine.", StringComparison.OrdinalIgnoreCase)) : 0;
            User["DESIGN SPEED VS0"] = Cfg(cfg, "Reference Speeds", "full_flaps_stall_speed", 0) * Knots;
            User["DESIGN SPEED VS1"] = Cfg(cfg, "Reference Speeds", "flaps_up_stall_speed", 0) * Knots;
            User["STATIC CG TO GROUND"] = Cfg(cfg, "contact_points", "static_cg_height", 5);
            User["STATIC PITCH"] = Cfg(cfg, "contact_points", "static_pitch", 0);
            User["ELECTRICAL BATTERY VOLTAGE"] = Cfg(cfg, "electrical", "max_battery_voltage", 24) * 0.85;
            for (int i = 0; i < Tanks.Length; i++)
            {
                double capacity = Cfg(cfg, "fuel", TankKeys[i], 0, 3);
                User["FUEL TANK " + Tanks[i] + " CAPACITY"] = capacity;
                User["FUEL TANK " + Tanks[i] + " LEVEL"] = capacity > 0 ? 0.5 : 0;
            }
            for (int n = 1; n <= 4; n++)
                User["GENERAL ENG PCT MAX RPM:" + n] = 0;
            if (onGround)
                User["PLANE ALTITUDE"] = GroundFeet + User["STATIC CG TO GROUND"];
        }

        static void AddTraffic(string type, string id, string model, double latitude, double longitude, double feet, double heading, double knots, double turnRate)
        {
            SimObject o = new SimObject { Id = (uint)Traffic.Count + 2 };
            o.Text["ATC TYPE"] = type;
            o.Text["ATC ID"] = id;
            o.Text["ATC MODEL"] = model;
            o.Text["CATEGORY"] = "Airplane";
            o["PLANE LATITUDE"] = latitude;
            o["PLANE LONGITUDE"] = longitude;
            o["PLANE ALTITUDE"] = feet;
            o["PLANE HEADING DEGREES TRUE"] = heading;
            o["VELOCITY BODY Z"] = knots * Knots;
            o["DELTA HEADING RATE"] = turnRate;
            Traffic.Add(o);
        }

        static bool OnGround()
        {
            return User["PLANE ALTITUDE"] - GroundFeet <= User["STATIC CG TO GROUND"] + 1;
        }

        static void Serve(TcpClient tcp)
        {
            Connection connection = new Connection { Tcp = tcp, Writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" } };
            lock (Gate)
                Connections.Add(connection);
            try
            {
                StreamReader reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lock (Gate)
                    {
                        try
                        {
                            Handle(connection, line.Split('\t'));
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Request not served: " + line + ": " + e.Message);
                            connection.Send("EXC", 1);
                        }
                    }
                }
            }
            catch (IOException) { }
            lock (Gate)
                Connections.Remove(connection);
            tcp.Close();
        }

        static void Broadcast(params object[] fields)
        {
            foreach (Connection connection in Connections.Where(c => c.Open))
                connection.Send(fields);
        }

        static void Later(int milliseconds, Action action)
        {
            Task.Delay(milliseconds).ContinueWith(t => { lock (Gate) action(); });
        }

        // The sim stops, applies the change, and runs again; a reload asked for while one is under
        // way joins it.
        static void Reload(int milliseconds, Action apply)
        {
            Later(200, () =>
            {
                if (!Running)
                {
                    apply?.Invoke();
                    return;
                }
                Running = false;
                Broadcast("SYS", "Sim", 0);
                Later(milliseconds, () =>
                {
                    apply?.Invoke();
                    Running = true;
                    Broadcast("SYS", "Sim", 1);
                });
            });
        }

        static void Run()
        {
            while (true)
            {
                Thread.Sleep((int)(Tick * 1000));
                lock (Gate)
                {
                    if (!Running)
                        continue;
                    if (!Paused && !Crashed)
                    {
                        Zulu = Zulu.AddSeconds(Tick);
                        foreach (SimObject o in Traffic)
                            Move(o);
                        // The user aircraft has no flight model: it moves only by the speed and
                        // vertical speed last set, with no lift, drag, thrust or gravity, so
                        // engines, fuel and controls change nothing about its path.
                        Move(User);
                        if (OnGround())
                            User["VELOCITY BODY Z"] = User["BRAKE PARKING POSITION"] != 0 ? 0 : User["VELOCITY BODY Z"] * 0.9;
                        // A crash is judged by altitude alone: sinking below ground level at any
                        // rate crashes, while Prepar3D judges a crash by contact points and impact
                        // speed.
                        if (User["FREEZE_ALTITUDE_SET"] == 0 && User["PLANE ALTITUDE"] < GroundFeet)
                            Crash();
                    }
                    // The frame rate is always reported as 30, where Prepar3D reports the rate it
                    // actually reaches.
                    Broadcast("SYS", "Frame", 1 / Tick);
                }
            }
        }

        static void Move(SimObject o)
        {
            if (o != User)
                o["PLANE HEADING DEGREES TRUE"] = Wrap(o["PLANE HEADING DEGREES TRUE"] + o["DELTA HEADING RATE"] * Tick);
            if (o["FREEZE_LATITUDE_LONGITUDE_SET"] == 0)
            {
                double nm = o["VELOCITY BODY Z"] * Tick / 6076.12;
                double heading = o["PLANE HEADING DEGREES TRUE"] * Math.PI / 180;
                o["PLANE LATITUDE"] += nm / 60 * Math.Cos(heading);
                o["PLANE LONGITUDE"] += nm / 60 * Math.Sin(heading) / Math.Cos(o["PLANE LATITUDE"] * Math.PI / 180);
            }
            if (o["FREEZE_ALTITUDE_SET"] == 0)
                o["PLANE ALTITUDE"] += o["VERTICAL SPEED"] * Tick;
        }

        static void Crash()
        {
            if (Crashed)
                return;
            Crashed = true;
            Console.WriteLine("Crashed");
            Broadcast("SYS", "Crashed", 0);
            Later(2000, () =>
            {
                User["PLANE LATITUDE"] = StartLatitude;
                User["PLANE LONGITUDE"] = StartLongitude;
                User["PLANE HEADING DEGREES TRUE"] = StartHeading;
                User["PLANE ALTITUDE"] = GroundFeet + User["STATIC CG TO GROUND"];
                User["VELOCITY BODY Z"] = 0;
                User["VERTICAL SPEED"] = 0;
                Crashed = false;
                Broadcast("SYS", "CrashReset", 0);
                Reload(500, null);
            });
        }

        static void Handle(Connection connection, string[] m)
        {
            switch (m[0])
            {
                case "OPEN":
                    connection.Open = true;
                    connection.Send("OPEN", "Lockheed Martin® Prepar3D® v" + Version, Version, 0);
                    connection.Send("SYS", "Sim", Running ? 1 : 0);
                    Console.WriteLine("SimConnect client " + m[1] + " opened");
                    break;

                case "GET":
                    List<SimObject> objects = new List<SimObject> { User };
                    if (m[3] == "AIRCRAFT")
                        objects.AddRange(Traffic.Where(o => Distance(User, o["PLANE LATITUDE"], o["PLANE LONGITUDE"]) * 1852 <= double.Parse(m[4], Inv)));
                    for (int e = 0; e < objects.Count; e++)
                    {
                        List<object> fields = new List<object> { "DATA", m[1], m[2], objects[e].Id, e + 1, objects.Count };
                        for (int i = 6; i < m.Length; i += 3)
                            fields.Add(Value(objects[e], m[i].ToUpperInvariant(), m[i + 1].ToLowerInvariant(), m[i + 2]));
                        connection.Send(fields.ToArray());
                    }
                    break;

                case "SET":
                    SimObject target = Traffic.FirstOrDefault(o => o.Id.ToString() == m[1]) ?? User;
                    for (int i = 3; i < m.Length; i += 4)
                    {
                        if (m[i + 2].StartsWith("STRING"))
                            target.Text[m[i].ToUpperInvariant()] = m[i + 3];
                        else if (m[i + 2] != "LATLONALT")
                            Set(target, m[i].ToUpperInvariant(), double.Parse(m[i + 3], Inv) * Factor(m[i + 1].ToLowerInvariant()));
                    }
                    break;

                case "EVENT":
                    Event(connection, m[1].ToUpperInvariant(), uint.Parse(m[2]));
                    break;

                case "CHANGE":
                    LoadAircraft(m[1]);
                    Broadcast("SYS", "AircraftLoaded", 0);
                    break;

                case "SAVE":
                    new XElement("SimBase.Document", new XAttribute("Type", "Flights"),
                        new XElement("Title", m[2]), new XElement("Description", m[3]),
                        new XElement("Aircraft", User.Text["TITLE"]), new XElement("Zulu", Zulu.ToString("o", Inv)),
                        User.Num.Select(v => new XElement("SimVar", new XAttribute("Name", v.Key), new XAttribute("Value", v.Value.ToString("R", Inv)))))
                        .Save(Path.Combine(FlightsFolder, m[1]));
                    break;

                case "LOAD":
                    XElement flight = XElement.Load(Path.Combine(FlightsFolder, m[1]));
                    Reload(1500, () =>
                    {
                        LoadAircraft((string)flight.Element("Aircraft"));
                        foreach (XElement simVar in flight.Elements("SimVar"))
                            User[(string)simVar.Attribute("Name")] = double.Parse((string)simVar.Attribute("Value"), Inv);
                        Zulu = DateTime.Parse((string)flight.Element("Zulu"), Inv, DateTimeStyles.RoundtripKind);
                        Broadcast("SYS", "AircraftLoaded", 0);
                    });
                    break;

                case "WEATHER":
                    if (m[1] == "OBSERVATION")
                        User.Text["WEATHER OBSERVATION"] = m[3];
                    else if (m[1] == "RATE")
                        User["WEATHER UPDATE RATE"] = double.Parse(m[2], Inv);
                    else
                        User.Text["WEATHER MODE"] = m[1];
                    break;

                case "CRASH":
                    Crash();
                    break;

                case "DROP":
                    foreach (Connection other in Connections.Where(c => c != connection))
                        other.Tcp.Client.Shutdown(SocketShutdown.Both);
                    break;

                default:
                    connection.Send("EXC", 1);
                    break;
            }
        }

        static void Event(Connection connection, string name, uint data)
        {
            DateTime local = Zulu.AddHours(-ZoneHours);
            switch (name)
            {
                case "PAUSE_ON":
                case "PAUSE_OFF":
                    Paused = name == "PAUSE_ON";
                    Broadcast("SYS", "Pause", Paused ? 1 : 0);
                    break;

                case "FREEZE_LATITUDE_LONGITUDE_SET":
                    User[name] = data;
                    if (data == 0 && MovedWhileFrozen)
                    {
                        MovedWhileFrozen = false;
                        Reload(500, () => Broadcast("SYS", "PositionChanged", 0));
                    }
                    break;

                case "FREEZE_ALTITUDE_SET":
                case "FREEZE_ATTITUDE_SET":
                    User[name] = data;
                    break;

                case "PARKING_BRAKES":
                    User["BRAKE PARKING POSITION"] = 1 - User["BRAKE PARKING POSITION"];
                    break;

                case "NAV1_RADIO_SET":
                    // BCD digits of the frequency in 10 kHz, with or without its leading 1.
                    int tens = 0;
                    for (int shift = 16; shift >= 0; shift -= 4)
                        tens = tens * 10 + (int)((data >> shift) & 0xF);
                    User["NAV ACTIVE FREQUENCY:1"] = (tens < 10000 ? tens + 10000 : tens) / 100.0;
                    break;

                case "HEADING_GYRO_SET":
                    User["PLANE HEADING DEGREES GYRO"] = Get(User, "PLANE HEADING DEGREES MAGNETIC");
                    break;

                case "ENGINE_AUTO_START":
                    for (int n = 1; n <= User["NUMBER OF ENGINES"]; n++)
                        User["GENERAL ENG PCT MAX RPM:" + n] = 0.7;
                    break;

                case "CLOCK_HOURS_SET":
                    Zulu = local.Date.AddHours(data).AddMinutes(local.Minute).AddHours(ZoneHours);
                    Reload(500, null);
                    break;

                case "CLOCK_MINUTES_SET":
                    Zulu = local.Date.AddHours(local.Hour).AddMinutes(data).AddHours(ZoneHours);
                    Reload(500, null);
                    break;

                case "ZULU_YEAR_SET":
                    Zulu = new DateTime((int)data, 1, 1).AddDays(Math.Min(Zulu.DayOfYear, 365) - 1) + Zulu.TimeOfDay;
                    Reload(500, null);
                    break;

                case "ZULU_DAY_SET":
                    Zulu = new DateTime(Zulu.Year, 1, 1).AddDays(data - 1) + Zulu.TimeOfDay;
                    Reload(500, null);
                    break;

                case "ABORT":
                    Console.WriteLine("Exiting");
                    Broadcast("QUIT");
                    Later(300, () => Environment.Exit(0));
                    return;

                case "TD717.TRIGGEREVENT":
                    // An add-on's event: known only while its aircraft is loaded.
                    if (!User.Text["TITLE"].Contains("TFDi Design 717"))
                    {
                        connection.Send("EXC", 1);
                        return;
                    }
                    User[name] = data;
                    break;

                default:
                    // TOGGLE_JETWAY and the TOGGLE_..._FAILURE/BLOCKAGE events flip a state of that name.
                    if (!name.StartsWith("TOGGLE_"))
                    {
                        connection.Send("EXC", 1);
                        return;
                    }
                    User[name] = 1 - User[name];
                    break;
            }
            Broadcast("EVT", name, data);
        }

        // Base units: degrees, feet, feet per second, fractions (percent over 100), MHz, and as named.
        static double Factor(string units)
        {
            switch (units)
            {
                case "radians":
                case "radians per second":
                    return 180 / Math.PI;
                case "meters":
                case "meters per second":
                    return FeetPerMeter;
                case "knots":
                    return Knots;
                case "percent":
                    return 0.01;
                case "khz":
                    return 0.001;
                // Any other unit name is taken as the base unit with no conversion, so asking for
                // "feet per minute" gives feet per second; Prepar3D converts every unit it knows.
                default:
                    return 1;
            }
        }

        static string Value(SimObject o, string name, string units, string type)
        {
            Ils ils = name.StartsWith("NAV ") ? TunedIls() : null;
            switch (type)
            {
                case "LATLONALT":
                    double[] site = ils == null ? new double[3] : name.StartsWith("NAV GS") ? new[] { ils.GsLat, ils.GsLon, ils.GsFeet } : new[] { ils.LocLat, ils.LocLon, ils.LocFeet };
                    return string.Join(" ", site[0].ToString("R", Inv), site[1].ToString("R", Inv), (site[2] / FeetPerMeter).ToString("R", Inv));
                case "INT32":
                case "FLOAT64":
                    double value = Get(o, name);
                    if (name.StartsWith("NAV HAS") || name == "NAV RAW GLIDE SLOPE:1" || name == "NAV LOCALIZER:1")
                        value = ils == null ? 0 : name == "NAV RAW GLIDE SLOPE:1" ? ils.Slope : name == "NAV LOCALIZER:1" ? ils.Course : 1;
                    value = units == "bool" ? (value != 0 ? 1 : 0) : value / Factor(units);
                    return type == "INT32" ? ((int)Math.Round(value)).ToString(Inv) : value.ToString("R", Inv);
                default:
                    string text;
                    if (name == "NAV IDENT:1")
                        return ils == null ? "" : ils.Ident;
                    return o.Text.TryGetValue(name, out text) ? text : "";
            }
        }

        // A variable in base units; some are worked out from others.
        static double Get(SimObject o, string name)
        {
            switch (name)
            {
                // True and indicated airspeed and ground speed are one value here, where Prepar3D
                // makes them differ with wind, altitude and air density.
                case "AIRSPEED TRUE":
                case "AIRSPEED INDICATED":
                case "GPS GROUND SPEED":
                    return o["VELOCITY BODY Z"];
                case "PLANE HEADING DEGREES MAGNETIC":
                    return Wrap(o["PLANE HEADING DEGREES TRUE"] - MagVar);
                case "GPS GROUND TRUE TRACK":
                    return o["PLANE HEADING DEGREES TRUE"];
                // Indicated altitude is the true altitude here, with no altimeter setting or
                // temperature applied as in Prepar3D.
                case "INDICATED ALTITUDE":
                    return o["PLANE ALTITUDE"];
                case "VELOCITY WORLD Y":
                    return o["VERTICAL SPEED"];
                case "GROUND ALTITUDE":
                    // Ground elevation is the same everywhere here, where Prepar3D takes it from
                    // the terrain under the aircraft.
                    return GroundFeet;
                case "PLANE ALT ABOVE GROUND":
                    return o["PLANE ALTITUDE"] - GroundFeet;
                case "IS USER SIM":
                    return o == User ? 1 : 0;
                case "FUEL TOTAL QUANTITY":
                    return Tanks.Sum(t => o["FUEL TANK " + t + " LEVEL"] * o["FUEL TANK " + t + " CAPACITY"]);
                case "FUEL TOTAL CAPACITY":
                    return Tanks.Sum(t => o["FUEL TANK " + t + " CAPACITY"]);
                case "LOCAL TIME":
                    return Zulu.AddHours(-ZoneHours).TimeOfDay.TotalSeconds;
                case "TIME ZONE OFFSET":
                    return ZoneHours * 3600;
                case "LOCAL DAY OF YEAR":
                    return Zulu.AddHours(-ZoneHours).DayOfYear;
            }
            if (name.StartsWith("GENERAL ENG PCT MAX RPM:") && o["TOGGLE_ENGINE" + name.Substring(24) + "_FAILURE"] != 0)
                return 0;
            return o[name];
        }

        static void Set(SimObject o, string name, double value)
        {
            switch (name)
            {
                case "AIRSPEED TRUE":
                case "AIRSPEED INDICATED":
                    name = "VELOCITY BODY Z";
                    break;
                case "PLANE HEADING DEGREES MAGNETIC":
                    name = "PLANE HEADING DEGREES TRUE";
                    value += MagVar;
                    break;
                case "INDICATED ALTITUDE":
                    name = "PLANE ALTITUDE";
                    break;
                case "PLANE LATITUDE":
                case "PLANE LONGITUDE":
                    MovedWhileFrozen |= o["FREEZE_LATITUDE_LONGITUDE_SET"] != 0 && value != o[name];
                    break;
            }
            o[name] = name == "PLANE HEADING DEGREES TRUE" ? Wrap(value) : value;
        }

        static Ils TunedIls()
        {
            if (User["PARTIAL PANEL NAV1"] != 0)
                return null;
            return IlsList.Where(i => Math.Abs(i.Mhz - User["NAV ACTIVE FREQUENCY:1"]) < 0.001 && Distance(User, i.LocLat, i.LocLon) < 30)
                .OrderBy(i => Math.Abs(Wrap(Bearing(User, i.LocLat, i.LocLon) - i.Course + 180) - 180)).FirstOrDefault();
        }

        // Nautical miles and degrees true from the object to a point (flat earth: ranges here are short).
        static double Distance(SimObject o, double latitude, double longitude)
        {
            double north = latitude - o["PLANE LATITUDE"], east = (longitude - o["PLANE LONGITUDE"]) * Math.Cos(latitude * Math.PI / 180);
            return Math.Sqrt(north * north + east * east) * 60;
        }

        static double Bearing(SimObject o, double latitude, double longitude)
        {
            return Wrap(Math.Atan2((longitude - o["PLANE LONGITUDE"]) * Math.Cos(latitude * Math.PI / 180), latitude - o["PLANE LATITUDE"]) * 180 / Math.PI);
        }

        static double Wrap(double degrees)
        {
            return (degrees % 360 + 360) % 360;
        }
    }
}
