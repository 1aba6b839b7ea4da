/*
 * Loads every airport from a simulator-specific SQLite file into memory at construction, ordered
 * by ICAO, and serves that list in pages of 50, by prefix search and by re-sorting on one column.
 * Single airport, runway and parking lookups bypass the list and query the database directly. All
 * queries go through one static connection opened by the constructor, so an AirportDataReader must
 * exist before the static runway methods are called, and each new instance closes the previous
 * connection. An auto-reset event serializes paging, searching and sorting so none of them sees
 * the list while another is replacing it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VeldaTor
{
    /// <summary>
    /// One row of the Airports table, filled from columns 0 to 5 in the order ID, ICAO, Name, City,
    /// State, Country.
    /// </summary>
    class AirportData
    {
        public int ID { get; set; }
        public string ICAO { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
    }

    /// <summary>
    /// One runway end as stored in the Runways table; Frequency is the ILS frequency (0 if none).
    /// </summary>
    public class RunwayData
    {
        public int RunwayID;
        public int AirportID;
        public string Number;
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Heading;
        public int Frequency;
        public double GlideSlope;
    }

    class AirportDataReader
    {
        /// <summary>
        /// Page size for GetAirports: offsets 0, 50, 100 and so on each return up to 50 airports.
        /// </summary>
        private const int SEND_BATCH_SIZE = 50;

        /// <summary>
        /// Static so the static runway lookups share the connection opened by the most recent
        /// instance; a new instance closes it and replaces it for all callers.
        /// </summary>
        private static SQLiteConnection DataConnection;

        /// <summary>
        /// Starts in LoadAirports' ICAO order; SortAirports swaps in a newly ordered list, so every
        /// access must hold AirportsLock.
        /// </summary>
        private List<AirportData> Airports = new List<AirportData>();
        /// <summary>
        /// Used as a lock around the list: each reader or sorter takes the signal (an auto-reset
        /// event lets only one waiter through) and sets it again when done, so paging and
        /// searching never see a half-replaced list.
        /// </summary>
        private AutoResetEvent AirportsLock = new AutoResetEvent(true);

        /// <summary>
        /// Set once after loading; sorting reorders the same airports, so the count stays valid for
        /// paging and searching.
        /// </summary>
        public int AirportCount;

        /// <summary>
        /// Picks the database file by simulator key: "P3Dv5" and "P3Dv4" get their own files, any
        /// other key starting with "P3D" (for example "P3Dv3") gets the general P3D file, keys
        /// starting with "ELITE" get one file, exactly "XPLNv11" gets another, and every other key
        /// falls through to the last file.
        /// </summary>
        public AirportDataReader(string simulator)
        {
            string dataLocation;
            // select proper airport data file
            if (simulator.StartsWith("P3D"))
            {
                // select the proper version of the airport data file for the selected flight simulator
                if (simulator.Equals("P3Dv5"))
                    dataLocation = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\P3D5AirportData.db3";
                else if (simulator.Equals("P3Dv4"))
                    dataLocation = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\P3D4AirportData.db3";
                else
                    dataLocation = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\P3DAirportData.db3";
            }
            else if (simulator.StartsWith("ELITE"))
                dataLocation = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\ELITEAirportData.db3";
            else if (simulator.Equals("XPLNv11"))
                dataLocation = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\XPXIAirportData.db3";
            else
                dataLocation = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\XPLNAirportData.db3";

            // open connection to that file
            DataConnection?.Close();
            DataConnection = new SQLiteConnection("data source = " + dataLocation + "; Password = YOUR_DB_PASSWORD");

            // The connection stays open until the next instance replaces it, and all queries
            // below depend on it.
            DataConnection.Open();

            // Runs after Open because it queries the new connection; the full list is in memory
            // before the constructor returns.
            LoadAirports();
        }

        /// <summary>
        /// Copies up to SEND_BATCH_SIZE airports starting at offset in the current sort order: with
        /// 130 airports, offset 120 returns indices 120 to 129, and an offset at or past the count
        /// returns an empty list. The new list holds the same AirportData objects, not copies of
        /// them.
        /// </summary>
        public List<AirportData> GetAirports(int offset)
        {
            // Blocks until no other paging, search or sort holds the list; the matching Set below
            // releases it.
            AirportsLock.WaitOne();
            AirportsLock.Reset();

            int startIndex = offset;
            // The exclusive end index, capped at the airport count so the last page can be short.
            int endIndex = Math.Min(offset + SEND_BATCH_SIZE, AirportCount);

            List<AirportData> toSend = new List<AirportData>();

            for (int i = startIndex; i < endIndex; i++)
                toSend.Add(Airports[i]);

            AirportsLock.Set();

            return toSend;
        }

        /// <summary>
        /// Returns the index of the first airport, in the current sort order, whose chosen column
        /// starts with value ignoring case, or -1 if none does; for example, searching ICAO for
        /// "eg" matches "EGLL". The index can be passed straight to GetAirports as an offset.
        /// </summary>
        public int GetOffset(string column, string value)
        {
            AirportsLock.WaitOne();
            AirportsLock.Reset();

            int offset = -1;

            for (int i = 0; i < AirportCount; i++)
            {
                AirportData currentAirport = Airports[i];

                // An unrecognized column name leaves this empty, so only an empty search value
                // matches, giving offset 0 when any airports are loaded.
                string valueToCheck = string.Empty;

                // find data in relevant column
                switch (column)
                {
                    case "ICAO": valueToCheck = currentAirport.ICAO; break;
                    case "Name": valueToCheck = currentAirport.Name; break;
                    case "City": valueToCheck = currentAirport.City; break;
                    case "State": valueToCheck = currentAirport.State; break;
                    case "Country": valueToCheck = currentAirport.Country; break;
                }

                if (valueToCheck.ToLower().StartsWith(value.ToLower()))
                {
                    offset = i;
                    break;
                }
            }

            AirportsLock.Set();

            return offset;
        }

        /// <summary>
        /// Queries the database rather than the in-memory list, and assumes a row with this ID
        /// exists because the columns are read straight after the first Read.
        /// </summary>
        public AirportData GetAirportForID(int ID)
        {
            AirportData airport = new AirportData();

            using (SQLiteCommand command = DataConnection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM Airports WHERE ID = @id;";
                command.Parameters.AddWithValue("@id", ID);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    reader.Read();

                    airport.ID = reader.GetInt32(0);
                    airport.ICAO = reader.GetString(1);
                    airport.Name = reader.GetString(2);
                    airport.City = reader.GetString(3);
                    airport.State = reader.GetString(4);
                    airport.Country = reader.GetString(5);
                }
            }

            return airport;
        }

        /// <summary>
        /// Reads one runway by its own ID, with columns in the order ID, airport ID, number,
        /// latitude, longitude, altitude, heading, frequency and glide slope; like GetAirportForID
        /// it assumes the row exists.
        /// </summary>
        public RunwayData GetRunway(int ID)
        {
            RunwayData runway = new RunwayData();

            using (SQLiteCommand command = DataConnection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM Runways WHERE ID = @id;";
                command.Parameters.AddWithValue("@id", ID);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    reader.Read();

                    runway.RunwayID = reader.GetInt32(0);
                    runway.AirportID = reader.GetInt32(1);
                    runway.Number = reader.GetString(2);
                    runway.Latitude = reader.GetDouble(3);
                    runway.Longitude = reader.GetDouble(4);
                    runway.Altitude = reader.GetDouble(5);
                    runway.Heading = reader.GetDouble(6);
                    runway.Frequency = reader.GetInt32(7);
                    runway.GlideSlope = reader.GetDouble(8);
                }
            }

            return runway;
        }

        /// <summary>
        /// Returns one string per parking row of the airport, as tab-separated Key:value pairs such
        /// as "ID:7", then a tab, then "Name:..."; column 1 is not included. Numbers use the
        /// current culture's formatting because they are concatenated with default ToString. An
        /// airport with no parking gives an empty list.
        /// </summary>
        public List<string> GetParking(int ID)
        {
            List<string> parkingData = new List<string>();

            using (SQLiteCommand command = DataConnection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM Parking WHERE Airport LIKE @id;";
                command.Parameters.AddWithValue("@id", ID);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        StringBuilder current = new StringBuilder();

                        current.Append("ID:" + reader.GetInt32(0) + "\t");
                        current.Append("Name:" + reader.GetString(2) + "\t");
                        current.Append("Number:" + reader.GetInt32(3) + "\t");
                        current.Append("Type:" + reader.GetString(4) + "\t");
                        current.Append("Latitude:" + reader.GetDouble(5) + "\t");
                        current.Append("Longitude:" + reader.GetDouble(6) + "\t");
                        current.Append("Heading:" + reader.GetDouble(7));

                        parkingData.Add(current.ToString());
                    }
                }
            }

            return parkingData;
        }

        /// <summary>
        /// Appends every Airports row, ordered by ICAO ignoring case, and records the count; it is
        /// called only from the constructor, so the list starts empty.
        /// </summary>
        private void LoadAirports()
        {
            using (SQLiteCommand command = DataConnection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM Airports ORDER BY ICAO COLLATE NOCASE ";

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        AirportData airport = new AirportData();
                        airport.ID = reader.GetInt32(0);
                        airport.ICAO = reader.GetString(1);
                        airport.Name = reader.GetString(2);
                        airport.City = reader.GetString(3);
                        airport.State = reader.GetString(4);
                        airport.Country = reader.GetString(5);

                        Airports.Add(airport);
                    }
                }
            }

            AirportCount = Airports.Count;
        }

        /// <summary>
        /// Replaces the list with a copy ordered by the chosen column; LINQ ordering is stable, so
        /// airports with equal values keep their previous relative order. An unrecognized column
        /// leaves the list unchanged. Offsets from earlier GetOffset calls refer to the old order
        /// after this runs.
        /// </summary>
        public void SortAirports(string sortBy)
        {
            AirportsLock.WaitOne();
            AirportsLock.Reset();

            // sort for selected column
            switch (sortBy)
            {
                case "ICAO":
                    Airports =
                    (
                        from airport in Airports
                        orderby airport.ICAO
                        select airport
                    ).ToList();

                    break;
                case "Name":
                    Airports =
                    (
                        from airport in Airports
                        orderby airport.Name
                        select airport
                    ).ToList();

                    break;
                case "City":
                    Airports =
                    (
                        from airport in Airports
                        orderby airport.City
                        select airport
                    ).ToList();

                    break;
                case "State":
                    Airports =
                    (
                        from airport in Airports
                        orderby airport.State
                        select airport
                    ).ToList();

                    break;
                case "Country":
                    Airports =
                    (
                        from airport in Airports
                        orderby airport.Country
                        select airport
                    ).ToList();

                    break;
            }

            AirportsLock.Set();
        }

        /// <summary>
        /// Static, so it relies on the connection opened by the latest AirportDataReader. Returns
        /// every runway whose Airport column matches the ID, in query order; AirportID is set from
        /// the argument rather than read from column 1. An airport with no runways gives an empty
        /// list.
        /// </summary>
        public static List<RunwayData> GetRunwaysAtAirport(int ID)
        {
            List<RunwayData> runways = new List<RunwayData>();

            using (SQLiteCommand command = DataConnection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM Runways WHERE Airport LIKE @id;";
                command.Parameters.AddWithValue("@id", ID);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        RunwayData currentRunway = new RunwayData();
                        currentRunway.AirportID = ID;
                        currentRunway.RunwayID = reader.GetInt32(0);
                        currentRunway.Number = reader.GetString(2);
                        currentRunway.Latitude = reader.GetDouble(3);
                        currentRunway.Longitude = reader.GetDouble(4);
                        currentRunway.Altitude = reader.GetDouble(5);
                        currentRunway.Heading = reader.GetDouble(6);
                        currentRunway.Frequency = reader.GetInt32(7);
                        currentRunway.GlideSlope = reader.GetDouble(8);

                        runways.Add(currentRunway);
                    }
                }
            }

            return runways;
        }

        /// <summary>
        /// Looks up the airport by exact ICAO, then returns the first runway GetRunwaysAtAirport
        /// lists for it; returns null when no airport has that ICAO.
        /// </summary>
        public static RunwayData GetRunwayForICAO(string icao)
        {
            RunwayData runway = null;

            using (SQLiteCommand command = DataConnection.CreateCommand())
            {
                AirportData airport = null;

                // get airport id
                command.CommandText = "SELECT * FROM Airports WHERE ICAO = @icao;";
                command.Parameters.AddWithValue("@icao", icao);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    reader.Read();

                    // With no match, Read returns false and HasRows is false, so airport stays
                    // null and no runway lookup is made.
                    if (reader.HasRows)
                    {
                        airport = new AirportData();

                        airport.ID = reader.GetInt32(0);
                        airport.ICAO = reader.GetString(1);
                        airport.Name = reader.GetString(2);
                        airport.City = reader.GetString(3);
                        airport.State = reader.GetString(4);
                        airport.Country = reader.GetString(5);
                    }
                }

                if (airport != null) // found matching airport
                    runway = GetRunwaysAtAirport(airport.ID)[0];
            }

            return runway;
        }
    }
}
