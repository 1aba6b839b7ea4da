/*
 * Checks the airport reader against each simulator's database file, which must all hold the same
 * twelve airports. The reader is used the way the browser uses it: pages from an offset, searches
 * of one column that ignore case, and sorts by any column. One reader instance keeps its sort
 * order from call to call, so each search offset is read against the sort in force at that moment.
 * Runway lookups are static and go by database ID or ICAO code.
 */
using System.Linq;
using Xunit;

namespace VeldaTor.Tests
{
    /// <summary>
    /// The airport browser's data in each simulator's database file, as ConnectionEstablished
    /// opens it; the simulator tests drive the same through the tablet and reposition on it.
    /// </summary>
    [Collection("Program")]
    public class AirportTests
    {
        /// <summary>
        /// Reads one page from the given offset and keeps only the ICAO codes, so a whole page can
        /// be compared as one array.
        /// </summary>
        private static string[] Icao(AirportDataReader reader, int offset)
        {
            return reader.GetAirports(offset).Select(a => a.ICAO).ToArray();
        }

        [Theory]
        [InlineData("P3Dv3")]
        [InlineData("P3Dv4")]
        [InlineData("P3Dv5")]
        [InlineData("XPLN")]
        [InlineData("XPLNv11")]
        [InlineData("ELITEv9")]
        public void DatabasePagesCountsSearchesEveryColumnSortsAndListsRunways(string simulator)
        {
            var reader = new AirportDataReader(simulator);

            Assert.Equal(12, reader.AirportCount);
            Assert.Equal(new[] { "EDDF", "EGLL", "KBFI", "KJFK", "KLAX", "KPAE", "KPDX", "KRNT", "KSEA", "KSFO", "KTIW", "LFPG" }, Icao(reader, 0));
            // Ten of the twelve rows come before offset 10, so that page holds only the last two.
            // An offset past the end gives an empty page, not an error.
            Assert.Equal(new[] { "KTIW", "LFPG" }, Icao(reader, 10));
            Assert.Empty(Icao(reader, 50));

            // The searches match "ks", "SEATTLE" and "cal" whatever their case. The result is the
            // row index in the current sort: KSEA is ninth in ICAO order, so it is at 8.
            Assert.Equal(8, reader.GetOffset("ICAO", "ks"));
            Assert.Equal(6, reader.GetOffset("Name", "port"));
            Assert.Equal(2, reader.GetOffset("City", "SEATTLE"));
            Assert.Equal(4, reader.GetOffset("State", "cal"));
            Assert.Equal(11, reader.GetOffset("Country", "fr"));
            // -1 means no row matches.
            Assert.Equal(-1, reader.GetOffset("ICAO", "ZZ"));

            reader.SortAirports("City");
            Assert.Equal("KPAE", Icao(reader, 0)[0]);
            // Sorting keeps the previous order among equal values.
            reader.SortAirports("Country");
            Assert.Equal(new[] { "LFPG", "EDDF", "EGLL", "KPAE" }, Icao(reader, 0).Take(4));
            // Three rows of other countries sort before the United States ones, so the first of
            // those is at 3.
            Assert.Equal(3, reader.GetOffset("Country", "united s"));
            reader.SortAirports("Name");
            Assert.Equal("KBFI", Icao(reader, 0)[0]);
            reader.SortAirports("State");
            Assert.Equal("KLAX", Icao(reader, 0)[0]);
            reader.SortAirports("ICAO");
            Assert.Equal("EDDF", Icao(reader, 0)[0]);

            // IDs are database keys, not row positions, so ID 1 is still KSEA after all the sorts
            // above.
            Assert.Equal("KSEA", reader.GetAirportForID(1).ICAO);
            Assert.Equal(new[] { "16L", "34R", "16C", "34C", "16R", "34L" }, AirportDataReader.GetRunwaysAtAirport(1).Select(r => r.Number));
            // The frequency is kept as an integer, 11030 for 110.30 MHz, and the glide slope is in
            // degrees.
            RunwayData runway = AirportDataReader.GetRunwayForICAO("KSEA");
            Assert.Equal(new object[] { "16L", 47.463797, -122.307752, 425.0, 180.34, 11030, 3.0 },
                new object[] { runway.Number, runway.Latitude, runway.Longitude, runway.Altitude, runway.Heading, runway.Frequency, runway.GlideSlope });
            // NAV1 is tuned with the frequency in BCD: 110.30 MHz.
            Assert.Equal(0x11030, Utilities.GetBCDFrequency(runway.Frequency));
            Assert.Equal(2.75, reader.GetRunway(2).GlideSlope);
            // An unknown ICAO code gives null rather than throwing.
            Assert.Null(AirportDataReader.GetRunwayForICAO("ZZZZ"));
        }
    }
}
