// Stand-in for X-Plane 10/11 running the program's TalvaTixX plugin (built as X-Plane.exe) and,
// built with the symbol ELITE as PROP.exe, for ELITE v9 running its TalvaTixX plugin. It replaces
// the simulator with its plugin for XPlaneInterface and ELITEv9Interface: it listens on 127.0.0.1
// (X-Plane 51600, ELITE 51700), speaks the plugin protocol of the README, keeps one aircraft's state
// in a plain simulation (position, speed, engines, fuel, battery, failures, NAV1, time, weather,
// pause), applies what it is sent and reports it back. Aircraft and ILS data come from its
// installation folder (this program's folder); every command it applies goes to Log.txt there.
// Start: mono X-Plane.exe 10|11    or    mono PROP.exe
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class SimStandIn
{
#if ELITE
    const int Port = 51700;
    const string NavData = "Nav/earth_nav.dat";
    const string SavesFolder = "Saves";
#else
    const int Port = 51600;
    const string NavData = "Resources/default data/earth_nav.dat";
    const string SavesFolder = "Output/situations";
#endif
    const double MagneticVariation = 15.0;  // east: magnetic = true - 15
    const int ZoneOffset = 28800;           // zulu - local in seconds (Pacific standard time)
    const double StaticHeight = 5.0, StaticPitch = 0.0, IdleN = 65.0;

    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    static readonly object Sync = new object();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static StreamWriter Link;
    static string Name;
    static readonly List<string[]> Navaids = new List<string[]>();
    // AI traffic: id, type, model, tail, latitude, longitude, altitude, true heading, speed (kt)
    static readonly string[][] Traffic =
    {
        new[] { "1", "Boeing", "737-800", "N512AS", "47.4455", "-122.3010", "438", "180", "0" },
        new[] { "2", "Bombardier", "Dash 8-400", "N401QX", "47.5200", "-122.3100", "4000", "340", "210" }
    };

    // Aircraft, from its .acf file (X-Plane) or Pref/TalvaTixX-Aircraft.txt (ELITE)
    static string AircraftPath;
    static int Engines;
    static double Vs0, Vs1, StartN, BatteryMax;
    static double[] Capacity;

    // State
    static double Lat = 47.4430, Lon = -122.3015, Alt, Heading = 180, Pitch, Roll, Speed, Vs;
    static bool Paused, Frozen, Gear = true, Brake = true, Starter, AutoStarting;
    static double[] Tanks, N;
    static bool[] Running;
    static double Battery;
    static int Nav1, ZuluDay;
    static double Zulu;
    static readonly Dictionary<string, int> Failures = new Dictionary<string, int>();
    static DateTime SettleAt = DateTime.MaxValue;

    static void Main(string[] args)
    {
        File.WriteAllText(Path.Combine(Root, "Log.txt"), "");
#if ELITE
        Name = "ELITE v9";
        string[] first = File.ReadAllLines(Path.Combine(Root, "Pref/TalvaTixX-Aircraft.txt"))[0].Split(';');
        LoadAircraft(first[0].Trim() + "/" + first[1].Trim());
#else
        Name = "X-Plane " + (args.Length > 0 ? args[0] : "11");
        LoadAircraft("General Aviation/Cessna 172SP/Cessna_172SP.acf");
#endif
        foreach (string line in File.ReadAllLines(Path.Combine(Root, NavData)))
        {
            string[] fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length >= 10 && (fields[0] == "4" || fields[0] == "6"))
                Navaids.Add(fields);
        }
        Alt = Ground() + StaticHeight;
        Zulu = DateTime.UtcNow.TimeOfDay.TotalSeconds;
        ZuluDay = DateTime.UtcNow.DayOfYear;

        new Thread(Simulate) { IsBackground = true }.Start();
        TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        while (true)
        {
            using (TcpClient client = listener.AcceptTcpClient())
                Serve(client);
        }
    }

    // One interface at a time; when it goes the simulator keeps running and waits for the next.
    static void Serve(TcpClient client)
    {
        NetworkStream stream = client.GetStream();
        StreamReader reader = new StreamReader(stream, Encoding.UTF8);
        lock (Sync)
        {
            Link = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            Send("hello", Name, "1.0");
            Send("state", 1);
            Send("paused", Paused ? 1 : 0);
        }
        try
        {
            string line;
            while ((line = reader.ReadLine()) != null)
                lock (Sync)
                    Apply(line.Split('\t'));
        }
        catch (IOException) { }
        lock (Sync)
            Link = null;
    }

    static void Apply(string[] f)
    {
        switch (f[0])
        {
            case "frame":
                Send("frame", Lat, Lon, Alt, Pitch, Roll, Heading, Mod(Heading - MagneticVariation), Math.Abs(Speed), Math.Abs(Speed), Vs,
                    Ground(), Math.Abs(Speed) * 0.514444, Speed < 0 ? Mod(Heading + 180) : Heading, 0, 0);
                return;
            case "condition":
                Send("condition", Csv(Tanks), Battery, Csv(N), Csv(N), (int)Mod(Zulu - ZoneOffset, 86400), ZoneOffset, LocalDay());
                return;
            case "approach":
                Approach();
                return;
            case "traffic":
                List<string[]> near = Traffic.Where(ai => Distance(Number(ai[4]), Number(ai[5])) * 1852 <= Number(f[1])).ToList();
                for (int i = 0; i < near.Count; i++)
                {
                    string[] ai = near[i];
                    Send("ai", i + 1, near.Count, ai[0], ai[1], ai[2], ai[3], ai[4], ai[5], ai[6], ai[7], Mod(Number(ai[7]) - MagneticVariation), ai[8], ai[8], 0, Ground());
                }
                return;
            case "ground":
                Send("ground", Ground());
                return;
            case "aircraft":
                Send("aircraft", AircraftPath, Engines, Vs0, Vs1, StaticHeight, StaticPitch);
                return;
        }

        if (f[0] != "weather")
            File.AppendAllText(Path.Combine(Root, "Log.txt"), string.Join("\t", f) + "\n");
        switch (f[0])
        {
            case "pause":
                if (Paused != (f[1] == "1"))
                {
                    Paused = f[1] == "1";
                    Send("paused", Paused ? 1 : 0);
                }
                break;
            case "freeze": Frozen = f[1] == "1"; break;
            case "gear": Gear = f[1] == "1"; break;
            case "brake": Brake = f[1] == "1"; break;
            case "place":
                Lat = Number(f[1]); Lon = Number(f[2]); Alt = Number(f[3]); Pitch = Number(f[4]); Roll = Number(f[5]);
                Heading = Mod(Number(f[6]) + (f[7] == "1" ? MagneticVariation : 0)); Speed = Number(f[8]); Vs = Number(f[9]);
                break;
            case "altitude": Alt = Number(f[1]); break;
            case "attitude": Pitch = Number(f[1]); Roll = Number(f[2]); break;
            case "airspeed": Speed = Number(f[1]); break;
            case "heading": Heading = Mod(Number(f[1]) + (f[2] == "1" ? MagneticVariation : 0)); break;
            case "velocity": Speed = Number(f[1]) / 1.68781; break;
            case "nav1": Nav1 = int.Parse(f[1]); break;
            case "weather": LogWeather(Convert.FromBase64String(f[1])); break;
            case "time":
                int day = LocalDay();
                Zulu = Mod(int.Parse(f[1]) * 3600 + int.Parse(f[2]) * 60 + ZoneOffset, 86400);
                ZuluDay = Zulu < ZoneOffset ? day % 365 + 1 : day;
                Settle(500);
                break;
            case "date": ZuluDay = int.Parse(f[2]); Settle(500); break;
            case "fail": Failures[f[1]] = int.Parse(f[2]); break;
            case "failures":
                Failures.Clear();
                foreach (string entry in f[1].Split(','))
                    Failures[entry.Substring(0, entry.LastIndexOf('='))] = int.Parse(entry.Substring(entry.LastIndexOf('=') + 1));
                break;
            case "fuel":
                double[] fuel = f[1].Split(',').Select(Number).ToArray();
                for (int i = 0; i < Tanks.Length; i++)
                    Tanks[i] = fuel[i];
                break;
            case "battery": Battery = Number(f[1]); break;
            case "refuel": Tanks = (double[])Capacity.Clone(); break;
            case "recharge": Battery = BatteryMax; break;
            case "starter": Starter = f[1] == "1"; break;
            case "autostart": AutoStarting = true; break;
            case "loadaircraft":
                Settle(500);
                LoadAircraft(f[1]);
                break;
            case "save": Save(Path.Combine(Root, SavesFolder, f[1])); break;
            case "load":
                Settle(1500);
                Load(Path.Combine(Root, SavesFolder, f[1]));
                break;
            case "quit": Environment.Exit(0); break;
        }
    }

    // A change the simulator has to settle: stopped now, running again after a while.
    static void Settle(int milliseconds)
    {
        Send("state", 0);
        SettleAt = DateTime.Now.AddMilliseconds(milliseconds);
    }

    static void Simulate()
    {
        const double dt = 0.05;
        while (true)
        {
            Thread.Sleep(50);
            lock (Sync)
            {
                if (SettleAt <= DateTime.Now)
                {
                    SettleAt = DateTime.MaxValue;
                    Send("state", 1);
                }
                if (Paused)
                    continue;

                Zulu += dt;
                if (Zulu >= 86400)
                {
                    Zulu -= 86400;
                    ZuluDay = ZuluDay % 365 + 1;
                }

                // Engines: the starter spins a spool up to 50%; released at or above the start
                // value (AutoStarting lights it there itself) an engine with fuel runs at idle.
                bool fuel = Tanks.Sum() > 0;
                int running = 0;
                for (int i = 0; i < Engines; i++)
                {
                    bool failed = Failures.Any(failure => failure.Value == 1 && EngineOf(failure.Key) == i);
                    if (Running[i] && (failed || !fuel))
                        Running[i] = false;
                    if (Running[i])
                        N[i] = Math.Min(IdleN, N[i] + 20 * dt);
                    else if ((Starter || AutoStarting) && !failed)
                    {
                        N[i] = Math.Min(50, N[i] + 10 * dt);
                        Running[i] = AutoStarting && N[i] >= StartN;
                    }
                    else if (!failed && fuel && N[i] >= StartN)
                        Running[i] = true;
                    else
                        N[i] = Math.Max(0, N[i] - 15 * dt);
                    running += Running[i] ? 1 : 0;
                }
                AutoStarting = AutoStarting && running < Engines;
                double burn = running * Capacity.Sum() * 0.00002 * dt;
                for (int i = 0; i < Tanks.Length && burn > 0; i++)
                {
                    double used = Math.Min(Tanks[i], burn);
                    Tanks[i] -= used;
                    burn -= used;
                }
                Battery = Math.Max(0, Math.Min(BatteryMax, Battery + BatteryMax * (Running.Contains(true) ? 0.001 : -0.0005) * dt));

                if (Frozen)
                    continue;
                double nm = Speed * dt / 3600;
                Lat += nm / 60 * Math.Cos(Heading * Math.PI / 180);
                Lon += nm / 60 * Math.Sin(Heading * Math.PI / 180) / Math.Cos(Lat * Math.PI / 180);
                Alt += Vs * dt / 60;
                if (Alt < Ground() + StaticHeight)
                {
                    Alt = Ground() + StaticHeight;
                    Vs = 0;
                }
            }
        }
    }

    // The local day of year (a 365-day year).
    static int LocalDay()
    {
        return Zulu < ZoneOffset ? (ZuluDay + 363) % 365 + 1 : ZuluDay;
    }

    // Engine index of an engine failure (X-Plane rel_engfai0.., ELITE "Engines/Engine #1"..), else -1.
    static int EngineOf(string failure)
    {
        int index;
        if (failure.StartsWith("sim/operation/failures/rel_engfai") && int.TryParse(failure.Substring(33), out index))
            return index;
        if (failure.StartsWith("Engines/Engine #") && int.TryParse(failure.Substring(16), out index))
            return index - 1;
        return -1;
    }

    // The ILS on NAV1's frequency nearest the aircraft, within its range.
    static void Approach()
    {
        string[] loc = Navaids.Where(n => n[0] == "4" && int.Parse(n[4]) == Nav1 && Distance(Number(n[1]), Number(n[2])) <= Number(n[5]))
            .OrderBy(n => Distance(Number(n[1]), Number(n[2]))).FirstOrDefault();
        if (loc == null)
        {
            Send("approach", "", Nav1, 0, 0, 0, 0, 0, 0, 0, 0, 0);
            return;
        }
        string[] gs = Navaids.FirstOrDefault(n => n[0] == "6" && n[7] == loc[7] && n[8] == loc[8]);
        if (gs == null)
            Send("approach", loc[7], Nav1, 1, 0, 0, loc[6], loc[1], loc[2], 0, 0, 0);
        else
            Send("approach", loc[7], Nav1, 1, 1, Math.Floor(Number(gs[6]) / 1000) / 100, loc[6], loc[1], loc[2], gs[1], gs[2], gs[3]);
    }

    // Terrain: the elevation of the nearest glide slope within 30 NM, else sea level.
    static double Ground()
    {
        string[] nearest = Navaids.Where(n => n[0] == "6").OrderBy(n => Distance(Number(n[1]), Number(n[2]))).FirstOrDefault();
        return nearest != null && Distance(Number(nearest[1]), Number(nearest[2])) <= 30 ? Number(nearest[3]) : 0;
    }

    static double Distance(double lat, double lon)
    {
        double dLat = (lat - Lat) * 60, dLon = (lon - Lon) * 60 * Math.Cos(Lat * Math.PI / 180);
        return Math.Sqrt(dLat * dLat + dLon * dLon);
    }

    static void LoadAircraft(string path)
    {
        AircraftPath = path;
        StartN = 25;
#if ELITE
        string line = File.ReadAllLines(Path.Combine(Root, "Pref/TalvaTixX-Aircraft.txt"))
            .First(l => l.Split(';')[0].Trim() + "/" + l.Split(';')[1].Trim() == path);
        Engines = int.Parse(line.Split(';')[2]);
        Vs0 = 50; Vs1 = 55;
        Capacity = new double[] { 100, 100 };  // ELITE reports tanks and battery in percent
        BatteryMax = 100;
#else
        double total = 0, minN1 = 0, minN2 = 0;
        List<double> ratios = new List<double>();
        Engines = 0;
        foreach (string line in File.ReadAllLines(Path.Combine(Root, "Aircraft", path)))
        {
            string[] p = line.Split(new[] { ' ' }, 3);
            if (p.Length < 3)
                continue;
            if (p[1].StartsWith("_engn/") && p[1].EndsWith("/_type"))
                Engines = Math.Max(Engines, int.Parse(p[1].Split('/')[1]) + 1);
            else if (p[1].StartsWith("acf/_tank_rat/"))
                ratios.Add(Number(p[2]));
            else if (p[1] == "acf/_m_fuel_max_tot") total = Number(p[2]);
            else if (p[1] == "acf/_min_n1") minN1 = Number(p[2]);
            else if (p[1] == "acf/_min_n2") minN2 = Number(p[2]);
            else if (p[1] == "acf/_battery_watt_hr_max") BatteryMax = Number(p[2]);
            else if (p[1] == "acf/_Vso") Vs0 = Number(p[2]);
            else if (p[1] == "acf/_Vs") Vs1 = Number(p[2]);
        }
        Capacity = ratios.Select(ratio => ratio * total).ToArray();
        double[] starts = new[] { minN1, minN2 }.Where(n => n > 0).ToArray();
        if (starts.Length > 0)
            StartN = starts.Min();
#endif
        Tanks = Capacity.Select(c => c / 2).ToArray();
        Battery = BatteryMax * 0.8;
        N = new double[Engines];
        Running = new bool[Engines];
    }

    static void Save(string file)
    {
        List<string> lines = new List<string>
        {
            "aircraft=" + AircraftPath,
            "position=" + Csv(new[] { Lat, Lon, Alt, Heading, Pitch, Roll, Speed, Vs }),
            "tanks=" + Csv(Tanks),
            "battery=" + Battery.ToString(Inv),
            "time=" + Zulu.ToString(Inv) + "," + ZuluDay,
            "nav1=" + Nav1
        };
#if !ELITE
        // X-Plane keeps failures in its situations; ELITE's saves leave them to the plugin.
        lines.Add("failures=" + string.Join(",", Failures.Select(failure => failure.Key + "=" + failure.Value)));
#endif
        File.WriteAllLines(file, lines);
    }

    static void Load(string file)
    {
        Dictionary<string, string> values = File.ReadAllLines(file).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        LoadAircraft(values["aircraft"]);
        double[] position = values["position"].Split(',').Select(Number).ToArray();
        Lat = position[0]; Lon = position[1]; Alt = position[2]; Heading = position[3]; Pitch = position[4]; Roll = position[5]; Speed = position[6]; Vs = position[7];
        Tanks = values["tanks"].Split(',').Select(Number).ToArray();
        Battery = Number(values["battery"]);
        Zulu = Number(values["time"].Split(',')[0]);
        ZuluDay = int.Parse(values["time"].Split(',')[1]);
        Nav1 = int.Parse(values["nav1"]);
        string failures;
        if (values.TryGetValue("failures", out failures))
        {
            Failures.Clear();
            foreach (string entry in failures.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                Failures[entry.Substring(0, entry.LastIndexOf('='))] = int.Parse(entry.Substring(entry.LastIndexOf('=') + 1));
        }
    }

    // The weather block as the simulator reads it, written to the log.
    static void LogWeather(byte[] w)
    {
#if ELITE
        int layers = 28;
        string text = "visibility=" + BitConverter.ToSingle(w, 0).ToString(Inv) + " temperature=" + BitConverter.ToSingle(w, 16).ToString(Inv) + " pressure=" + BitConverter.ToInt32(w, 24);
#else
        int layers = 18;
        string text = "visibility=" + BitConverter.ToSingle(w, 0).ToString(Inv) + " temperature=" + BitConverter.ToSingle(w, 6).ToString(Inv) + " pressure=" + BitConverter.ToInt32(w, 14);
#endif
        for (int i = 0; i < 3; i++)
        {
            int at = layers + i * 12;
            text += " layer" + (i + 1) + "=" + BitConverter.ToUInt16(w, at) + "-" + BitConverter.ToUInt16(w, at + 2) + "/" + BitConverter.ToUInt16(w, at + 4)
                + " wind" + (i + 1) + "=" + BitConverter.ToUInt16(w, at + 6) + "@" + BitConverter.ToUInt16(w, at + 8);
        }
        File.AppendAllText(Path.Combine(Root, "Log.txt"), "weather " + text + "\n");
    }

    static void Send(string command, params object[] values)
    {
        if (Link == null)
            return;
        try
        {
            Link.WriteLine(command + string.Concat(values.Select(value => "\t" + Convert.ToString(value, Inv))));
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    static string Csv(double[] values)
    {
        return string.Join(",", values.Select(value => value.ToString(Inv)));
    }

    static double Number(string text)
    {
        return double.Parse(text, Inv);
    }

    static double Mod(double value, double by = 360)
    {
        return ((value % by) + by) % by;
    }
}
