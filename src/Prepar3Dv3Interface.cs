/*
 * Connects the application to a Prepar3D session through SimConnect. The form's window receives
 * the library's message, pumps replies, stores flight, condition, aircraft, approach and traffic
 * state, and forwards it to the parent form. Start opens the connection, and InitDataRequest
 * registers every definition, mapping and subscription before any request runs. A sampling thread
 * and a one-second timer post requests back to the form's thread. Position samples fill History,
 * and replay writes recorded frames back to the aircraft. Client commands are refused while
 * IsUpdating is set; pushback, time, date and load handling set it, and sim starts or finished
 * pushbacks clear it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using LockheedMartin.Prepar3D.SimConnect;

namespace VeldaTor
{
    /// <summary>
    /// Windows Forms window that owns the SimConnect session. SimConnect messages are pumped on
    /// this window's thread, and every request, event and data write to the sim goes through here.
    /// </summary>
    internal class Prepar3Dv3Interface : Form, ISimulatorInterface
    {
        /// <summary>
        /// Data definition IDs for the struct-shaped definitions. Each member is registered against
        /// one struct in InitDataRequest and then filled by AddToDataDefinition calls in that
        /// struct's field order. The values run from 0 to 9, below every numbered enum in this
        /// class, so they never collide with the single-variable definitions built from REPOSITION,
        /// FAILURES and CONSUMABLES members.
        /// </summary>
        private enum DEFINITIONS
        {
            FlightStruct,
            ConditionStruct,
            AircraftStruct,
            ParkingBrakeStruct,
            GroundAltitudeStruct,
            TimeStruct,
            ApproachStruct,
            PushbackStruct,
            AITrafficStruct,
            PlaybackStruct
        }

        /// <summary>
        /// Request IDs come back in dwRequestID, and OnReceiveData switches on them to choose the
        /// struct to cast the reply to. Each request must therefore always be sent with the
        /// definition its case expects, for example POSITION with FlightStruct and GROUND_ALT with
        /// GroundAltitudeStruct. Sending another definition under one of these IDs would make the
        /// cast in OnReceiveData fail.
        /// </summary>
        private enum DATA_REQUESTS
        {
            POSITION = 0xA,
            CONDITION = 0xB,
            AIRCRAFT = 0xC,
            PARKING_BRAKE = 0xD,
            SIM_START = 0xE,
            SIM_STOP = 0xF,
            CRASH_CAUSE = 0x10,
            GROUND_ALT = 0x11,
            TIME = 0x12,
            APPROACH = 0x13,
            PUSHBACK = 0x14,
            AITRAFFIC = 0x15
        }

        /// <summary>
        /// Client event IDs, used both for subscribed system events and for events mapped to sim
        /// event names; OnReceiveEvent switches on these values. The numbering continues from
        /// DATA_REQUESTS, and each enum below carries the same sequence on. As a result, no numeric
        /// ID is shared between a request, an event or a definition anywhere in this class.
        /// </summary>
        private enum EVENTS
        {
            SIMSTATE = 0x16,
            SIMSTART = 0x17,
            SIMSTOP = 0x18,
            CRASHED = 0x19,
            CRASHRESET = 0x1A,
            FRAME = 0x1B,
            REFRESH = 0x1C,
            ABORT = 0x1D,
            PAUSE_CHANGED = 0x1E,
            PAUSE_ON = 0x1F,
            PAUSE_OFF = 0x20,
            PARKING_BRAKES = 0x21,
            POSITIONCHANGED = 0x22,
            AIRCRAFTCHANGED = 0x23,
            NAVCHANGED = 0x24,
            ENGINESTART = 0x25,
            PUSHBACK = 0x26,
            TOGGLE_JETWAY = 0x27,
            TUG_HEADING = 0x28
        }

        /// <summary>
        /// The only notification group. It carries the observed parking-brake event, and it is the
        /// group ID passed on every TransmitClientEvent call in this class.
        /// </summary>
        private enum NOTIFICATION_GROUPS
        {
            GROUP0
        }

        /// <summary>
        /// Each member is one of two kinds. Position, velocity, gear and attitude members become
        /// their own one-variable data definitions, written alone with SetDataOnSimObject. Brake,
        /// freeze, slew, gyro and NAV1 members are client events mapped to sim events and sent with
        /// TransmitClientEvent. Which kind a member is depends only on the call made for it in
        /// InitDataRequest, so moving a member between kinds means changing every call site.
        /// </summary>
        private enum REPOSITION
        {
            VELOCITY_X = 0x29,
            VELOCITY_Y = 0x2A,
            VELOCITY_Z = 0x2B,
            ACCELERATION_X = 0x2C,
            ACCELERATION_Y = 0x2D,
            ACCELERATION_Z = 0x2E,
            ROTATION_X = 0x2F,
            ROTATION_Y = 0x30,
            ROTATION_Z = 0x31,
            GEAR_CENTER = 0x32,
            GEAR_LEFT = 0x33,
            GEAR_RIGHT = 0x34,
            GEAR_TAIL = 0x35,
            GEAR_AUX = 0x36,
            BRAKES = 0x37,
            AIRSPEED_TRUE = 0x38,
            PITCH = 0x39,
            BANK = 0x3A,
            HEADINGTRUE = 0x3B,
            HEADINGMAG = 0x3C,
            LONGITUDE = 0x3D,
            LATITUDE = 0x3E,
            ALTITUDE = 0x3F,
            ALTITUDE_ABOVE_GROUND = 0x40,
            FREEZE_POSITION = 0x41,
            FREEZE_ALTITUDE = 0x42,
            FREEZE_ATTITUDE = 0x43,
            SLEW_MODE = 0x44,
            SLEW_DOWN = 0x45,
            DG_SET = 0x46,
            NAV1_SET = 0x47
        }

        /// <summary>
        /// Engine and system failures are mapped toggle events. Instrument and radio failures are
        /// one-variable definitions of partial-panel variables, and ChangeFailure writes the
        /// failure state straight into them. The values continue the shared ID sequence from
        /// REPOSITION.
        /// </summary>
        private enum FAILURES
        {
            ENGINE_1_FAIL = 0x48,
            ENGINE_1_TEMP = 0x49,
            ENGINE_2_FAIL = 0x4A,
            ENGINE_2_TEMP = 0x4B,
            ENGINE_3_FAIL = 0x4C,
            ENGINE_3_TEMP = 0x4D,
            ENGINE_4_FAIL = 0x4E,
            ENGINE_4_TEMP = 0x4F,
            ATTITUDE = 0x50,
            AIRSPEED = 0x51,
            TURN = 0x52,
            ALTIMETER = 0x53,
            VERTICAL = 0x54,
            HEADING = 0x55,
            COMPASS = 0x56,
            FUEL = 0x57,
            COM1 = 0x58,
            COM2 = 0x59,
            NAV1 = 0x5A,
            NAV2 = 0x5B,
            ADF1 = 0x5C,
            ADF2 = 0x5D,
            TRANSPONDER = 0x5E,
            VACUUM = 0x5F,
            STATIC = 0x60,
            ELECTRICAL = 0x61,
            BRAKES = 0x62,
            HYDRAULIC = 0x63,
            /// <summary>
            /// Decimal 100 equals 0x64, so this member keeps the run of unique IDs unbroken between
            /// HYDRAULIC at 0x63 and TIME.HOURS at 0x65.
            /// </summary>
            LANDING_GEAR = 100
        }

        /// <summary>
        /// Mapped to the clock-set events; the hour or minute travels as the event's data value.
        /// </summary>
        private enum TIME
        {
            HOURS = 0x65,
            MINUTES = 0x66
        }

        /// <summary>
        /// Mapped to the zulu year and day events that ChangeDate sends.
        /// </summary>
        private enum DATE
        {
            YEAR = 0x67,
            DAY = 0x68
        }

        /// <summary>
        /// Mapped only after an aircraft with a matching title loads; see InitTFDiEvents. Its value
        /// 0x75 follows CONSUMABLES.BATTERY at 0x74.
        /// </summary>
        private enum TFDI
        {
            EVT_TRIGGER = 0x75
        }

        /// <summary>
        /// Each tank and the battery become their own one-variable definition, so Refuel and
        /// Recharge can write each value separately.
        /// </summary>
        private enum CONSUMABLES
        {
            CENTER = 0x69,
            CENTER2 = 0x6A,
            CENTER3 = 0x6B,
            LEFT_MAIN = 0x6C,
            LEFT_AUX = 0x6D,
            LEFT_TIP = 0x6E,
            RIGHT_MAIN = 0x6F,
            RIGHT_AUX = 0x70,
            RIGHT_TIP = 0x71,
            EXTERNAL1 = 0x72,
            EXTERNAL2 = 0x73,
            BATTERY = 0x74
        }

        /// <summary>
        /// Field order and types in each struct must match the order of its AddToDataDefinition
        /// calls exactly, because replies are marshalled sequentially with Pack = 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct FlightStruct
        {
            /// <summary>
            /// Latitude and longitude are in degrees, and altitude below is in feet, as requested
            /// in InitDataRequest.
            /// </summary>
            public double latitude;
            public double longitude;
            public double altitude;
            /// <summary>
            /// Pitch, bank and both headings arrive in radians. POSITION stores pitch and bank
            /// negated, and headings are kept as radians.
            /// </summary>
            public double pitch;
            public double roll;
            public double headingTrue;
            public double headingMagnetic;
            /// <summary>
            /// True and indicated airspeed are in knots.
            /// </summary>
            public double airspeedTrue;
            public double airspeedIndicated;
            /// <summary>
            /// Feet per second. The POSITION handler multiplies it by 60 before storing, so History
            /// holds feet per minute.
            /// </summary>
            public double verticalVelocityIndicated;
            /// <summary>
            /// Meters. The POSITION handler converts it to feet and truncates it to a whole number.
            /// </summary>
            public double groundAltitude;
            /// <summary>
            /// Meters per second; stored without conversion.
            /// </summary>
            public double groundSpeed;
            /// <summary>
            /// Degrees, unlike the radian headings above.
            /// </summary>
            public double trueTrack;
            /// <summary>
            /// DELTA HEADING RATE in radians per second; it is replayed unchanged as turnRate.
            /// </summary>
            public double turnRate;
            /// <summary>
            /// INCIDENCE BETA in radians; stored as Slip.
            /// </summary>
            public double slip;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ConditionStruct
        {
            /// <summary>
            /// Gallons. FuelPercentage is this value over maxTotalFuel, rounded to the nearest
            /// whole percent.
            /// </summary>
            public double currentTotalFuel;
            public double maxTotalFuel;
            /// <summary>
            /// Volts. It is scaled into BatteryPercentage against the selected aircraft's
            /// MaxBattery.
            /// </summary>
            public double voltage;
            /// <summary>
            /// Percent of maximum RPM for each engine. A value above 20 counts that engine as
            /// running in EnginesRunning.
            /// </summary>
            public double engine1Rpm;
            public double engine2Rpm;
            public double engine3Rpm;
            public double engine4Rpm;
            /// <summary>
            /// Local sim time in seconds, read as INT32. ChangeDate adds it to the chosen date to
            /// find the zulu day.
            /// </summary>
            public int localTime;
            /// <summary>
            /// Zone offset in seconds. It is added to local time, not subtracted, when the zulu day
            /// is formed.
            /// </summary>
            public int timeOffset;
            /// <summary>
            /// Local day of the year; stored in LocalDayOfYear and not otherwise used here.
            /// </summary>
            public int localDayOfYear;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct AircraftStruct
        {
            /// <summary>
            /// The string size must match the STRING256 definition. Likewise, the 8- and 32-byte
            /// strings below match STRING8 and STRING32.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0x100)]
            public string variation;
            /// <summary>
            /// Replaces SelectedAircraft.NumberOfEngines on each read and decides how many engines
            /// the failure list holds.
            /// </summary>
            public int numberOfEngines;
            /// <summary>
            /// VS0 and VS1 are requested in feet per second, and ApproachSpeed is derived from the
            /// larger of their scaled values.
            /// </summary>
            public double vs0;
            public double vs1;
            /// <summary>
            /// Static CG To Ground in feet. It is added to the target altitude whenever
            /// SetAboveGroundAltitude places the aircraft.
            /// </summary>
            public double staticHeight;
            /// <summary>
            /// Static pitch in radians. Every reposition, altitude, airspeed and heading change
            /// writes it back as the pitch.
            /// </summary>
            public double staticPitch;
            /// <summary>
            /// Nonzero means the parking brake is set; it seeds ParkingBrakesEngaged on each
            /// aircraft read.
            /// </summary>
            public int parkingBrake;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ParkingBrakesStruct
        {
            /// <summary>
            /// Nonzero means set. This is the only field of the small definition read after each
            /// brake notification.
            /// </summary>
            public int parkingBrake;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct PushbackStruct
        {
            /// <summary>
            /// True heading in radians at the moment the pushback starts; it seeds PushbackHeading
            /// for the turn phase.
            /// </summary>
            public double heading;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct GroundAltitudeStruct
        {
            /// <summary>
            /// Meters. The GROUND_ALT handler converts it to feet before calling
            /// SetAboveGroundAltitude.
            /// </summary>
            public double altitude;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TimeStruct
        {
            public int hours;
            public int minutes;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ApproachStruct
        {
            /// <summary>
            /// The NAV1 ident as an 8-char string. It is compared with CurrentNavIdent to decide
            /// whether a new approach must be built.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=8)]
            public string navIdent;
            /// <summary>
            /// NAV1 active frequency in kHz; stored as the approach frequency and later retuned
            /// through GetBCDFrequency.
            /// </summary>
            public int frequency;
            /// <summary>
            /// Nonzero flags. A glide slope makes the reply count as an approach, while localizer
            /// alone only stops the current approach from being cleared.
            /// </summary>
            public int hasLocalizer;
            public int hasGlideSlope;
            /// <summary>
            /// NAV RAW GLIDE SLOPE in degrees, stored as the approach's glide slope.
            /// </summary>
            public double slope;
            /// <summary>
            /// NAV LOCALIZER in degrees, stored as the approach heading.
            /// </summary>
            public double heading;
            /// <summary>
            /// Filled from NAV VOR LATLONALT. Only its latitude and longitude are copied into the
            /// approach.
            /// </summary>
            public SIMCONNECT_DATA_LATLONALT localizerPosition;
            /// <summary>
            /// Its altitude arrives in meters and is converted to feet to give the approach
            /// altitude.
            /// </summary>
            public SIMCONNECT_DATA_LATLONALT glideSlopePosition;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct AIAircraftStruct
        {
            /// <summary>
            /// The four strings come first, each 32 chars to match STRING32. Type and model are
            /// joined for the display name, and id becomes the tail number.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0x20)]
            public string type;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0x20)]
            public string id;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0x20)]
            public string model;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=0x20)]
            public string category;
            /// <summary>
            /// Position is in degrees and feet, headings in radians, and airspeeds in knots, as for
            /// the user aircraft.
            /// </summary>
            public double latitude;
            public double longitude;
            public double altitude;
            public double headingTrue;
            public double headingMagnetic;
            public double airspeedTrue;
            public double airspeedIndicated;
            /// <summary>
            /// VELOCITY WORLD Y in feet per second; multiplied by 60 when the traffic entry is
            /// built.
            /// </summary>
            public double verticalVelocity;
            /// <summary>
            /// Meters; converted to feet for the traffic entry.
            /// </summary>
            public double groundAltitude;
            /// <summary>
            /// Nonzero marks the user's own aircraft, which is left out of the traffic list.
            /// </summary>
            public int isUserSim;
        }

        /// <summary>
        /// Only written to the sim, never read back. SetDataOnSimObject sends the fields in
        /// declaration order, which must match the PlaybackStruct definition. Unlike FlightStruct,
        /// vertical speed comes before indicated airspeed here, so copying code from the POSITION
        /// handler needs care with the order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct PlaybackStruct
        {
            public double latitude;
            public double longitude;
            public double altitude;
            public double pitch;
            public double roll;
            public double headingTrue;
            public double headingMagnetic;
            public double airspeedTrue;
            /// <summary>
            /// Feet per second, so the stored feet-per-minute values are divided by 60 before every
            /// write.
            /// </summary>
            public double verticalVelocityIndicated;
            public double airspeedIndicated;
            /// <summary>
            /// Indicated Altitude in feet. Every replay write fills it with the recorded true
            /// altitude.
            /// </summary>
            public double altitudeIndicated;
            /// <summary>
            /// Gyro heading in radians. Every replay write fills it with the recorded magnetic
            /// heading.
            /// </summary>
            public double headingIndicated;
            /// <summary>
            /// Radians per second, copied unchanged from the recorded frame.
            /// </summary>
            public double turnRate;
        }

        /// <summary>
        /// The application name from the open reply; it is null until that reply arrives. GetSaves
        /// picks the save folder from it, and every printed error begins with it.
        /// </summary>
        public string SimulatorName { get; private set; }

        /// <summary>
        /// Major and minor SimConnect versions from the open reply, joined with a dot; for example,
        /// 4 and 0 give "4.0".
        /// </summary>
        public string ConnectivityVersion { get; private set; }

        /// <summary>
        /// The save-file extension. GetSaves compares lower-cased extensions with it, and
        /// SaveFlight and LoadFlight append it to the name.
        /// </summary>
        public string FileExtension =>
            ".fxml";

        /// <summary>
        /// Recorded position frames, sized once in the constructor from FlightDataFrequency and
        /// filled by POSITION replies.
        /// </summary>
        public FlightHistory History { get; private set; }

        /// <summary>
        /// Samples per second. It sets the sampling period in FlightTimer, the replay step rate in
        /// UpdatePlayback and the playback length in seconds. History keeps the size it was given
        /// in the constructor, so a later change does not resize it.
        /// </summary>
        public int FlightDataFrequency { get; set; }

        /// <summary>
        /// The record for the loaded aircraft, found by title. Each AIRCRAFT reply overwrites its
        /// engine count, approach speed, static height and static pitch. It is unset until the
        /// first AIRCRAFT reply, and the reposition, altitude and condition paths read it.
        /// </summary>
        public AircraftData SelectedAircraft { get; private set; }

        public string SelectedVariation { get; private set; }

        /// <summary>
        /// Rounded percent of total fuel from the last condition reply.
        /// </summary>
        public int FuelPercentage { get; private set; }

        public int BatteryPercentage { get; private set; }

        /// <summary>
        /// 1 when every tested engine is above 20% RPM and not marked failed, otherwise 0.
        /// </summary>
        public uint EnginesRunning { get; private set; }

        /// <summary>
        /// Local sim time and zone offset in seconds from the last condition reply; ChangeDate
        /// reads both.
        /// </summary>
        public int LocalTimeInSeconds { get; private set; }

        public int TimeOffsetInSeconds { get; private set; }

        public int LocalDayOfYear { get; private set; }

        /// <summary>
        /// The active NAV1 approach, or null. Live approach replies, replay seeking and
        /// StopPlayback all replace it, and each change is sent to clients.
        /// </summary>
        public ApproachData CurrentApproach { get; private set; }

        /// <summary>
        /// The raw data of the last pause event. Any nonzero value counts as paused and stops
        /// position recording once History holds a frame.
        /// </summary>
        public uint IsPaused { get; private set; }

        /// <summary>
        /// Stored setting that the sim-start path reapplies through UseLiveWeather.
        /// </summary>
        public bool UsingLiveWeather { get; set; }

        public string NearestMetar { get; set; }

        /// <summary>
        /// Stored failure states. ChangeFailure compares against them before sending toggle events,
        /// so they must match what the sim currently shows.
        /// </summary>
        public FailureState Failures { get; set; }

        /// <summary>
        /// Set while a pushback, a time or date change or a sim load is in progress. Most commands
        /// then refuse to run and report "active" to the caller.
        /// </summary>
        public bool IsUpdating { get; private set; }

        /// <summary>
        /// Message ID handed to SimConnect. The library posts it to this window when data is
        /// waiting, and DefWndProc answers it with ReceiveMessage.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x402;

        /// <summary>
        /// The owner form. It receives every update, notification and printed message from this
        /// class.
        /// </summary>
        private VeldaTorForm parent;

        /// <summary>
        /// Null before Start, after CloseConnection and after a failed dispatch. A new instance is
        /// created on each Start, including reconnects.
        /// </summary>
        private SimConnect simConnect;
        /// <summary>
        /// Set by CloseConnection and by a sim quit. While it is true, message pumping, the
        /// timer-driven requests and the sampling loop stop using the connection; Start clears it.
        /// </summary>
        private bool ShuttingDown;

        /// <summary>
        /// Background thread running FlightTimer. A new thread is created each time sampling
        /// restarts, after a sim start or a replay.
        /// </summary>
        private Thread FlightTimerThread;
        /// <summary>
        /// Loop condition of FlightTimer. Clearing it ends sampling after the current wait.
        /// OnReceiveEvent also tests it to decide whether sampling must be restarted on a sim
        /// start.
        /// </summary>
        private bool ShouldFly = false;
        /// <summary>
        /// Wait handle for FlightTimer. Each wait normally times out, and a signal ends the loop.
        /// It is replaced together with the thread.
        /// </summary>
        private AutoResetEvent flightTimerEvent;

        /// <summary>
        /// One-second, auto-resetting timer that polls condition, approach and traffic through
        /// UpdateCondition.
        /// </summary>
        private System.Timers.Timer ConditionTimer;
        /// <summary>
        /// Live-weather refresh timer, recreated each time live weather is switched on.
        /// </summary>
        private System.Timers.Timer WeatherTimer;
        /// <summary>
        /// One-shot timer armed when the sim stops. It fires CheckForLoading unless a sim start
        /// stops it first.
        /// </summary>
        private System.Timers.Timer LoadTimer;

        /// <summary>
        /// True from StartPlayback until StopPlayback or CloseConnection. While set, position
        /// replies are not recorded.
        /// </summary>
        private bool Playingback;
        /// <summary>
        /// True only while replay is advancing; OnReceiveEventFrame calls UpdatePlayback only then.
        /// </summary>
        private bool PlaybackRunning = false;
        /// <summary>
        /// Replay position in frames relative to the newest frame: 0 is the newest, -1 the one
        /// before it, and so on down to 1 - History.Count.
        /// </summary>
        private int PlaybackTime = 0;
        /// <summary>
        /// Fractional recorded frames that UpdatePlayback has accumulated but not yet applied.
        /// </summary>
        private double PlaybackFrameCount = 0;

        /// <summary>
        /// Local copy of the brake state, needed because PARKING_BRAKES toggles the brake. It is
        /// refreshed from AIRCRAFT and PARKING_BRAKE replies.
        /// </summary>
        private bool ParkingBrakesEngaged;
        /// <summary>
        /// Ident from the last approach reply. An empty value makes the next reply with a glide
        /// slope build a new approach.
        /// </summary>
        private string CurrentNavIdent = string.Empty;

        /// <summary>
        /// Target altitude in feet. It is kept across the asynchronous ground-altitude request so
        /// that SetAboveGroundAltitude can use it when the reply arrives.
        /// </summary>
        private double RequestedAltitude;
        /// <summary>
        /// The newest position sample, null until the first POSITION reply. Live weather and the
        /// traffic range and relative altitude read it.
        /// </summary>
        private FlightData CurrentData;

        /// <summary>
        /// Set by a stationary reposition. The next sim-running event finishes the reposition by
        /// calling ChangeAltitude, and SetAboveGroundAltitude clears the flag.
        /// </summary>
        private bool Repositioning = false;

        /// <summary>
        /// Set by the pushback heading reply. Each frame event then calls Pushback until both
        /// phases have run out.
        /// </summary>
        private bool PushingBack = false;
        /// <summary>
        /// True heading in radians; it is advanced every frame of the turn phase and written back
        /// to the aircraft.
        /// </summary>
        private double PushbackHeading;
        /// <summary>
        /// Seconds of straight reversing left; it is reduced by one frame time per frame.
        /// </summary>
        private double PushbackStraightTime;
        /// <summary>
        /// Seconds of turning left; the turn phase starts only once the straight time is used up.
        /// </summary>
        private double PushbackTurnTime;
        /// <summary>
        /// Turn rate in radians per second, carrying the sign of the requested angle.
        /// </summary>
        private double PushbackTurnAngle;
        
        /// <summary>
        /// Gates both the mapping of the publisher trigger event and every send through it.
        /// </summary>
        private bool TFDiInitialized = false;

        /// <summary>
        /// Only stores settings and builds state; no connection is opened until Start is called.
        /// </summary>
        public Prepar3Dv3Interface(VeldaTorForm parent, int frequency)
        {
            this.parent = parent;

            // The failure list exists before any aircraft is known. The first AIRCRAFT reply calls
            // UpdateEngines if its engine count differs from the list.
            Failures = new FailureState();
            Failures.LoadFSX(0);

            FlightDataFrequency = frequency;
            // History is sized from the sample frequency; the second argument is 60.
            History = new FlightHistory(FlightDataFrequency, 60);
        }

        /// <summary>
        /// Opens the session. Replies arrive later as window messages, so success here only means
        /// the library accepted the window handle. On any failure a message is printed and the
        /// parent is told the sim quit.
        /// </summary>
        public void Start()
        {
            // A reconnect after a connection error starts again from a closed connection.
            ShuttingDown = false;
            try
            {
                // The window handle ties SimConnect's notifications to this form's thread. Reading
                // Handle creates the window handle if it does not exist yet.
                simConnect = new SimConnect("TalvaTixX", this.Handle, WM_USER_SIMCONNECT, null, 0U);
                // Every definition and mapping must be registered on this connection before any
                // request or write uses it.
                InitDataRequest();
            }
            catch (COMException)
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

        /// <summary>
        /// Registers handlers, struct types, data definitions, event mappings and subscriptions,
        /// then asks once for the aircraft and the approach. Variables added to each struct
        /// definition must follow that struct's field order. A failure part way through is only
        /// printed, leaving the rest of the registrations undone.
        /// </summary>
        private void InitDataRequest()
        {
            try
            {
                // Handlers attach to the new SimConnect object created by each Start, so a
                // reconnect does not attach them twice to one object.
                simConnect.OnRecvOpen += OnReceiveOpen;
                simConnect.OnRecvQuit += OnReceiveQuit;
                simConnect.OnRecvException += OnReceiveException;
                simConnect.OnRecvSimobjectDataBytype += OnReceiveData;
                simConnect.OnRecvEvent += OnReceiveEvent;
                simConnect.OnRecvEventFrame += OnReceiveEventFrame;

                // RegisterDataDefineStruct tells the managed wrapper which struct to use for each
                // definition ID, for both replies and writes. The casts in OnReceiveData and the
                // PlaybackStruct writes rely on these registrations.
                simConnect.RegisterDataDefineStruct<FlightStruct>(DEFINITIONS.FlightStruct);
                simConnect.RegisterDataDefineStruct<ConditionStruct>(DEFINITIONS.ConditionStruct);
                simConnect.RegisterDataDefineStruct<AircraftStruct>(DEFINITIONS.AircraftStruct);
                simConnect.RegisterDataDefineStruct<ParkingBrakesStruct>(DEFINITIONS.ParkingBrakeStruct);
                simConnect.RegisterDataDefineStruct<GroundAltitudeStruct>(DEFINITIONS.GroundAltitudeStruct);
                simConnect.RegisterDataDefineStruct<ApproachStruct>(DEFINITIONS.ApproachStruct);
                simConnect.RegisterDataDefineStruct<PushbackStruct>(DEFINITIONS.PushbackStruct);
                simConnect.RegisterDataDefineStruct<PlaybackStruct>(DEFINITIONS.PlaybackStruct);
                simConnect.RegisterDataDefineStruct<AIAircraftStruct>(DEFINITIONS.AITrafficStruct);

                //Misc.
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // These fifteen variables fill FlightStruct in field order; adding one means
                // adding a field at the same position in the struct.
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "Plane Pitch Degrees", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "Plane Bank Degrees", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "Plane Heading Degrees True", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "Plane Heading Degrees Magnetic", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "Airspeed True", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "Airspeed Indicated", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "Vertical Speed", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "Ground Altitude", "meters", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "GPS GROUND SPEED", "meters per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "GPS GROUND TRUE TRACK", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "DELTA HEADING RATE", "radians per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.FlightStruct, "INCIDENCE BETA", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                // Ten variables fill ConditionStruct; the last three are INT32 to match its int
                // fields.
                simConnect.AddToDataDefinition(DEFINITIONS.ConditionStruct, "Fuel Total Quantity", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ConditionStruct, "Fuel Total Capacity", "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ConditionStruct, "Electrical Battery Voltage", "volts", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ConditionStruct, "General Eng Pct Max Rpm:1", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ConditionStruct, "General Eng Pct Max Rpm:2", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ConditionStruct, "General Eng Pct Max Rpm:3", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ConditionStruct, "General Eng Pct Max Rpm:4", "percent", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ConditionStruct, "Local Time", "seconds", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ConditionStruct, "Time Zone Offset", "seconds", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ConditionStruct, "Local Day Of Year", "number", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                //Repositioning
                simConnect.AddToDataDefinition(REPOSITION.VELOCITY_X, "Velocity Body X", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Each reposition variable is its own definition ID, so a single double or int can
                // be written to it alone.
                simConnect.AddToDataDefinition(REPOSITION.VELOCITY_Y, "Velocity Body Y", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.VELOCITY_Z, "Velocity Body Z", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // The accelerations and rotation velocities are declared in feet per second as
                // well, and only zeros are written to them here.
                simConnect.AddToDataDefinition(REPOSITION.ACCELERATION_X, "Acceleration Body X", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.ACCELERATION_Y, "Acceleration Body Y", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.ACCELERATION_Z, "Acceleration Body Z", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.ROTATION_X, "Rotation Velocity Body X", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.ROTATION_Y, "Rotation Velocity Body Y", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.ROTATION_Z, "Rotation Velocity Body Z", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.AIRSPEED_TRUE, "Airspeed True", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Gear positions are INT32, so the values written to them are int literals such as
                // 2 and 1, not doubles.
                simConnect.AddToDataDefinition(REPOSITION.GEAR_CENTER, "Gear Position:0", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.GEAR_LEFT, "Gear Position:1", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.GEAR_RIGHT, "Gear Position:2", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.GEAR_TAIL, "Gear Position:3", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.GEAR_AUX, "Gear Position:4", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // PARKING_BRAKES is a toggle event, not a variable; ParkingBrakesEngaged decides
                // when to send it.
                simConnect.MapClientEventToSimEvent(REPOSITION.BRAKES, "PARKING_BRAKES");
                simConnect.AddToDataDefinition(REPOSITION.PITCH, "Plane Pitch Degrees", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.BANK, "Plane Bank Degrees", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.HEADINGTRUE, "Plane Heading Degrees True", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.HEADINGMAG, "Plane Heading Degrees Magnetic", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.LONGITUDE, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.LATITUDE, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.ALTITUDE, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(REPOSITION.ALTITUDE_ABOVE_GROUND, "Plane Alt Above Ground", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Freeze events take 1 to set and 0 to release, carried in TransmitClientEvent's
                // data value.
                simConnect.MapClientEventToSimEvent(REPOSITION.FREEZE_POSITION, "FREEZE_LATITUDE_LONGITUDE_SET");
                simConnect.MapClientEventToSimEvent(REPOSITION.FREEZE_ALTITUDE, "FREEZE_ALTITUDE_SET");
                simConnect.MapClientEventToSimEvent(REPOSITION.FREEZE_ATTITUDE, "FREEZE_ATTITUDE_SET");
                simConnect.MapClientEventToSimEvent(REPOSITION.SLEW_MODE, "SLEW_SET");
                simConnect.MapClientEventToSimEvent(REPOSITION.SLEW_DOWN, "SLEW_ALTIT_DN_FAST");
                // HEADING_GYRO_SET is sent with data 0 after heading, altitude or replay changes.
                simConnect.MapClientEventToSimEvent(REPOSITION.DG_SET, "HEADING_GYRO_SET");
                // NAV1_RADIO_SET receives the value returned by Utilities.GetBCDFrequency as its
                // data.
                simConnect.MapClientEventToSimEvent(REPOSITION.NAV1_SET, "NAV1_RADIO_SET");

                //Aircraft Configuration
                simConnect.AddToDataDefinition(DEFINITIONS.AircraftStruct, "Title", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // These seven variables fill AircraftStruct, starting with Title as a 256-char
                // string.
                simConnect.AddToDataDefinition(DEFINITIONS.AircraftStruct, "Number Of Engines", "number", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AircraftStruct, "Design Speed VS0", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AircraftStruct, "Design Speed VS1", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AircraftStruct, "Static CG To Ground", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AircraftStruct, "Static Pitch", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AircraftStruct, "Brake Parking Position", "position", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Mapped so the sim's own brake toggles reach OnReceiveEvent, which then reads the
                // brake position.
                simConnect.MapClientEventToSimEvent(EVENTS.PARKING_BRAKES, "parking_brakes");
                // The sim's parking-brake event is only observed (not masked), and each
                // notification triggers a fresh brake-position read.
                simConnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP0, EVENTS.PARKING_BRAKES, false);
                // A one-field definition, so a brake notification fetches only the brake position.
                simConnect.AddToDataDefinition(DEFINITIONS.ParkingBrakeStruct, "Brake Parking Position", "position", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Ground altitude in meters. SetAboveGroundAltitude expects feet, so the reply is
                // converted first.
                simConnect.AddToDataDefinition(DEFINITIONS.GroundAltitudeStruct, "Ground Altitude", "meters", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                //Engine Start
                simConnect.MapClientEventToSimEvent(EVENTS.ENGINESTART, "ENGINE_AUTO_START");

                //Failures
                simConnect.MapClientEventToSimEvent(FAILURES.ENGINE_1_FAIL, "TOGGLE_ENGINE1_FAILURE");
                // Engine failures are toggles, and ChangeFailure sends them only when the stored
                // state changes.
                simConnect.MapClientEventToSimEvent(FAILURES.ENGINE_2_FAIL, "TOGGLE_ENGINE2_FAILURE");
                simConnect.MapClientEventToSimEvent(FAILURES.ENGINE_3_FAIL, "TOGGLE_ENGINE3_FAILURE");
                simConnect.MapClientEventToSimEvent(FAILURES.ENGINE_4_FAIL, "TOGGLE_ENGINE4_FAILURE");
                // Partial-panel variables take the failure state directly as an INT32 value.
                simConnect.AddToDataDefinition(FAILURES.ATTITUDE, "PARTIAL PANEL ATTITUDE", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.AIRSPEED, "PARTIAL PANEL AIRSPEED", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.TURN, "PARTIAL PANEL TURN COORDINATOR", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.ALTIMETER, "PARTIAL PANEL ALTIMETER", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.VERTICAL, "PARTIAL PANEL VERTICAL VELOCITY", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.HEADING, "PARTIAL PANEL HEADING", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.COMPASS, "PARTIAL PANEL COMPASS", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.FUEL, "PARTIAL PANEL FUEL INDICATOR", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.COM1, "PARTIAL PANEL COMM1", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.COM2, "PARTIAL PANEL COMM2", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.NAV1, "PARTIAL PANEL NAV1", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.NAV2, "PARTIAL PANEL NAV2", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.ADF1, "PARTIAL PANEL ADF1", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.ADF2, "PARTIAL PANEL ADF2", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(FAILURES.TRANSPONDER, "PARTIAL PANEL TRANSPONDER1", "enum", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Vacuum, static, electrical, brake and hydraulic failures are toggles too, sent
                // with data 0.
                simConnect.MapClientEventToSimEvent(FAILURES.VACUUM, "TOGGLE_VACUUM_FAILURE");
                simConnect.MapClientEventToSimEvent(FAILURES.STATIC, "TOGGLE_STATIC_PORT_BLOCKAGE");
                simConnect.MapClientEventToSimEvent(FAILURES.ELECTRICAL, "TOGGLE_ELECTRICAL_FAILURE");
                simConnect.MapClientEventToSimEvent(FAILURES.BRAKES, "TOGGLE_TOTAL_BRAKE_FAILURE");
                simConnect.MapClientEventToSimEvent(FAILURES.HYDRAULIC, "TOGGLE_HYDRAULIC_FAILURE");

                //Consumables
                simConnect.AddToDataDefinition(CONSUMABLES.CENTER, "Fuel Tank Center Level", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Levels use "percent over 100", a fraction where 1.0 is a full tank.
                simConnect.AddToDataDefinition(CONSUMABLES.CENTER2, "Fuel Tank Center2 Level", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(CONSUMABLES.CENTER3, "Fuel Tank Center3 Level", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(CONSUMABLES.LEFT_MAIN, "Fuel Tank Left Main Level", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(CONSUMABLES.LEFT_AUX, "Fuel Tank Left Aux Level", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(CONSUMABLES.LEFT_TIP, "Fuel Tank Left Tip Level", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(CONSUMABLES.RIGHT_MAIN, "Fuel Tank Right Main Level", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(CONSUMABLES.RIGHT_AUX, "Fuel Tank Right Aux Level", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(CONSUMABLES.RIGHT_TIP, "Fuel Tank Right Tip Level", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(CONSUMABLES.EXTERNAL1, "Fuel Tank External1 Level", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(CONSUMABLES.EXTERNAL2, "Fuel Tank External2 Level", "percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Battery voltage is read as part of ConditionStruct and also defined here as a
                // writable single value for Recharge.
                simConnect.AddToDataDefinition(CONSUMABLES.BATTERY, "Electrical Battery Voltage", "volts", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                //Time
                simConnect.MapClientEventToSimEvent(TIME.HOURS, "CLOCK_HOURS_SET");
                // Clock events take the hour or minute as the event data value.
                simConnect.MapClientEventToSimEvent(TIME.MINUTES, "CLOCK_MINUTES_SET");
                // ZULU_YEAR_SET and ZULU_DAY_SET receive the year and the zulu day of year
                // computed in ChangeDate.
                simConnect.MapClientEventToSimEvent(DATE.YEAR, "ZULU_YEAR_SET");
                simConnect.MapClientEventToSimEvent(DATE.DAY, "ZULU_DAY_SET");

                //Approach
                simConnect.AddToDataDefinition(DEFINITIONS.ApproachStruct, "Nav Ident:1", null, SIMCONNECT_DATATYPE.STRING8, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Eight variables fill ApproachStruct, all from NAV1 (the ":1" index), in field
                // order.
                simConnect.AddToDataDefinition(DEFINITIONS.ApproachStruct, "NAV ACTIVE FREQUENCY:1", "kHz", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ApproachStruct, "NAV HAS LOCALIZER:1", "bool", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ApproachStruct, "NAV HAS GLIDE SLOPE:1", "bool", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ApproachStruct, "NAV RAW GLIDE SLOPE:1", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ApproachStruct, "NAV LOCALIZER:1", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // LATLONALT fills a SIMCONNECT_DATA_LATLONALT field, and its unit string is empty.
                simConnect.AddToDataDefinition(DEFINITIONS.ApproachStruct, "NAV VOR LATLONALT:1", "", SIMCONNECT_DATATYPE.LATLONALT, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.ApproachStruct, "NAV GS LATLONALT:1", "", SIMCONNECT_DATATYPE.LATLONALT, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                //Pushback
                simConnect.AddToDataDefinition(DEFINITIONS.PushbackStruct, "Plane Heading Degrees True", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                //Playback
                simConnect.AddToDataDefinition(DEFINITIONS.PlaybackStruct, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Thirteen playback variables in PlaybackStruct order, with vertical speed before
                // indicated airspeed.
                simConnect.AddToDataDefinition(DEFINITIONS.PlaybackStruct, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.PlaybackStruct, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.PlaybackStruct, "Plane Pitch Degrees", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.PlaybackStruct, "Plane Bank Degrees", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.PlaybackStruct, "Plane Heading Degrees True", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.PlaybackStruct, "Plane Heading Degrees Magnetic", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.PlaybackStruct, "Airspeed True", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.PlaybackStruct, "Vertical Speed", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.PlaybackStruct, "Airspeed Indicated", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.PlaybackStruct, "Indicated Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.PlaybackStruct, "Plane Heading Degrees Gyro", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.PlaybackStruct, "DELTA HEADING RATE", "radians per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                //AI Traffic
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "ATC TYPE", null, SIMCONNECT_DATATYPE.STRING32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Fourteen variables fill AIAircraftStruct; the four strings come first as 32-char
                // fields.
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "ATC ID", null, SIMCONNECT_DATATYPE.STRING32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "ATC MODEL", null, SIMCONNECT_DATATYPE.STRING32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "Category", null, SIMCONNECT_DATATYPE.STRING32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "Plane Heading Degrees True", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "Plane Heading Degrees Magnetic", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "Airspeed True", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "Airspeed Indicated", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "VELOCITY WORLD Y", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "Ground Altitude", "meters", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Is User Sim lets the traffic handler skip the user's own aircraft in the radius
                // query.
                simConnect.AddToDataDefinition(DEFINITIONS.AITrafficStruct, "Is User Sim", "Bool", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                //Misc.
                simConnect.MapClientEventToSimEvent(EVENTS.PAUSE_ON, "PAUSE_ON");
                // Pause is set or cleared with these two events in every method of this class.
                simConnect.MapClientEventToSimEvent(EVENTS.PAUSE_OFF, "PAUSE_OFF");
                simConnect.MapClientEventToSimEvent(EVENTS.REFRESH, "REFRESH_SCENERY");
                // ABORT is the event RemoteShutdown sends.
                simConnect.MapClientEventToSimEvent(EVENTS.ABORT, "ABORT");
                // TOGGLE_JETWAY is forwarded unchanged by ToggleJetway.
                simConnect.MapClientEventToSimEvent(EVENTS.TOGGLE_JETWAY, "TOGGLE_JETWAY");

                //System Events
                simConnect.SubscribeToSystemEvent(EVENTS.SIMSTATE, "Sim");
                // The "Sim" subscription feeds SIMSTATE, whose data of 1 means running; that event
                // drives the start and stop handling in OnReceiveEvent.
                simConnect.SubscribeToSystemEvent(EVENTS.CRASHED, "Crashed");
                simConnect.SubscribeToSystemEvent(EVENTS.CRASHRESET, "CrashReset");
                // Frame arrives once per sim frame with the frame rate, through
                // OnReceiveEventFrame, and drives pushback and replay.
                simConnect.SubscribeToSystemEvent(EVENTS.FRAME, "Frame");
                // PositionChanged is forwarded straight to the parent.
                simConnect.SubscribeToSystemEvent(EVENTS.POSITIONCHANGED, "PositionChanged");
                // AircraftLoaded triggers a fresh AircraftStruct request.
                simConnect.SubscribeToSystemEvent(EVENTS.AIRCRAFTCHANGED, "AircraftLoaded");
                // Pause events carry the pause state in dwData, which is stored in IsPaused.
                simConnect.SubscribeToSystemEvent(EVENTS.PAUSE_CHANGED, "Pause");

                // Every transmit marked GROUPID_IS_PRIORITY uses this highest priority.
                simConnect.SetNotificationGroupPriority(NOTIFICATION_GROUPS.GROUP0, SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST);
                // The first aircraft read sets SelectedAircraft, which the reposition, altitude
                // and condition code depend on.
                simConnect.RequestDataOnSimObjectType(DATA_REQUESTS.AIRCRAFT, DEFINITIONS.AircraftStruct, 0U, SIMCONNECT_SIMOBJECT_TYPE.USER);
                // An initial approach read; UpdateCondition repeats it every second once the sim
                // runs.
                simConnect.RequestDataOnSimObjectType(DATA_REQUESTS.APPROACH, DEFINITIONS.ApproachStruct, 0U, SIMCONNECT_SIMOBJECT_TYPE.USER);

            }
            catch (Exception ex)
            {
                // Errors after connecting are only printed. The connection stays open with
                // whatever registrations succeeded.
                Print(SimulatorName + " Interface Error (3): " + ex.Message + "\n\n");
            }
        }

        /// <summary>
        /// Runs on the form's thread for every window message, so all SimConnect replies are
        /// handled on that thread.
        /// </summary>
        [HandleProcessCorruptedStateExceptions] 
        protected override void DefWndProc(ref Message m)
        {
            // Only the custom SimConnect message is pumped here; all other messages go to the
            // default handler. HandleProcessCorruptedStateExceptions allows the
            // AccessViolationException below to be caught.
            if (m.Msg != WM_USER_SIMCONNECT)
            {
                base.DefWndProc(ref m);
                return;
            }

            // A message can still arrive after the connection is disposed; it is ignored then.
            if (simConnect != null)
            {
                try
                {
                    // While ShuttingDown is set, the message is consumed without reading the
                    // connection.
                    if (!ShuttingDown)
                    {
                        simConnect.ReceiveMessage();
                    }
                }
                catch (COMException)
                {
                    // A COM failure tears the connection down and immediately calls Start again to
                    // reconnect.
                    CloseConnection();
                    Shutdown();
                    Print("Connection error. Attempting to reconnect...");
                    // Start creates a new connection and registers everything again. If that
                    // fails, the parent is told the sim quit.
                    Start();
                }
                catch (KeyNotFoundException)
                {
                    // A missing key during dispatch is handled by reloading the aircraft list.
                    parent.ReloadAircraft();
                }
                catch (AccessViolationException)
                {
                    // An access violation closes the connection unless a close is already under
                    // way.
                    if (!ShuttingDown)
                    {
                        CloseConnection();
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure disposes the connection and runs the same path as a sim
                    // quit.
                    if (simConnect != null)
                    {
                        // Disposed and nulled first, so the CloseConnection run by OnReceiveQuit
                        // finds no connection and only its flag changes take effect.
                        simConnect.Dispose();
                        simConnect = null;
                    }
                    Print(SimulatorName + " Interface Error (1): " + ex.Message + "\n\n");
                    // Null arguments are acceptable because OnReceiveQuit does not read its
                    // parameters.
                    OnReceiveQuit(null, null);
                }
            }
        }

        /// <summary>
        /// Public close. Unlike OnReceiveQuit, it prints nothing and does not tell the parent the
        /// sim quit.
        /// </summary>
        public void Shutdown()
        {
            CloseConnection();
        }

        /// <summary>
        /// Asks the sim to exit by sending ABORT with DEFAULT flags; nothing is sent after a close
        /// has begun.
        /// </summary>
        public void RemoteShutdown()
        {
            if (!ShuttingDown)
            {
                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.ABORT, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.DEFAULT);
            }
        }

        /// <summary>
        /// Runway overload. CalculatePosition turns the runway and position name into coordinates,
        /// then the aircraft is moved while frozen, with gear and brake set for a stationary or
        /// moving start. It ends by pausing the sim and notifying the parent.
        /// </summary>
        public void Reposition(RunwayData runway, string icao, string position, bool tuneApproach, Client client)
        {
            // Refused during an update; only the calling client is told the sim is "active".
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            // Clearing the ident makes the next approach reply with a glide slope build a new
            // approach, even for the same station.
            CurrentNavIdent = string.Empty;

            if (tuneApproach)
            {
                // NAV1 is tuned before the move, with the event data carrying the converted
                // frequency.
                int frequency = Utilities.GetBCDFrequency(runway.Frequency);
                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.NAV1_SET, (uint)frequency, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
            PositionData newPosition = Utilities.CalculatePosition(runway, position);

            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_OFF, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            // Both Reposition overloads first unpause, lift the aircraft to 50000 ft and freeze
            // position, altitude and attitude. They then zero all body motion before writing the
            // new location, and unfreeze only after every value is set.
            simConnect.SetDataOnSimObject(REPOSITION.ALTITUDE, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 50000.0);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_POSITION, 1U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ALTITUDE, 1U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ATTITUDE, 1U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_X, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_Y, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ACCELERATION_X, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ACCELERATION_Y, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ACCELERATION_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ROTATION_X, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ROTATION_Y, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ROTATION_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);

            // For a stationary target, the real altitude is not written here. Repositioning is set
            // instead, and when the sim next reports running, OnReceiveEvent calls ChangeAltitude,
            // which measures the ground and places the aircraft on it. A moving target gets its
            // altitude written directly.
            RequestedAltitude = newPosition.Altitude;
            if (newPosition.IsMoving == 0)
            {
                Repositioning = true;

                // Stationary placements write 2 to every gear position and moving placements write
                // 1. SetAboveGroundAltitude also writes 2 when it puts the aircraft on the ground.
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_CENTER, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 2);
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_LEFT, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 2);
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_RIGHT, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 2);
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_TAIL, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 2);
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_AUX, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 2);
                // PARKING_BRAKES toggles, so it is sent only when the current state is wrong.
                // Stationary placements end with the brake set, and moving placements end with it
                // released.
                if (!ParkingBrakesEngaged)
                {
                    simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.BRAKES, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                }
            }
            else
            {
                simConnect.SetDataOnSimObject(REPOSITION.ALTITUDE, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, newPosition.Altitude);

                simConnect.SetDataOnSimObject(REPOSITION.GEAR_CENTER, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1);
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_LEFT, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1);
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_RIGHT, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1);
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_TAIL, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1);
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_AUX, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1);
                if (ParkingBrakesEngaged)
                {
                    simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.BRAKES, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                }
            }

            simConnect.SetDataOnSimObject(REPOSITION.PITCH, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, SelectedAircraft.StaticPitch);
            simConnect.SetDataOnSimObject(REPOSITION.BANK, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            // Written unconverted to the radian heading definition, so CalculatePosition must
            // return the heading in radians.
            simConnect.SetDataOnSimObject(REPOSITION.HEADINGTRUE, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, newPosition.Heading);
            simConnect.SetDataOnSimObject(REPOSITION.LONGITUDE, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, newPosition.Longitude);
            simConnect.SetDataOnSimObject(REPOSITION.LATITUDE, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, newPosition.Latitude);
            // Body velocities are zeroed again after the location write, and forward velocity is
            // then set only for a moving start.
            simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_X, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_Y, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            // IsMoving is used as a 0/1 multiplier, so a stationary placement gets zero forward
            // velocity.
            simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, SelectedAircraft.ApproachSpeed * newPosition.IsMoving);
            simConnect.SetDataOnSimObject(REPOSITION.ACCELERATION_X, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ACCELERATION_Y, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ACCELERATION_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ROTATION_X, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ROTATION_Y, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ROTATION_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);

            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_POSITION, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ALTITUDE, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ATTITUDE, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            // A moving placement runs unpaused for 100 ms before pausing, so the sim can apply the
            // new velocity first.
            if (1 == newPosition.IsMoving)
            {
                Thread.Sleep(100);
            }
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_ON, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            parent.PositionChanged();
        }

        /// <summary>
        /// Places the aircraft at the given coordinates without touching gear, brakes or NAV1, and
        /// CurrentNavIdent is kept. Like the runway overload, a stationary target defers its
        /// altitude to the sim-start path.
        /// </summary>
        public void Reposition(PositionData newPosition, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_OFF, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.SetDataOnSimObject(REPOSITION.ALTITUDE, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 50000.0);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_POSITION, 1U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ALTITUDE, 1U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ATTITUDE, 1U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_X, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_Y, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ACCELERATION_X, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ACCELERATION_Y, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ACCELERATION_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ROTATION_X, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ROTATION_Y, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ROTATION_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);

            RequestedAltitude = newPosition.Altitude;
            if (newPosition.IsMoving == 0)
            {
                Repositioning = true;
            }
            else
            {
                simConnect.SetDataOnSimObject(REPOSITION.ALTITUDE, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, newPosition.Altitude);
            }

            simConnect.SetDataOnSimObject(REPOSITION.PITCH, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, SelectedAircraft.StaticPitch);
            simConnect.SetDataOnSimObject(REPOSITION.BANK, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            // This overload writes magnetic heading, while the runway overload writes true heading
            // from CalculatePosition.
            simConnect.SetDataOnSimObject(REPOSITION.HEADINGMAG, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, newPosition.Heading);
            simConnect.SetDataOnSimObject(REPOSITION.LONGITUDE, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, newPosition.Longitude);
            simConnect.SetDataOnSimObject(REPOSITION.LATITUDE, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, newPosition.Latitude);
            simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_X, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_Y, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, SelectedAircraft.ApproachSpeed * newPosition.IsMoving);
            simConnect.SetDataOnSimObject(REPOSITION.ACCELERATION_X, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ACCELERATION_Y, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ACCELERATION_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ROTATION_X, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ROTATION_Y, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.SetDataOnSimObject(REPOSITION.ROTATION_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);

            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_POSITION, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ALTITUDE, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ATTITUDE, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            parent.PositionChanged();

            // This overload pauses 500 ms after notifying the parent, and it blocks the calling
            // thread while it waits.
            Thread.Sleep(500);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_ON, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }

        /// <summary>
        /// Pauses the sim, stores the target and asks for the ground altitude. The write happens in
        /// SetAboveGroundAltitude when the reply arrives, and altitude is in feet.
        /// </summary>
        public void ChangeAltitude(double altitude, Client client)
        {
            // Altitude changes are refused during an update unless a reposition is pending. The
            // pending reposition calls this method itself while IsUpdating may still be set.
            if (!Repositioning && IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            // The sim is paused before the request is sent and stays paused after the altitude is
            // written.
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_ON, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            RequestedAltitude = altitude;
            // The altitude is applied only when the GROUND_ALT reply reaches
            // SetAboveGroundAltitude.
            simConnect.RequestDataOnSimObjectType(DATA_REQUESTS.GROUND_ALT, DEFINITIONS.GroundAltitudeStruct, 0U, SIMCONNECT_SIMOBJECT_TYPE.USER);
        }

        /// <summary>
        /// Places the aircraft at RequestedAltitude plus its static CG-to-ground height. If the
        /// ground is at or above the request, it places it on the ground with gear set to 2
        /// instead. For example, a request of 500 ft over ground at 800 ft with height 6 gives 806
        /// ft. Both inputs are in feet, because the reply is converted from meters. Clears
        /// Repositioning.
        /// </summary>
        private void SetAboveGroundAltitude(double groundAltitude)
        {
            // If the ground is below the request, the request stands. For example, 3000 ft over
            // ground at 800 ft with height 6 gives 3006 ft, and the gear is left untouched.
            double aboveGround = RequestedAltitude + SelectedAircraft.StaticHeight;
            if (groundAltitude >= RequestedAltitude)
            {
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_CENTER, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 2);
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_LEFT, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 2);
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_RIGHT, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 2);
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_TAIL, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 2);
                simConnect.SetDataOnSimObject(REPOSITION.GEAR_AUX, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 2);
                aboveGround = groundAltitude + SelectedAircraft.StaticHeight;
            }

            simConnect.SetDataOnSimObject(REPOSITION.PITCH, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, SelectedAircraft.StaticPitch);
            simConnect.SetDataOnSimObject(REPOSITION.BANK, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            // The heading gyro is realigned after the attitude write.
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.DG_SET, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.SetDataOnSimObject(REPOSITION.ALTITUDE, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, aboveGround);
            // Clearing the flag here means a later ChangeAltitude goes back through the IsUpdating
            // check.
            Repositioning = false;
        }

        /// <summary>
        /// Writes true airspeed in knots, per the AIRSPEED_TRUE definition. The sim is paused
        /// first, and attitude is reset to static pitch and zero bank.
        /// </summary>
        public void ChangeAirspeed(double airspeed, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_ON, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.SetDataOnSimObject(REPOSITION.AIRSPEED_TRUE, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, airspeed);
            simConnect.SetDataOnSimObject(REPOSITION.PITCH, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, SelectedAircraft.StaticPitch);
            simConnect.SetDataOnSimObject(REPOSITION.BANK, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
        }

        /// <summary>
        /// Takes degrees and converts them to radians for the magnetic heading definition; for
        /// example, 90 becomes about 1.5708. The gyro is then realigned.
        /// </summary>
        public void ChangeHeading(double heading, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_ON, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.SetDataOnSimObject(REPOSITION.HEADINGMAG, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, Utilities.DegreesToRadians(heading));
            simConnect.SetDataOnSimObject(REPOSITION.PITCH, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, SelectedAircraft.StaticPitch);
            simConnect.SetDataOnSimObject(REPOSITION.BANK, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 0.0);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.DG_SET, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }

        /// <summary>
        /// Computes the two phase times, releases the brake, unpauses and asks for the current
        /// heading. The per-frame Pushback does the motion once the reply arrives.
        /// </summary>
        public void BeginPushback(int pushbackDistance, int pushbackAngle, int pushbackRadius, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }
            // IsUpdating stays set for the whole pushback and blocks other commands. Pushback
            // clears it when both phases have run out.
            IsUpdating = true;

            // The pushback speed is in feet per second to match the body-velocity units. Straight
            // time is distance / speed: 100 ft takes about 17.05 s.
            double pushbackSpeed = 5.8666667;
            PushbackStraightTime = pushbackDistance / pushbackSpeed;
            // The turn time is the arc length (angle in radians × radius) divided by speed, and
            // the turn rate is the angle divided by that time in radians per second. For example,
            // 90° at radius 50 gives 1.5708 × 50 / 5.8667 ≈ 13.39 s at about 0.117 rad/s. A zero
            // angle or radius gives zero turn time, so Pushback skips the turn phase.
            PushbackTurnTime = Math.Abs(Utilities.DegreesToRadians(pushbackAngle) * pushbackRadius / pushbackSpeed);
            // The rate keeps the sign of pushbackAngle, because the time above is taken as an
            // absolute value. For example, -90 at radius 50 gives about -0.117 rad/s, and the
            // heading decreases during the turn.
            PushbackTurnAngle = Utilities.DegreesToRadians(pushbackAngle) / PushbackTurnTime;

            // The brake is toggled only when it is set, so a released brake stays released.
            if (ParkingBrakesEngaged)
            {
                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.BRAKES, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }

            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_OFF, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            // Motion starts only when the heading reply sets PushingBack; each sim frame then
            // calls Pushback.
            simConnect.RequestDataOnSimObjectType(DATA_REQUESTS.PUSHBACK, DEFINITIONS.PushbackStruct, 0U, SIMCONNECT_SIMOBJECT_TYPE.USER);
        }

        /// <summary>
        /// Sent without an IsUpdating check.
        /// </summary>
        public void ToggleJetway(Client client)
        {
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.TOGGLE_JETWAY, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }

        /// <summary>
        /// Switches to global weather and applies the single observation string from
        /// WeatherState.ToFSXMetar, with a first argument of 0.
        /// </summary>
        public void ChangeWeather(WeatherState weather, Client client)
        {
            simConnect.WeatherSetModeGlobal();
            simConnect.WeatherSetObservation(0U, weather.ToFSXMetar());
        }

        /// <summary>
        /// Turning live weather on applies every downloaded report for the aircraft's position and
        /// arms the ten-minute refresh. Turning it off only stops the timer and leaves the current
        /// weather in place. Either way, clients are then sent the weather state.
        /// </summary>
        public void UseLiveWeather(bool enabled, Client client)
        {
            UsingLiveWeather = enabled;
            if (enabled)
            {
                simConnect.WeatherSetModeCustom();
                simConnect.WeatherSetDynamicUpdateRate(5U);

                string metarName;
                // Reads CurrentData, so it relies on at least one position sample having arrived.
                List<string> metars = LiveMetarProcessor.FSXGetLiveMetar(CurrentData.Longitude, CurrentData.Latitude, out metarName);
                if (metars != null)
                {
                    foreach (string metar in metars)
                    {
                        if (metar.Contains("RMK"))
                        {
                            // Everything from "RMK" on is dropped before the report is applied.
                            string substring = metar.Substring(0, metar.IndexOf("RMK")).TrimEnd(new char[0]);
                            // Reports are applied one by one in list order, each with a first
                            // argument of 0.
                            simConnect.WeatherSetObservation(0U, substring);
                        }
                        else
                        {
                            simConnect.WeatherSetObservation(0U, metar);
                        }
                    }

                    // Live weather is refreshed every 600000 ms (10 minutes). If the download
                    // fails, live weather is switched back off and clients are told.
                    WeatherTimer?.Dispose();
                    // A new timer replaces the old one each time live weather is switched on, so
                    // one refresh timer runs at a time.
                    WeatherTimer = new System.Timers.Timer(600000.0);
                    WeatherTimer.Elapsed += UpdateLiveWeather;
                    WeatherTimer.Enabled = true;
                }
                else
                {
                    UsingLiveWeather = false;
                    Print("Unable to download METAR data. Weather service may be temporarily down, please try again in a little while.");
                    parent.SendMetarFail(null);
                }
                // metarName comes from the out parameter, so it is stored even when the download
                // fails.
                NearestMetar = metarName;
            }
            else if (WeatherTimer != null)
            {
                WeatherTimer.Stop();
            }
            parent.SendWeather(null);
        }

        /// <summary>
        /// Sets the clock hours, then the minutes, and raises IsUpdating. For example, 14 and 30
        /// send 14 to CLOCK_HOURS_SET and 30 to CLOCK_MINUTES_SET. The update ends when the sim
        /// next reports it is running.
        /// </summary>
        public void ChangeTime(int hours, int minutes, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }
            IsUpdating = true;
            // Clients are told an update started; the matching "end" is sent from OnReceiveEvent.
            parent.SimUpdating("start", null);

            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, TIME.HOURS, (uint)hours, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, TIME.MINUTES, (uint)minutes, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }

        public void ChangeDate(int dayOfYear, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }
            // IsUpdating is released by the next sim start event, which OnReceiveEvent handles.
            IsUpdating = true;
            parent.SimUpdating("start", null);

            DateTime now = DateTime.Now;
            int year = now.Year;
            // A leap year is replaced by the previous year, and the day is clamped to 1–365, so
            // day 365 is always 31 December.
            year = DateTime.IsLeapYear(year) ? (year - 1) : year;

            dayOfYear = Math.Min(Math.Max(dayOfYear, 1), 365);
            DateTime datetime = new DateTime(year, 1, 1, 0, 0, 0).AddDays(dayOfYear - 1);
            // The sim's local seconds plus its zone offset are added to the chosen date, so the
            // day sent to ZULU_DAY_SET is the zulu day. For example, day 100 at local 82800 s
            // (23:00) with offset 3600 rolls over to day 101.
            DateTime zuluDatetime = datetime.AddSeconds(LocalTimeInSeconds + TimeOffsetInSeconds);

            // The year sent is the one chosen above, not the year of zuluDatetime. So when the
            // offset rolls day 365 over, the day sent becomes 1 while the year stays the same.
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, DATE.YEAR, (uint)year, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, DATE.DAY, (uint)zuluDatetime.Date.DayOfYear, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }

        /// <summary>
        /// categoryIndex and failureIndex address AvailableFailures by position, and the names
        /// stored at those positions choose the sim action. Engine states are treated as 0 or 1 by
        /// EnginesRunning.
        /// </summary>
        public void ChangeFailure(int categoryIndex, int failureIndex, int state, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                // The caller is re-sent the stored failures, so its view returns to the unchanged
                // state.
                parent.SendFailures(client);
                return;
            }

            // The TOGGLE_* sim events flip state rather than set it, so a request is forwarded
            // only when it differs from the stored state. Re-sending an unchanged state would
            // invert the sim's failure. The stored state is updated before the switch, so names
            // that match no case still change the stored value.
            if (state != Failures.AvailableFailures[categoryIndex].Failures[failureIndex])
            {
                Failures.AvailableFailures[categoryIndex].Failures[failureIndex] = state;
                string categoryName = Failures.AvailableFailures.Keys[categoryIndex];
                string failureName = Failures.AvailableFailures[categoryIndex].Failures.Keys[failureIndex];
                switch (categoryName)
                {
                    case "Engines":
                        switch (failureName)
                        {
                            // Engine toggles carry no data; only the stored state records which
                            // way each one was flipped.
                            case "Engine #4":
                                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, FAILURES.ENGINE_4_FAIL, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                return;

                            case "Engine #3":
                                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, FAILURES.ENGINE_3_FAIL, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                return;

                            case "Engine #2":
                                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, FAILURES.ENGINE_2_FAIL, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                return;

                            case "Engine #1":
                                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, FAILURES.ENGINE_1_FAIL, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                return;
                        }
                        break;

                    case "Systems":
                        switch (failureName)
                        {
                            case "Brakes":
                                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, FAILURES.BRAKES, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                return;

                            case "Electrical":
                                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, FAILURES.ELECTRICAL, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                return;

                            case "Static":
                                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, FAILURES.STATIC, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                return;

                            case "Vacuum":
                                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, FAILURES.VACUUM, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                                return;
                        }
                        break;

                    case "Radios":
                        switch (failureName)
                        {
                            case "Transponder":
                                // Radio and instrument failures write state itself to the
                                // partial-panel variable, so these are set rather than toggled.
                                simConnect.SetDataOnSimObject(FAILURES.TRANSPONDER, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, state);
                                return;

                            case "ADF":
                                // The ADF entry writes ADF1.
                                simConnect.SetDataOnSimObject(FAILURES.ADF1, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, state);
                                return;

                            case "NAV1":
                                simConnect.SetDataOnSimObject(FAILURES.NAV1, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, state);
                                return;

                            case "NAV2":
                                simConnect.SetDataOnSimObject(FAILURES.NAV2, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, state);
                                return;

                            case "COM1":
                                simConnect.SetDataOnSimObject(FAILURES.COM1, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, state);
                                return;

                            case "COM2":
                                simConnect.SetDataOnSimObject(FAILURES.COM2, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, state);
                                return;
                        }
                        break;

                    case "Instruments":
                        switch (failureName)
                        {
                            case "AI":
                                simConnect.SetDataOnSimObject(FAILURES.ATTITUDE, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, state);
                                return;

                            case "TC":
                                simConnect.SetDataOnSimObject(FAILURES.TURN, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, state);
                                return;

                            case "VSI":
                                simConnect.SetDataOnSimObject(FAILURES.VERTICAL, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, state);
                                return;

                            case "DG":
                                simConnect.SetDataOnSimObject(FAILURES.HEADING, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, state);
                                return;

                            case "ALT":
                                simConnect.SetDataOnSimObject(FAILURES.ALTIMETER, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, state);
                                return;

                            case "ASI":
                                simConnect.SetDataOnSimObject(FAILURES.AIRSPEED, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, state);
                                return;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Sets every failure to 0 through ChangeFailure, so only entries that are currently
        /// nonzero send anything. A toggle goes out for each engine or system that was failed.
        /// </summary>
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

        public void ChangeAircraft(AircraftData aircraft, string variation, Client client)
        {
            // Only the variation title is used to change the vehicle.
            simConnect.ChangeVehicle(variation);
        }

        public void Refuel(Client client)
        {
            // The tank levels are in "percent over 100", so 1.0 fills each tank.
            simConnect.SetDataOnSimObject(CONSUMABLES.CENTER, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1.0);
            simConnect.SetDataOnSimObject(CONSUMABLES.CENTER2, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1.0);
            simConnect.SetDataOnSimObject(CONSUMABLES.CENTER3, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1.0);
            simConnect.SetDataOnSimObject(CONSUMABLES.LEFT_MAIN, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1.0);
            simConnect.SetDataOnSimObject(CONSUMABLES.LEFT_AUX, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1.0);
            simConnect.SetDataOnSimObject(CONSUMABLES.LEFT_TIP, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1.0);
            simConnect.SetDataOnSimObject(CONSUMABLES.RIGHT_MAIN, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1.0);
            simConnect.SetDataOnSimObject(CONSUMABLES.RIGHT_AUX, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1.0);
            simConnect.SetDataOnSimObject(CONSUMABLES.RIGHT_TIP, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1.0);
            simConnect.SetDataOnSimObject(CONSUMABLES.EXTERNAL1, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1.0);
            simConnect.SetDataOnSimObject(CONSUMABLES.EXTERNAL2, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, 1.0);
        }

        public void Recharge(Client client)
        {
            // The battery is set to MaxBattery volts, which reads as 100% on the scale above.
            simConnect.SetDataOnSimObject(CONSUMABLES.BATTERY, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, SelectedAircraft.MaxBattery);
        }

        /// <summary>
        /// Engine failures are cleared before ENGINE_AUTO_START is sent with data 1, and clients
        /// get the updated failure list in between.
        /// </summary>
        public void AutoStart(Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            FailuresCategory category = Failures.AvailableFailures["Engines"];
            for (int i = 0; i < category.Failures.Count; i++)
            {
                // The category index 3 is hard-coded here. It must stay the position of the
                // "Engines" key in AvailableFailures, or the loop will reset a different category.
                ChangeFailure(3, i, 0, client);
            }
            parent.SendFailures(null);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.ENGINESTART, 1U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }

        /// <summary>
        /// Any nonzero isPaused pauses and 0 unpauses, with DEFAULT flags. During an update, the
        /// caller is re-sent the current pause state instead.
        /// </summary>
        public void SetPaused(int isPaused, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                parent.SendPause(client);
            }
            else if (isPaused != 0)
            {
                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_ON, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.DEFAULT);
            }
            else
            {
                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_OFF, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.DEFAULT);
            }
        }

        /// <summary>
        /// Enters replay. It stops sampling and polling, clears traffic, freezes and pauses the
        /// aircraft, and resets the replay counters. PlaybackTime keeps its previous value.
        /// </summary>
        public void StartPlayback(Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                parent.UpdatePlaybackState("stop");
                return;
            }

            // Clearing ShouldFly ends the FlightTimer loop, so no live position samples are
            // requested during replay. Traffic is cleared and the condition timer is stopped for
            // the same span.
            ShouldFly = false;
            parent.UpdateTraffic(null);
            parent.SendTraffic(null);
            ConditionTimer.Stop();
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_POSITION, 1U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ALTITUDE, 1U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ATTITUDE, 1U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_ON, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.DEFAULT);

            // From here on, POSITION replies are dropped because Playingback is set.
            Playingback = true;
            PlaybackRunning = false;
            PlaybackFrameCount = 0.0;
            // The playback length is in seconds, rounded up. For example, 125 frames at 10 Hz
            // gives 13.
            parent.SetPlaybackLength((int)Math.Ceiling((double)History.Count / FlightDataFrequency));
            parent.UpdatePlaybackState("start");
        }

        /// <summary>
        /// Leaves replay without an IsUpdating check. PlaybackTime keeps its value for the next
        /// replay.
        /// </summary>
        public void StopPlayback(Client client)
        {
            Playingback = false;
            PlaybackRunning = false;

            // Leaving replay writes the newest recorded frame back to the aircraft, so flight
            // resumes where the recording ended, not where replay stopped.
            FlightData lastFrame = History.GetLastFrame();

            PlaybackStruct playbackStruct;
            playbackStruct.latitude = lastFrame.Latitude;
            playbackStruct.longitude = lastFrame.Longitude;
            playbackStruct.altitude = lastFrame.Altitude;
            playbackStruct.pitch = -lastFrame.Pitch;
            playbackStruct.roll = -lastFrame.Roll;
            playbackStruct.headingTrue = lastFrame.HeadingTrue;
            playbackStruct.headingMagnetic = lastFrame.HeadingMagnetic;
            playbackStruct.airspeedTrue = lastFrame.AirSpeedTrue;
            playbackStruct.verticalVelocityIndicated = lastFrame.VerticalVelocityIndicated / 60.0;
            playbackStruct.airspeedIndicated = lastFrame.AirSpeedIndicated;
            playbackStruct.altitudeIndicated = lastFrame.Altitude;
            playbackStruct.headingIndicated = lastFrame.HeadingMagnetic;
            playbackStruct.turnRate = lastFrame.TurnRate;
            simConnect.SetDataOnSimObject(DEFINITIONS.PlaybackStruct, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, playbackStruct);

            // If History's current approach differs from the one shown during replay, NAV1 is
            // retuned and clients are updated.
            if (History.CurrentApproach != CurrentApproach)
            {
                CurrentApproach = History.CurrentApproach;
                if (CurrentApproach != null)
                {
                    uint frequency = (uint)Utilities.GetBCDFrequency(CurrentApproach.Frequency);
                    simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.NAV1_SET, frequency, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.DEFAULT);
                }
                parent.SendApproach(CurrentApproach, null);
            }

            // The aircraft is left paused but unfrozen, at the newest recorded state.
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_ON, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.DEFAULT);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_POSITION, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ALTITUDE, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ATTITUDE, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);

            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.DG_SET, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);

            // A new sampling thread is started because the earlier loop has already exited. The
            // AutoResetEvent is replaced with it.
            ShouldFly = true;
            FlightTimerThread = new Thread(FlightTimer);
            flightTimerEvent = new AutoResetEvent(false);
            FlightTimerThread.Start();
            // Polling stopped in StartPlayback resumes here, along with sampling.
            ConditionTimer.Start();
            parent.UpdatePlaybackState("stop");
        }

        /// <summary>
        /// At PlaybackTime 0 nothing happens. The client must first move back with SetPlaybackTime.
        /// </summary>
        public void RunPlayback(Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                parent.UpdatePlaybackState("pause");
                return;
            }

            // PlaybackTime counts frames back from the newest frame, so 0 is live and negative
            // values lie in the past. Play starts only from a past position.
            if (0 > PlaybackTime)
            {
                // The fraction is reset so the first step is counted from a clean start.
                PlaybackFrameCount = 0.0;
                PlaybackRunning = true;

                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_OFF, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.DEFAULT);
                parent.UpdatePlaybackState("play");
            }
        }

        /// <summary>
        /// Also called by UpdatePlayback at the end of the recording and by CheckForLoading; it has
        /// no IsUpdating check.
        /// </summary>
        public void PausePlayback(Client client)
        {
            PlaybackRunning = false;

            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_ON, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.DEFAULT);
            parent.UpdatePlaybackState("pause");
        }

        /// <summary>
        /// Seeks to time frames before the newest and writes that frame to the aircraft. For
        /// example, with 600 frames, -1000 becomes -599 and -30 stays -30, which is three seconds
        /// back at 10 Hz.
        /// </summary>
        public void SetPlaybackTime(int time, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                // The caller is re-sent the frame and time currently in effect.
                parent.UpdatePlaybackTime(History.GetFrameAtTime(PlaybackTime), PlaybackTime);
                return;
            }

            // The lower bound 1 - Count is the oldest recorded frame; with 600 frames it is -599.
            // The value is not clamped above, so a positive time is passed through as given.
            PlaybackTime = Math.Max(time, 1 - History.Count);
            // The approach in effect at that time is looked up in History before the frame is
            // read.
            History.SetApproachForTime(PlaybackTime);
            if (History.CurrentApproach != CurrentApproach)
            {
                CurrentApproach = History.CurrentApproach;
                if (CurrentApproach != null)
                {
                    uint frequency = (uint)Utilities.GetBCDFrequency(CurrentApproach.Frequency);
                    simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.NAV1_SET, frequency, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.DEFAULT);
                }
                parent.SendApproach(CurrentApproach, null);
            }

            FlightData frameAtTime = History.GetFrameAtTime(PlaybackTime);
            PlaybackStruct playbackStruct;
            playbackStruct.latitude = frameAtTime.Latitude;
            playbackStruct.longitude = frameAtTime.Longitude;
            playbackStruct.altitude = frameAtTime.Altitude;
            // Pitch and roll are negated back from their stored form.
            playbackStruct.pitch = -frameAtTime.Pitch;
            playbackStruct.roll = -frameAtTime.Roll;
            playbackStruct.headingTrue = frameAtTime.HeadingTrue;
            playbackStruct.headingMagnetic = frameAtTime.HeadingMagnetic;
            playbackStruct.airspeedTrue = frameAtTime.AirSpeedTrue;
            playbackStruct.verticalVelocityIndicated = frameAtTime.VerticalVelocityIndicated / 60.0;
            playbackStruct.airspeedIndicated = frameAtTime.AirSpeedIndicated;
            playbackStruct.altitudeIndicated = frameAtTime.Altitude;
            playbackStruct.headingIndicated = frameAtTime.HeadingMagnetic;
            playbackStruct.turnRate = frameAtTime.TurnRate;
            simConnect.SetDataOnSimObject(DEFINITIONS.PlaybackStruct, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, playbackStruct);
            parent.UpdatePlaybackTime(frameAtTime, PlaybackTime);
        }

        /// <summary>
        /// Lists save names without their extension from the sim's folder under the user's Personal
        /// folder. If the folder is missing, Directory.GetFiles throws and the exception reaches
        /// the caller.
        /// </summary>
        public List<string> GetSaves()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The folder is chosen by the application name received on open. Any name other than
            // the v5, v4 and v3 names falls back to the v2 folder.
            if (SimulatorName.Equals("Lockheed Martin® Prepar3D® v5"))
            {
                path = path + @"\Prepar3D v5 Files\";
            }
            else if (SimulatorName.Equals("Lockheed Martin® Prepar3D® v4"))
            {
                path = path + @"\Prepar3D v4 Files\";
            }
            else if (SimulatorName.Equals("Lockheed Martin® Prepar3D® v3"))
            {
                path = path + @"\Prepar3D v3 Files\";
            }
            else
            {
                path = path + @"\Prepar3D v2 Files\";
            }
            List<string> collection = new List<string>();
            collection.AddRange(Directory.GetFiles(path));
            // The list is walked backwards so RemoveAt does not shift entries still to be visited.
            // Matching is case-insensitive on the extension.
            for (int i = collection.Count - 1; i >= 0; i--)
            {
                string file = collection[i];
                string extension = Path.GetExtension(file);
                // For example, "Flight1.FXML" matches and becomes "Flight1", while "Flight1.wx" is
                // removed.
                if (extension.ToLower().Equals(FileExtension))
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

        /// <summary>
        /// The same string is passed as both file name and title, with a fixed description. For
        /// example, "Home" becomes "Home.fxml" followed by a NUL.
        /// </summary>
        public void SaveFlight(string name, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            // The name gets the extension and an explicit trailing NUL before it is passed to
            // SimConnect.
            name = name + FileExtension + '\0';
            simConnect.FlightSave(name, name, "Saved using TalvaTixX", 0U);
        }

        /// <summary>
        /// Loads the named save, built in the same form SaveFlight uses. If the sim then stays
        /// stopped for a second, CheckForLoading marks an update.
        /// </summary>
        public void LoadFlight(string name, Client client)
        {
            if (IsUpdating)
            {
                parent.SimUpdating("active", client);
                return;
            }

            name = name + FileExtension + '\0';
            simConnect.FlightLoad(name);
        }


        /// <summary>
        /// The first reply on a new connection. It sets the name used by GetSaves and error
        /// messages, then tells the parent.
        /// </summary>
        private void OnReceiveOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {
            ConnectivityVersion = data.dwSimConnectVersionMajor + "." + data.dwSimConnectVersionMinor;
            SimulatorName = data.szApplicationName;
            Print("Connected to " + SimulatorName);
            parent.ConnectionEstablished();
        }

        /// <summary>
        /// Also called from DefWndProc with null arguments after an unexpected error.
        /// </summary>
        private void OnReceiveQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            ShuttingDown = true;
            CloseConnection();
            Print(SimulatorName + " has exited.");
            parent.SimQuit();
        }

        /// <summary>
        /// Reports exception codes raised by the sim for this connection.
        /// </summary>
        private void OnReceiveException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        {
            // Exception code 14 is not printed; every other code is printed.
            if (14U != data.dwException)
            {
                Print(SimulatorName + " Interface Error Code: " + data.dwException.ToString());
            }
        }

        /// <summary>
        /// Dispatches each reply by its request ID and casts dwData[0] to the struct registered for
        /// the definition it was requested with. Replies arrive on the form's thread through
        /// DefWndProc.
        /// </summary>
        private void OnReceiveData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            switch ((DATA_REQUESTS)data.dwRequestID)
            {
                case DATA_REQUESTS.POSITION:
                {
                    // Once at least one frame is recorded, samples are dropped while the sim is
                    // paused or a replay is active, so history only grows with live flight. The
                    // very first sample is always kept, so History is never empty after the first
                    // position reply.
                    if ((0 < History.Count) && ((!IsPaused.Equals(0U)) || Playingback))
                    {
                        return;
                    }
                    // The cast works because POSITION is only requested with the FlightStruct
                    // definition.
                    FlightStruct flightStruct = (FlightStruct)data.dwData[0];
                    FlightData item = new FlightData();
                    item.Latitude = flightStruct.latitude;
                    item.Longitude = flightStruct.longitude;
                    item.Altitude = (float)flightStruct.altitude;
                    // Pitch and bank are stored with their sign flipped. Every PlaybackStruct
                    // write negates them again, so both sides must change together.
                    item.Pitch = (float)-flightStruct.pitch;
                    item.Roll = (float)-flightStruct.roll;
                    item.HeadingTrue = (float)flightStruct.headingTrue;
                    item.HeadingMagnetic = (float)flightStruct.headingMagnetic;
                    item.AirSpeedTrue = (float)flightStruct.airspeedTrue;
                    item.AirSpeedIndicated = (float)flightStruct.airspeedIndicated;
                    // The sim reports vertical speed in feet per second and history stores feet
                    // per minute; every playback write divides by 60 to undo this. For example, 10
                    // ft/s is stored as 600.
                    item.VerticalVelocityIndicated = (float)(flightStruct.verticalVelocityIndicated * 60);
                    // Ground altitude is converted from meters to feet and truncated to an int.
                    item.GroundAltitude = (int)Utilities.MetersToFeet(flightStruct.groundAltitude);
                    item.GroundSpeed = (float)flightStruct.groundSpeed;
                    item.TrueTrack = (float)flightStruct.trueTrack;
                    item.TurnRate = (float)flightStruct.turnRate;
                    item.Slip = (float)flightStruct.slip;
                    // The approach distance is worked out against the current approach before the
                    // sample is shared.
                    item.CalculateApproachDistance(CurrentApproach);

                    // CurrentData is updated before clients and History see the sample.
                    CurrentData = item;
                    parent.UpdateFlight(item);
                    History.AddFrame(item);
                    return;
                }
                case DATA_REQUESTS.CONDITION:
                {
                    ConditionStruct conditionStruct = (ConditionStruct)data.dwData[0];
                    // The battery scale runs from 70% of MaxBattery (0%) up to MaxBattery (100%).
                    // For example, with MaxBattery 24 the floor is 16.8 V, and 20.4 V gives (3.6 /
                    // 7.2) * 100 + 0.5 = 50.5, truncated to 50. Readings below the floor clamp to
                    // 0; there is no upper clamp.
                    double minimumVoltage = SelectedAircraft.MaxBattery * 0.7;
                    BatteryPercentage = (int)Math.Max(0.0, ((conditionStruct.voltage - minimumVoltage) / (SelectedAircraft.MaxBattery - minimumVoltage) * 100.0) + 0.5);
                    // The + 0.5 before the int cast rounds to the nearest percent. For example, 30
                    // of 40 gallons gives 75.5, which becomes 75.
                    FuelPercentage = (int)(((conditionStruct.currentTotalFuel / conditionStruct.maxTotalFuel) * 100.0) + 0.5);

                    // Failure states for engines 1 to 4 are read from positions 0 to 3 of this
                    // category.
                    FailuresCategory category = Failures.AvailableFailures["Engines"];
                    int numberOfEngines = SelectedAircraft.NumberOfEngines;
                    // EnginesRunning is a product of 0/1 factors, so it stays 1 only if every
                    // engine up to NumberOfEngines is above 20% RPM and not marked failed. A
                    // failure state of 1 in the Engines category zeroes it. The checks cascade: 4
                    // engines test engines 4, 3, 2 and 1, and any count outside 2–4 tests engine 1
                    // only. Failures[0..3] must exist for every engine that is tested.
                    EnginesRunning = 1;
                    // Example with 4 engines at 85, 85, 15 and 85 percent and no failures: engine
                    // 3 fails the > 20 test, so the product and EnginesRunning are 0.
                    if (numberOfEngines == 4)
                    {
                        EnginesRunning = EnginesRunning * Convert.ToUInt32((conditionStruct.engine4Rpm > 20.0)) * ((uint)(1 - category.Failures[3]));
                    }
                    if (numberOfEngines == 3 || numberOfEngines == 4)
                    {
                        EnginesRunning = EnginesRunning * Convert.ToUInt32((conditionStruct.engine3Rpm > 20.0)) * ((uint)(1 - category.Failures[2]));
                    }
                    if (numberOfEngines >= 2 && numberOfEngines <= 4)
                    {
                        EnginesRunning = EnginesRunning * Convert.ToUInt32((conditionStruct.engine2Rpm > 20.0)) * ((uint)(1 - category.Failures[1]));
                    }
                    EnginesRunning = EnginesRunning * Convert.ToUInt32((conditionStruct.engine1Rpm > 20.0)) * ((uint)(1 - category.Failures[0]));
                    // Local time, offset and day are only stored here; ChangeDate reads them.
                    LocalTimeInSeconds = conditionStruct.localTime;
                    TimeOffsetInSeconds = conditionStruct.timeOffset;
                    LocalDayOfYear = conditionStruct.localDayOfYear;

                    // All four values are pushed to every client on each one-second poll.
                    parent.SendFuel(null);
                    parent.SendBattery(null);
                    parent.SendEngineRunning(null);
                    parent.SendTime(null);
                    return;
                }
                case DATA_REQUESTS.AIRCRAFT:
                {
                    AircraftStruct aircraftStruct = (AircraftStruct)data.dwData[0];
                    // The title is kept as the variation name even if no record matches it.
                    SelectedVariation = aircraftStruct.variation;
                    AircraftData aircraftData;
                    // Unknown titles trigger one aircraft reload. If the title is still missing, a
                    // default record with a 24 V battery is used so battery percentages can still
                    // be computed.
                    if (!parent.AircraftByVariation.TryGetValue(aircraftStruct.variation, out aircraftData))
                    {
                        parent.ReloadAircraft();
                        if (!parent.AircraftByVariation.TryGetValue(aircraftStruct.variation, out aircraftData))
                        {
                            Print("Unable to load information for " + aircraftStruct.variation + ", please contact customer support from your iPad. In the meantime, battery indication may not function accurately.\n");
                            aircraftData = new AircraftData("default");
                            aircraftData.MaxBattery = 24;
                        }
                    }

                    SelectedAircraft = aircraftData;
                    SelectedAircraft.NumberOfEngines = aircraftStruct.numberOfEngines;
                    // The approach speed is the larger of 1.3 × VS0 and 1.23 × VS1, in the
                    // feet-per-second units requested for those variables. For example, VS0 80 and
                    // VS1 90 give max(104, 110.7) = 110.7. Reposition writes this as body Z
                    // velocity.
                    SelectedAircraft.ApproachSpeed = Math.Max(aircraftStruct.vs0 * 1.3, aircraftStruct.vs1 * 1.23);
                    SelectedAircraft.StaticHeight = aircraftStruct.staticHeight;
                    SelectedAircraft.StaticPitch = aircraftStruct.staticPitch;
                    // When the engine count changes, the engine failure list is rebuilt and
                    // clients are re-sent failures.
                    if (aircraftStruct.numberOfEngines != Failures.NumberOfEngines)
                    {
                        Failures.UpdateEngines(aircraftStruct.numberOfEngines);
                        parent.SendFailures(null);
                    }
                    // The brake mirror is resynchronised on every aircraft read.
                    ParkingBrakesEngaged = !(0 == aircraftStruct.parkingBrake);
                    // The extra publisher event is mapped only for matching titles; InitTFDiEvents
                    // maps it once per connection.
                    if (SelectedVariation.Contains("TFDi Design 717"))
                    {
                        InitTFDiEvents();
                    }
                    parent.SendUserAircraft(null);
                    return;
                }
                case DATA_REQUESTS.PARKING_BRAKE:
                {
                    // This reply follows the sim's brake event, so the mirror tracks brake changes
                    // made inside the sim.
                    ParkingBrakesStruct parkingBrakesStruct = (ParkingBrakesStruct)data.dwData[0];
                    ParkingBrakesEngaged = !(0 == parkingBrakesStruct.parkingBrake);
                    return;
                }
                case DATA_REQUESTS.GROUND_ALT:
                {
                    GroundAltitudeStruct groundAltitudeStruct = (GroundAltitudeStruct)data.dwData[0];
                    // Converted to feet and passed to SetAboveGroundAltitude, which finishes a
                    // pending altitude change.
                    SetAboveGroundAltitude(Utilities.MetersToFeet(groundAltitudeStruct.altitude));
                    return;
                }
                case DATA_REQUESTS.TIME:
                {
                    // TIME replies are accepted and ignored.
                    return;
                }
                case DATA_REQUESTS.APPROACH:
                {
                    ApproachStruct approachStruct = (ApproachStruct)data.dwData[0];
                    // A reply with a glide slope for the same ident while an approach is held
                    // changes nothing.
                    if (approachStruct.hasGlideSlope != 0)
                    {
                        // The approach is rebuilt only when the NAV1 ident changes or none is
                        // held, so repeated polls keep the same instance. History records each
                        // change so replay can restore it.
                        if (!(CurrentNavIdent.Equals(approachStruct.navIdent) && (CurrentApproach != null)))
                        {
                            ApproachData approachData = new ApproachData();
                            approachData.Ident = approachStruct.navIdent;
                            approachData.IsValid = true;
                            approachData.Frequency = approachStruct.frequency;
                            approachData.LocalizerLatitude = approachStruct.localizerPosition.Latitude;
                            approachData.LocalizerLongitude = approachStruct.localizerPosition.Longitude;
                            approachData.GlideSlopeLatitude = approachStruct.glideSlopePosition.Latitude;
                            approachData.GlideSlopeLongitude = approachStruct.glideSlopePosition.Longitude;
                            approachData.Altitude = Utilities.MetersToFeet(approachStruct.glideSlopePosition.Altitude);
                            approachData.Heading = approachStruct.heading;
                            approachData.GlideSlope = approachStruct.slope;
                            approachData.UpdateValues();

                            CurrentApproach = approachData;
                            parent.SendApproach(CurrentApproach, null);
                            History.UpdateApproach(approachData);
                        }
                    }
                    else if (((approachStruct.hasLocalizer == 0) && (CurrentApproach != null)) && CurrentApproach.IsValid)
                    {
                        // This runs only for a valid approach when the reply has neither glide
                        // slope nor localizer. A localizer-only reply leaves the current approach
                        // as it is.
                        CurrentApproach = null;
                        parent.SendApproach(CurrentApproach, null);
                        History.UpdateApproach(CurrentApproach);
                    }
                    // The ident is updated on every reply, including those without a glide slope.
                    CurrentNavIdent = approachStruct.navIdent;
                    return;
                }
                case DATA_REQUESTS.PUSHBACK:
                {
                    PushbackStruct pushbackStruct = (PushbackStruct)data.dwData[0];
                    // The heading is in radians and seeds the turn phase; setting PushingBack
                    // makes the next frame event run Pushback.
                    PushbackHeading = pushbackStruct.heading;
                    PushingBack = true;
                    return;
                }
                case DATA_REQUESTS.AITRAFFIC:
                {
                    AIAircraftStruct trafficStruct = (AIAircraftStruct)data.dwData[0];
                    if (trafficStruct.isUserSim == 0)
                    {
                        // The SimConnect object ID identifies each aircraft across polls.
                        AIAircraftData trafficData = new AIAircraftData();
                        trafficData.Id = data.dwObjectID;
                        // The display name is type and model joined by a space.
                        trafficData.Name = trafficStruct.type + " " + trafficStruct.model;
                        trafficData.TailNumber = trafficStruct.id;
                        trafficData.Latitude = trafficStruct.latitude;
                        trafficData.Longitude = trafficStruct.longitude;
                        trafficData.Altitude = (float)trafficStruct.altitude;
                        trafficData.HeadingTrue = (float)trafficStruct.headingTrue;
                        trafficData.HeadingMagnetic = (float)trafficStruct.headingMagnetic;
                        trafficData.AirSpeedTrue = (float)trafficStruct.airspeedTrue;
                        trafficData.AirSpeedIndicated = (float)trafficStruct.airspeedIndicated;
                        // Feet per second times 60, as for the user's vertical speed.
                        trafficData.VerticalVelocity = (float)(trafficStruct.verticalVelocity*60);
                        trafficData.GroundAltitude = (float)Utilities.MetersToFeet(trafficStruct.groundAltitude);
                        trafficData.Range = (float)(Utilities.GreatCircleDistance(CurrentData.Latitude, CurrentData.Longitude, trafficStruct.latitude, trafficStruct.longitude) * 1.15078);
                        // Positive when the other aircraft is above the user.
                        trafficData.RelativeAltitude = trafficData.Altitude - CurrentData.Altitude;
                        // Each nearby aircraft is reported one at a time. The batch is sent and
                        // reset when the last entry of the reply arrives (entry number equals
                        // out-of). Entries for the user aircraft are skipped, but not for this
                        // end-of-batch check.
                        parent.UpdateTraffic(trafficData);
                    }
                    if (data.dwentrynumber == data.dwoutof)
                    {
                        parent.SendTraffic(null);
                        parent.UpdateTraffic(null);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Uses the event ID to forward crashes and pause and position changes, to refresh brake,
        /// aircraft or pushback data, and to start or stop polling when the sim runs or stops.
        /// </summary>
        private void OnReceiveEvent(SimConnect sender, SIMCONNECT_RECV_EVENT data)
        {
            System.Timers.Timer timer;
            bool simRunning;
            switch ((EVENTS)data.uEventID)
            {
                case EVENTS.SIMSTATE:
                    // The Sim event carries 1 while the simulation runs; any other value is
                    // handled as stopped.
                    simRunning = 1 == (int)data.dwData;
                    break;

                case EVENTS.SIMSTART:
                    simRunning = true;
                    break;

                case EVENTS.SIMSTOP:
                    simRunning = false;
                    break;

                case EVENTS.CRASHED:
                    parent.Crashed();
                    // Polling stops on a crash, and the next running event turns the timer back
                    // on.
                    ConditionTimer.Enabled = false;
                    return;

                case EVENTS.CRASHRESET:
                    parent.CrashReset();
                    return;

                case EVENTS.PAUSE_CHANGED:
                    // Any nonzero value counts as paused.
                    IsPaused = data.dwData;
                    parent.SendPause(null);
                    return;

                case EVENTS.PARKING_BRAKES:
                    simConnect.RequestDataOnSimObjectType(DATA_REQUESTS.PARKING_BRAKE, DEFINITIONS.ParkingBrakeStruct, 0U, SIMCONNECT_SIMOBJECT_TYPE.USER);
                    return;

                case EVENTS.POSITIONCHANGED:
                    parent.PositionChanged();
                    return;

                case EVENTS.AIRCRAFTCHANGED:
                    simConnect.RequestDataOnSimObjectType(DATA_REQUESTS.AIRCRAFT, DEFINITIONS.AircraftStruct, 0U, SIMCONNECT_SIMOBJECT_TYPE.USER);
                    return;

                case EVENTS.NAVCHANGED:
                    // The approach poll is delayed two seconds after a nav change, presumably so
                    // the new frequency has been applied.
                    timer = new System.Timers.Timer(2000.0);
                    timer.AutoReset = false;
                    timer.Elapsed += UpdateApproach;
                    timer.Start();
                    return;

                case EVENTS.PUSHBACK:
                    simConnect.RequestDataOnSimObjectType(DATA_REQUESTS.PUSHBACK, DEFINITIONS.PushbackStruct, 0U, SIMCONNECT_SIMOBJECT_TYPE.USER);
                    return;

                default:
                    return;
            }

            // Only SIMSTATE, SIMSTART and SIMSTOP reach this point; every other case returns
            // above. The condition timer and sampling thread are created on the first start and
            // again after a closed connection stopped the sampling; later starts reuse them.
            if (simRunning)
            {
                if (null == ConditionTimer || !ShouldFly)
                {
                    ConditionTimer?.Dispose();
                    // Condition polling repeats every second once it has started.
                    ConditionTimer = new System.Timers.Timer(1000.0);
                    ConditionTimer.Elapsed += UpdateCondition;
                    ConditionTimer.AutoReset = true;
                    ShouldFly = true;
                    FlightTimerThread = new Thread(FlightTimer);
                    flightTimerEvent = new AutoResetEvent(false);
                    FlightTimerThread.Start();
                }
                // A pending stationary reposition finishes here: the ground is measured and the
                // aircraft is placed, then an approach poll is scheduled two seconds later.
                if (Repositioning)
                {
                    // The stored target from the reposition becomes the requested altitude, and
                    // the ground is measured under the new position.
                    ChangeAltitude(RequestedAltitude, null);
                    Repositioning = false;
                    timer = new System.Timers.Timer(2000.0);
                    timer.AutoReset = false;
                    timer.Elapsed += UpdateApproach;
                    timer.Start();
                }
                // A sim restart ends any update started by time, date or load changes.
                if (IsUpdating)
                {
                    IsUpdating = false;
                    parent.SimUpdating("end", null);
                }
                // The aircraft is re-read after every start, because a load may have changed it.
                simConnect.RequestDataOnSimObjectType(DATA_REQUESTS.AIRCRAFT, DEFINITIONS.AircraftStruct, 0U, SIMCONNECT_SIMOBJECT_TYPE.USER);
                parent.SimStart();
                // Started on every running event, including after a crash.
                ConditionTimer.Start();
                if (LoadTimer != null)
                {
                    LoadTimer.Stop();
                }
                // Live weather is reapplied with the stored setting. When it is off, this only
                // stops its timer and resends the weather state.
                UseLiveWeather(UsingLiveWeather, null);
            }
            else
            {
                // On stop, polling is paused and LoadTimer is armed.
                parent.SimStop();
                if (ConditionTimer != null)
                {
                    ConditionTimer.Enabled = false;
                }
                // If the sim stays stopped for one second, CheckForLoading marks an update in
                // progress. A start inside that second stops the timer first.
                LoadTimer = new System.Timers.Timer(1000.0);
                LoadTimer.Elapsed += CheckForLoading;
                LoadTimer.AutoReset = false;
                LoadTimer.Start();
            }
        }

        /// <summary>
        /// Called once per sim frame with the frame rate. Pushback takes precedence, so replay does
        /// not advance while a pushback runs.
        /// </summary>
        private void OnReceiveEventFrame(SimConnect sender, SIMCONNECT_RECV_EVENT_FRAME frame)
        {
            if (PushingBack)
            {
                Pushback(frame.fFrameRate);
            }
            else if (PlaybackRunning)
            {
                UpdatePlayback(frame.fFrameRate);
            }
        }

        /// <summary>
        /// Sets ShuttingDown first so the timers and the message pump stop using the connection.
        /// Errors are ignored, and the connection is always disposed and nulled in finally. If a
        /// replay is active, the newest frame (time 0) is written back and the aircraft is
        /// unpaused-frozen state cleared before closing.
        /// </summary>
        private void CloseConnection()
        {
            // The flags are set before any call that can throw, so loops and timers stop even if
            // closing fails.
            ShuttingDown = true;
            PlaybackRunning = false;
            ShouldFly = false;
            try
            {
                // Any throw in this block, including from a sampling thread that was never
                // started, skips the remaining steps and goes to finally.
                FlightTimerThread.Abort();
                simConnect.UnsubscribeFromSystemEvent(EVENTS.SIMSTART);
                simConnect.UnsubscribeFromSystemEvent(EVENTS.SIMSTOP);
                simConnect.UnsubscribeFromSystemEvent(EVENTS.SIMSTATE);
                // Without an active replay the method returns here, and finally still disposes the
                // connection.
                if (!Playingback)
                {
                    return;
                }
                Playingback = false;
                PlaybackRunning = false;
                // Time 0 is the newest recorded frame.
                FlightData frameAtTime = History.GetFrameAtTime(0);
                PlaybackStruct playbackStruct;
                playbackStruct.latitude = frameAtTime.Latitude;
                playbackStruct.longitude = frameAtTime.Longitude;
                playbackStruct.altitude = frameAtTime.Altitude;
                playbackStruct.pitch = -frameAtTime.Pitch;
                playbackStruct.roll = -frameAtTime.Roll;
                playbackStruct.headingTrue = frameAtTime.HeadingTrue;
                playbackStruct.headingMagnetic = frameAtTime.HeadingMagnetic;
                playbackStruct.airspeedTrue = frameAtTime.AirSpeedTrue;
                playbackStruct.verticalVelocityIndicated = frameAtTime.VerticalVelocityIndicated / 60.0;
                playbackStruct.airspeedIndicated = frameAtTime.AirSpeedIndicated;
                playbackStruct.altitudeIndicated = frameAtTime.Altitude;
                playbackStruct.headingIndicated = frameAtTime.HeadingMagnetic;
                playbackStruct.turnRate = frameAtTime.TurnRate;
                simConnect.SetDataOnSimObject(DEFINITIONS.PlaybackStruct, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, playbackStruct);

                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, EVENTS.PAUSE_ON, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.DEFAULT);
                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_POSITION, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ALTITUDE, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.FREEZE_ATTITUDE, 0U, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
            catch
            {
            }
            finally
            {
                if (simConnect != null)
                {
                    simConnect.Dispose();
                    simConnect = null;
                }
            }
        }

        /// <summary>
        /// Output is marshalled to the parent's thread and skipped until the parent has a window
        /// handle.
        /// </summary>
        private void Print(string text)
        {
            // Invoke blocks the calling thread until the parent's thread has appended the text.
            if (this.parent != null && this.parent.IsHandleCreated)
                this.parent.Invoke(new Action(() => parent.AppendToOutput(text)));
        }

        /// <summary>
        /// ConditionTimer handler, run once a second on a pool thread.
        /// </summary>
        private void UpdateCondition(object sender, ElapsedEventArgs e)
        {
            if ((simConnect != null) && !ShuttingDown)
            {
                // Timer callbacks run on pool threads, so the requests are posted to the form's
                // thread. Any failure stops the condition timer.
                BeginInvoke(new Action(() => {
                    try
                    {
                        simConnect.RequestDataOnSimObjectType(DATA_REQUESTS.CONDITION, DEFINITIONS.ConditionStruct, 0U, SIMCONNECT_SIMOBJECT_TYPE.USER);
                        simConnect.RequestDataOnSimObjectType(DATA_REQUESTS.APPROACH, DEFINITIONS.ApproachStruct, 0U, SIMCONNECT_SIMOBJECT_TYPE.USER);
                        // The radius is 200000 meters around the user aircraft.
                        simConnect.RequestDataOnSimObjectType(DATA_REQUESTS.AITRAFFIC, DEFINITIONS.AITrafficStruct, 200000U, SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT);
                    }
                    catch
                    {
                        // A failed request stops the timer, and it starts again on the next
                        // running event.
                        ConditionTimer.Stop();
                    }
                }));
            }
            else
            {
                // Without a connection, the timer stops itself.
                ConditionTimer.Stop();
            }
        }

        /// <summary>
        /// One-shot handler for the nav-change and reposition timers.
        /// </summary>
        private void UpdateApproach(object sender, ElapsedEventArgs e)
        {
            // Timer callbacks run on pool threads, so the request is posted to the form's thread.
            if ((simConnect != null) && !ShuttingDown)
                BeginInvoke(new Action(() => simConnect?.RequestDataOnSimObjectType(DATA_REQUESTS.APPROACH, DEFINITIONS.ApproachStruct, 0U, SIMCONNECT_SIMOBJECT_TYPE.USER)));
        }

        /// <summary>
        /// Ten-minute refresh. It downloads reports for the latest sample's position and applies
        /// each one, minus its remarks, with a first argument of 0x3c (60), where UseLiveWeather
        /// passes 0. On a download failure, live weather is switched off and clients are told.
        /// </summary>
        private void UpdateLiveWeather(object sender, ElapsedEventArgs e)
        {
            if ((simConnect != null) && !ShuttingDown)
            {
                simConnect.WeatherSetModeCustom();

                string metarName;
                List<string> metars = LiveMetarProcessor.FSXGetLiveMetar(CurrentData.Longitude, CurrentData.Latitude, out metarName);
                if (metars != null)
                {
                    string trimmedMetar;
                    foreach (string metar in metars)
                    {
                        if (metar.Contains("RMK"))
                        {
                            trimmedMetar = metar.Substring(0, metar.IndexOf("RMK")).TrimEnd(new char[0]);
                            simConnect.WeatherSetObservation(0x3cU, trimmedMetar);
                        }
                        else
                        {
                            simConnect.WeatherSetObservation(0x3cU, metar);
                        }
                    }
                }
                else
                {
                    WeatherTimer.Enabled = false;
                    UsingLiveWeather = false;
                    Print("Unable to download METAR data. Weather service may be temporarily down, please try again in a little while.");
                    parent.SendMetarFail(null);
                }
                // The nearest station name and the weather state are sent on every refresh.
                NearestMetar = metarName;
                parent.SendWeather(null);
            }
            else
            {
                // After a close, the timer disables itself.
                WeatherTimer.Enabled = false;
            }
        }

        /// <summary>
        /// This marks a load in progress and pauses a running replay. It does nothing if an update
        /// is already flagged.
        /// </summary>
        private void CheckForLoading(object sender, ElapsedEventArgs e)
        {
            if (!IsUpdating)
            {
                IsUpdating = true;
                parent.SimUpdating("start", null);
                // A running replay is paused when a load is detected.
                if (PlaybackRunning)
                {
                    PausePlayback(null);
                }
            }
        }

        /// <summary>
        /// This runs once per sim frame. It drives backwards (negative body Z) until the straight
        /// time is used up, then keeps reversing while advancing the heading by the turn rate
        /// divided by the frame rate. For example, at 0.117 rad/s and 30 fps, the heading changes
        /// by about 0.0039 rad per frame. Frame time is subtracted each frame, so a phase can
        /// overrun by up to one frame.
        /// </summary>
        private void Pushback(float frameRate)
        {
            // Seconds per frame; for example, 1/30 is about 0.0333 at 30 fps.
            float frameTime = 1f / frameRate;
            // Negative body Z velocity at the same speed used to compute the phase times.
            double pushbackVelocity = -5.86666667;
            if (0.0 < PushbackStraightTime)
            {
                PushbackStraightTime -= frameTime;
                // The velocity is rewritten every frame while the phase lasts.
                simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, pushbackVelocity);
            }
            else if (0.0 < PushbackTurnTime)
            {
                PushbackHeading += PushbackTurnAngle / frameRate;
                PushbackTurnTime -= frameTime;
                simConnect.SetDataOnSimObject(REPOSITION.VELOCITY_Z, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, pushbackVelocity);
                simConnect.SetDataOnSimObject(REPOSITION.HEADINGTRUE, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, PushbackHeading);
            }
            else
            {
                // Both phases are done, so frame events stop calling this method and other
                // commands are accepted again.
                PushingBack = false;
                IsUpdating = false;
            }
        }

        /// <summary>
        /// Sampling loop. Each pass waits half a frame period; WaitOne returning true (the event is
        /// set) or ShouldFly turning false ends the loop. The request is posted with BeginInvoke so
        /// SimConnect is called on the form's thread, and a failed request stops the loop.
        /// </summary>
        private void FlightTimer()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // The frame period is in milliseconds: 10 Hz gives 100 ms, checked every 50 ms.
            double frameTime = 1000.0 / FlightDataFrequency;
            // lastTime is when the next request is due, in stopwatch milliseconds.
            double lastTime = frameTime;
            while (ShouldFly && !flightTimerEvent.WaitOne((int)(frameTime / 2)))
            {
                // Example at 10 Hz: checks run every 50 ms, and requests go out at 100, 200 and
                // 300 ms. If a pass runs late, lastTime still steps by one period, so missed
                // requests are sent on the following 50 ms checks until it catches up.
                if (lastTime <= stopwatch.ElapsedMilliseconds)
                {
                    // After an hour the stopwatch and the schedule are reset together, so lastTime
                    // stays small and in step with the elapsed time.
                    if (3600000L <= stopwatch.ElapsedMilliseconds)
                    {
                        lastTime = frameTime;
                        stopwatch.Restart();
                    }
                    else
                    {
                        lastTime += frameTime;
                    }

                    // A close ends the loop before anything more is posted.
                    if (ShuttingDown)
                    {
                        ShouldFly = false;
                        return;
                    }
                    BeginInvoke(new Action(() => {
                        try
                        {
                            simConnect.RequestDataOnSimObjectType(DATA_REQUESTS.POSITION, DEFINITIONS.FlightStruct, 0U, SIMCONNECT_SIMOBJECT_TYPE.USER);
                        }
                        catch
                        {
                            ShouldFly = false;
                        }
                    }));
                }
            }
        }

        private void UpdatePlayback(float frameRate)
        {
            // Frames are accumulated as FlightDataFrequency / frameRate per sim frame, so replay
            // speed is independent of frame rate. For example, 10 Hz at 30 fps adds 0.333, so the
            // replay advances one recorded frame every third sim frame. The fractional remainder
            // carries over.
            PlaybackFrameCount += FlightDataFrequency / frameRate;
            if (1.0 <= PlaybackFrameCount)
            {
                int frames = (int)PlaybackFrameCount;
                PlaybackFrameCount -= frames;
                // Example: from PlaybackTime -2 with 3 frames due, it reaches +1 and pauses
                // without writing a frame.
                PlaybackTime += frames;
                // Reaching 0 means replay has caught up with the newest frame, so it pauses there
                // instead of reading past the end.
                if (0 <= PlaybackTime)
                {
                    PausePlayback(null);
                }
                else
                {
                    FlightData frameAtTime = History.GetFrameAtTime(PlaybackTime);
                    // A replayed frame may belong to a different recorded approach. NAV1 is
                    // retuned and clients are told whenever the replayed approach changes.
                    if (History.CurrentApproach != CurrentApproach)
                    {
                        CurrentApproach = History.CurrentApproach;
                        if (CurrentApproach != null)
                        {
                            uint frequency = (uint)Utilities.GetBCDFrequency(CurrentApproach.Frequency);
                            simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, REPOSITION.NAV1_SET, frequency, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.DEFAULT);
                        }
                        parent.SendApproach(CurrentApproach, null);
                    }
                    PlaybackStruct playbackStruct;
                    playbackStruct.latitude = frameAtTime.Latitude;
                    playbackStruct.longitude = frameAtTime.Longitude;
                    playbackStruct.altitude = frameAtTime.Altitude;
                    playbackStruct.pitch = -frameAtTime.Pitch;
                    playbackStruct.roll = -frameAtTime.Roll;
                    playbackStruct.headingTrue = frameAtTime.HeadingTrue;
                    playbackStruct.headingMagnetic = frameAtTime.HeadingMagnetic;
                    playbackStruct.airspeedTrue = frameAtTime.AirSpeedTrue;
                    playbackStruct.verticalVelocityIndicated = frameAtTime.VerticalVelocityIndicated / 60.0;
                    playbackStruct.airspeedIndicated = frameAtTime.AirSpeedIndicated;
                    playbackStruct.altitudeIndicated = frameAtTime.Altitude;
                    playbackStruct.headingIndicated = frameAtTime.HeadingMagnetic;
                    playbackStruct.turnRate = frameAtTime.TurnRate;
                    simConnect.SetDataOnSimObject(DEFINITIONS.PlaybackStruct, SimConnect.SIMCONNECT_OBJECT_ID_USER, 0, playbackStruct);
                    parent.UpdatePlaybackTime(frameAtTime, PlaybackTime);
                }
            }
        }

        /// <summary>
        /// Called from each AIRCRAFT reply whose title matches. It maps the trigger event that
        /// DoTFDiEvent sends.
        /// </summary>
        private void InitTFDiEvents()
        {
            // Mapping happens once per connection.
            if (simConnect != null && !TFDiInitialized)
            {
                 simConnect.MapClientEventToSimEvent(TFDI.EVT_TRIGGER, "TD717.TRIGGEREVENT");
                 TFDiInitialized = true;
            }
        }

        /// <summary>
        /// Sends evtCode as the data of the mapped trigger event, and does nothing before the
        /// mapping exists.
        /// </summary>
        private void DoTFDiEvent(uint evtCode)
        {
            if (simConnect != null && TFDiInitialized)
            {
                 simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, TFDI.EVT_TRIGGER, evtCode, NOTIFICATION_GROUPS.GROUP0, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }

        }

        /// <summary>
        /// Each command string maps to one fixed event code sent through the mapped trigger.
        /// Nothing is sent unless the trigger was mapped for the loaded aircraft, and unknown
        /// commands are ignored.
        /// </summary>
        public void ProcessPublisherCommand(string publisher, string command, Client client)
        {
            // Matching is exact and case-sensitive on both publisher and command. Because the
            // command strings all differ, at most one event is sent per call.
            if (publisher.Equals("tfdi"))
            {
                if (command.Equals("lt_tab_toggle"))
                {
                    DoTFDiEvent(74547);
                }

                if (command.Equals("rt_tab_toggle"))
                {
                    DoTFDiEvent(74548);
                }

                if (command.Equals("gnd_pwr_conn"))
                {
                    DoTFDiEvent(74532);
                }

                if (command.Equals("gnd_pwr_disconn"))
                {
                    DoTFDiEvent(74533);
                }

                if (command.Equals("air_unit_conn"))
                {
                    DoTFDiEvent(74549);
                }

                if (command.Equals("air_unit_disconn"))
                {
                    DoTFDiEvent(74550);
                }

                if (command.Equals("cold_dark"))
                {
                    DoTFDiEvent(74806);
                }

                if (command.Equals("rdy_start"))
                {
                    DoTFDiEvent(74807);
                }

                if (command.Equals("rdy_fly"))
                {
                    DoTFDiEvent(74808);
                }
            }
        }
    }
}
