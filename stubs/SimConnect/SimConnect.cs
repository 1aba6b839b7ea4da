// Stand-in for the managed SimConnect library of Prepar3D (assembly LockheedMartin.Prepar3D.SimConnect),
// written from what Prepar3Dv3Interface calls; only those members exist. It talks to the Prepar3D
// stand-in (stubs/Prepar3D) over loopback TCP port 51500, one message a line, fields separated by tabs:
//   to the sim:   OPEN name | GET request define objecttype radius count (name units type)*
//                 | SET object count (name units type value)* | EVENT simevent data | CHANGE title
//                 | SAVE file title description | LOAD file | WEATHER GLOBAL|CUSTOM|RATE n|OBSERVATION s metar
//   from the sim: OPEN application major minor | DATA request define object entry outof value*
//                 | SYS systemevent data | EVT simevent data | EXC code | QUIT
// As with SimConnect, every message that arrives is queued and the window whose handle was given to
// the constructor receives the user message; its handler calls ReceiveMessage, which raises the
// OnRecv* events on the window's thread. Data is marshalled into the struct registered for its
// definition (Pack=1, STRINGn as fixed ANSI strings, LATLONALT as three doubles).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace LockheedMartin.Prepar3D.SimConnect
{
    public enum SIMCONNECT_DATATYPE
    {
        INT32,
        FLOAT64,
        STRING8,
        STRING32,
        STRING256,
        LATLONALT
    }

    public enum SIMCONNECT_SIMOBJECT_TYPE
    {
        USER,
        AIRCRAFT
    }

    public enum SIMCONNECT_EVENT_FLAG
    {
        DEFAULT = 0,
        GROUPID_IS_PRIORITY = 0x10
    }

    public enum SIMCONNECT_DATA_SET_FLAG
    {
        DEFAULT = 0
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SIMCONNECT_DATA_LATLONALT
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
    }

    public class SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
        public string szApplicationName;
        public uint dwSimConnectVersionMajor;
        public uint dwSimConnectVersionMinor;
    }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
        public uint dwException;
    }

    public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
    {
        public uint uGroupID;
        public uint uEventID;
        public uint dwData;
    }

    public class SIMCONNECT_RECV_EVENT_FRAME : SIMCONNECT_RECV_EVENT
    {
        public float fFrameRate;
        public float fSimSpeed;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
        public uint dwentrynumber;
        public uint dwoutof;
        public object[] dwData;
    }

    public delegate void SimConnectRecvHandler<T>(SimConnect sender, T data);

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = 0xFFFFFFFF;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        public const uint SIMCONNECT_GROUP_PRIORITY_HIGHEST = 1;

        private const int Port = 51500;
        private const int E_FAIL = unchecked((int)0x80004005);
        private static readonly MethodInfo WndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public event SimConnectRecvHandler<SIMCONNECT_RECV_OPEN> OnRecvOpen;
        public event SimConnectRecvHandler<SIMCONNECT_RECV> OnRecvQuit;
        public event SimConnectRecvHandler<SIMCONNECT_RECV_EXCEPTION> OnRecvException;
        public event SimConnectRecvHandler<SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE> OnRecvSimobjectDataBytype;
        public event SimConnectRecvHandler<SIMCONNECT_RECV_EVENT> OnRecvEvent;
        public event SimConnectRecvHandler<SIMCONNECT_RECV_EVENT_FRAME> OnRecvEventFrame;

        private readonly IntPtr window;
        private readonly int userMessage;
        private readonly TcpClient connection;
        private readonly StreamWriter writer;
        private volatile bool disposed;

        // A null entry marks a lost connection.
        private readonly ConcurrentQueue<string[]> received = new ConcurrentQueue<string[]>();
        private readonly Dictionary<uint, Type> structs = new Dictionary<uint, Type>();
        private readonly Dictionary<uint, List<Datum>> definitions = new Dictionary<uint, List<Datum>>();
        private readonly Dictionary<uint, string> clientEvents = new Dictionary<uint, string>();
        private readonly Dictionary<string, uint[]> notifications = new Dictionary<string, uint[]>();
        private readonly Dictionary<string, uint> systemEvents = new Dictionary<string, uint>();

        private class Datum
        {
            public string Name;
            public string Units;
            public SIMCONNECT_DATATYPE Type;
        }

        /// <summary>
        /// In this stub, hEventHandle and ConfigIndex are ignored and only the window gets the user
        /// message, unlike SimConnect, which also signals the given event handle when a message
        /// arrives and uses ConfigIndex to choose a connection entry from its configuration file.
        /// </summary>
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            window = hWnd;
            userMessage = (int)UserEventWin32;
            connection = new TcpClient();
            try
            {
                connection.Connect(IPAddress.Loopback, Port);
            }
            catch (SocketException e)
            {
                throw new COMException("Prepar3D is not running: " + e.Message, E_FAIL);
            }
            NetworkStream stream = connection.GetStream();
            writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            Thread reader = new Thread(() => Read(new StreamReader(stream, Encoding.UTF8)));
            reader.IsBackground = true;
            reader.Start();
            Send("OPEN", szName);
        }

        private void Read(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    Arrive(line.Split('\t'));
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            if (!disposed)
                Arrive(null);
        }

        // Queues the message and has the window receive the user message, like PostMessage.
        private void Arrive(string[] message)
        {
            if (disposed)
                return;
            received.Enqueue(message);
            Control control = Control.FromHandle(window);
            if (control == null)
                return;
            try
            {
                control.BeginInvoke(new Action(() => WndProc.Invoke(control, new object[] { Message.Create(window, userMessage, IntPtr.Zero, IntPtr.Zero) })));
            }
            catch (InvalidOperationException) { }
        }

        private void Send(params object[] fields)
        {
            string line = string.Join("\t", fields.Select(f => Convert.ToString(f, Invariant).Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ')));
            try
            {
                lock (writer)
                    writer.WriteLine(line);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                throw new COMException("The connection to Prepar3D is closed.", E_FAIL);
            }
        }

        // Strings go to the simulator as C strings: they end at the first NUL.
        private static string CString(string text)
        {
            return text.Split('\0')[0];
        }

        public void ReceiveMessage()
        {
            string[] m;
            if (!received.TryDequeue(out m))
                return;
            if (m == null)
                throw new COMException("The connection to Prepar3D was lost.", E_FAIL);

            uint id;
            uint[] eventAndGroup;
            switch (m[0])
            {
                case "OPEN":
                    OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN { szApplicationName = m[1], dwSimConnectVersionMajor = uint.Parse(m[2]), dwSimConnectVersionMinor = uint.Parse(m[3]) });
                    break;

                case "QUIT":
                    OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV());
                    break;

                case "EXC":
                    OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION { dwException = uint.Parse(m[1]) });
                    break;

                case "DATA":
                    uint define = uint.Parse(m[2]);
                    object data = Unmarshal(define, m.Skip(6).ToArray());
                    OnRecvSimobjectDataBytype?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwRequestID = uint.Parse(m[1]), dwObjectID = uint.Parse(m[3]), dwentrynumber = uint.Parse(m[4]), dwoutof = uint.Parse(m[5]), dwData = new[] { data } });
                    break;

                case "SYS":
                    if (!systemEvents.TryGetValue(m[1].ToUpperInvariant(), out id))
                        break;
                    if (m[1] == "Frame")
                        OnRecvEventFrame?.Invoke(this, new SIMCONNECT_RECV_EVENT_FRAME { uEventID = id, fFrameRate = float.Parse(m[2], Invariant), fSimSpeed = 1f });
                    else
                        OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = id, dwData = unchecked((uint)long.Parse(m[2])) });
                    break;

                case "EVT":
                    if (notifications.TryGetValue(m[1].ToUpperInvariant(), out eventAndGroup))
                        OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = eventAndGroup[0], uGroupID = eventAndGroup[1], dwData = unchecked((uint)long.Parse(m[2])) });
                    break;
            }
        }

        private static int Size(SIMCONNECT_DATATYPE type)
        {
            switch (type)
            {
                case SIMCONNECT_DATATYPE.INT32: return 4;
                case SIMCONNECT_DATATYPE.FLOAT64: return 8;
                case SIMCONNECT_DATATYPE.STRING8: return 8;
                case SIMCONNECT_DATATYPE.STRING32: return 32;
                case SIMCONNECT_DATATYPE.STRING256: return 256;
                default: return 24;
            }
        }

        // Lays the values out as the simulator does (packed, in definition order) and marshals them
        // into the struct registered for the definition.
        private object Unmarshal(uint define, string[] values)
        {
            List<Datum> datums = definitions[define];
            MemoryStream bytes = new MemoryStream();
            BinaryWriter w = new BinaryWriter(bytes);
            for (int i = 0; i < datums.Count; i++)
            {
                switch (datums[i].Type)
                {
                    case SIMCONNECT_DATATYPE.INT32:
                        w.Write(int.Parse(values[i], Invariant));
                        break;
                    case SIMCONNECT_DATATYPE.FLOAT64:
                        w.Write(double.Parse(values[i], Invariant));
                        break;
                    case SIMCONNECT_DATATYPE.LATLONALT:
                        foreach (string part in values[i].Split(' '))
                            w.Write(double.Parse(part, Invariant));
                        break;
                    default:
                        byte[] text = new byte[Size(datums[i].Type)];
                        byte[] ansi = Encoding.Default.GetBytes(values[i]);
                        Array.Copy(ansi, text, Math.Min(ansi.Length, text.Length - 1));
                        w.Write(text);
                        break;
                }
            }

            byte[] buffer = bytes.ToArray();
            IntPtr memory = Marshal.AllocHGlobal(buffer.Length);
            try
            {
                Marshal.Copy(buffer, 0, memory, buffer.Length);
                return Marshal.PtrToStructure(memory, structs[define]);
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        public void RegisterDataDefineStruct<T>(Enum dwID)
        {
            structs[Convert.ToUInt32(dwID)] = typeof(T);
        }

        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            // This stub ignores fEpsilon and DatumID and only records the name, units and type in
            // definition order. SimConnect uses fEpsilon to decide whether a changed value is
            // worth sending again, and uses DatumID to identify values in tagged data.
            uint define = Convert.ToUInt32(DefineID);
            if (!definitions.ContainsKey(define))
                definitions[define] = new List<Datum>();
            definitions[define].Add(new Datum { Name = DatumName, Units = UnitsName ?? "", Type = DatumType });
        }

        public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
        {
            uint define = Convert.ToUInt32(DefineID);
            List<object> fields = new List<object> { "GET", Convert.ToUInt32(RequestID), define, type, dwRadiusMeters, definitions[define].Count };
            foreach (Datum datum in definitions[define])
                fields.AddRange(new object[] { datum.Name, datum.Units, datum.Type });
            Send(fields.ToArray());
        }

        // A single value (double or int) or a whole struct, written as the bytes of the definition.
        public void SetDataOnSimObject(Enum DefineID, uint ObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet)
        {
            // This stub ignores Flags and only accepts a double, an int or a marshallable struct
            // whose bytes match the definition. SimConnect uses the flags to choose between
            // default and tagged data formats.
            byte[] buffer;
            if (pDataSet is double)
                buffer = BitConverter.GetBytes((double)pDataSet);
            else if (pDataSet is int)
                buffer = BitConverter.GetBytes((int)pDataSet);
            else
            {
                buffer = new byte[Marshal.SizeOf(pDataSet)];
                IntPtr memory = Marshal.AllocHGlobal(buffer.Length);
                try
                {
                    Marshal.StructureToPtr(pDataSet, memory, false);
                    Marshal.Copy(memory, buffer, 0, buffer.Length);
                }
                finally
                {
                    Marshal.FreeHGlobal(memory);
                }
            }

            List<Datum> datums = definitions[Convert.ToUInt32(DefineID)];
            BinaryReader r = new BinaryReader(new MemoryStream(buffer));
            List<object> fields = new List<object> { "SET", ObjectID, datums.Count };
            foreach (Datum datum in datums)
            {
                object value;
                switch (datum.Type)
                {
                    case SIMCONNECT_DATATYPE.INT32: value = r.ReadInt32(); break;
                    case SIMCONNECT_DATATYPE.FLOAT64: value = r.ReadDouble().ToString("R", Invariant); break;
                    case SIMCONNECT_DATATYPE.LATLONALT: value = string.Join(" ", Enumerable.Range(0, 3).Select(i => r.ReadDouble().ToString("R", Invariant))); break;
                    default: value = CString(Encoding.Default.GetString(r.ReadBytes(Size(datum.Type)))); break;
                }
                fields.AddRange(new object[] { datum.Name, datum.Units, datum.Type, value });
            }
            Send(fields.ToArray());
        }

        public void MapClientEventToSimEvent(Enum EventID, string EventName)
        {
            clientEvents[Convert.ToUInt32(EventID)] = EventName;
        }

        public void AddClientEventToNotificationGroup(Enum GroupID, Enum EventID, bool bMaskable)
        {
            uint eventId = Convert.ToUInt32(EventID);
            notifications[clientEvents[eventId].ToUpperInvariant()] = new[] { eventId, Convert.ToUInt32(GroupID) };
        }

        // One client and one group here: the priority orders nothing.
        public void SetNotificationGroupPriority(Enum GroupID, uint uPriority)
        {
        }

        public void SubscribeToSystemEvent(Enum EventID, string SystemEventName)
        {
            systemEvents[SystemEventName.ToUpperInvariant()] = Convert.ToUInt32(EventID);
        }

        public void UnsubscribeFromSystemEvent(Enum EventID)
        {
            uint eventId = Convert.ToUInt32(EventID);
            foreach (string name in systemEvents.Where(e => e.Value == eventId).Select(e => e.Key).ToList())
                systemEvents.Remove(name);
        }

        public void TransmitClientEvent(uint dwObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
        {
            // This stub ignores dwObjectID, GroupID and Flags and sends only the mapped event name
            // and data. SimConnect sends the event to the given object and applies the group and
            // flags.
            string name;
            clientEvents.TryGetValue(Convert.ToUInt32(EventID), out name);
            Send("EVENT", name ?? "", dwData);
        }

        public void ChangeVehicle(string title)
        {
            Send("CHANGE", CString(title));
        }

        public void FlightSave(string szFileName, string szTitle, string szDescription, uint Flags)
        {
            Send("SAVE", CString(szFileName), CString(szTitle), CString(szDescription));
        }

        public void FlightLoad(string szFileName)
        {
            Send("LOAD", CString(szFileName));
        }

        public void WeatherSetModeGlobal()
        {
            Send("WEATHER", "GLOBAL");
        }

        public void WeatherSetModeCustom()
        {
            Send("WEATHER", "CUSTOM");
        }

        public void WeatherSetDynamicUpdateRate(uint dwRate)
        {
            Send("WEATHER", "RATE", dwRate);
        }

        public void WeatherSetObservation(uint Seconds, string szMETAR)
        {
            Send("WEATHER", "OBSERVATION", Seconds, CString(szMETAR));
        }

        public void Dispose()
        {
            disposed = true;
            connection.Close();
        }
    }
}
