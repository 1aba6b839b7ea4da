/*
 * Static helpers for placing aircraft around runways on a spherical Earth, plus unit and weather
 * conversions, radio frequency encoding, version and file-name checks, process lookup and deep
 * cloning. CalculatePosition, GreatCirclePosition and GreatCirclePositionModified convert degrees
 * to radians and divide nautical miles by EarthRadiusNM to get an angular distance. They then call
 * CalculateLatitude before CalculateLongitude, because the longitude formula needs the new
 * latitude, and convert the result back to degrees. The other helpers stand alone; the only shared
 * state is the lookup tables and regex built when the class loads.
 */
namespace VeldaTor
{
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Text.RegularExpressions;


    /// <summary>
    /// Indexes of the simulators in IndexedDatabases.
    /// </summary>
    public enum SimulatorIndexes
    {
        P3D,
        FSX
    }

    internal class Utilities
    {
        /// <summary>
        /// Keyed by a SimulatorIndexes value cast to int, so look up with (int)SimulatorIndexes.FSX
        /// rather than the enum itself.
        /// </summary>
        public static Dictionary<int, string> IndexedDatabases = new Dictionary<int, string>
        {
            {(int)SimulatorIndexes.P3D, "P3DAircraft.db3"},
            {(int)SimulatorIndexes.FSX, "FSXAircraft.db3"}
        };

        /// <summary>
        /// Dividing a distance in nautical miles by this gives the arc in radians, e.g. 1 NM
        /// becomes about 0.000291.
        /// </summary>
        private const double EarthRadiusNM = 3440.065;
        private const int MetersPerNM = 1852;

        /// <summary>
        /// A character class of every character Path.GetInvalidFileNameChars reports, escaped so
        /// regex metacharacters count literally; one match anywhere in a name rejects it.
        /// </summary>
        private static Regex invalidCharacters = new Regex(@"[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + @"]");
        /// <summary>
        /// Windows device names, kept in lower case because ValidateFileName lowercases and strips
        /// the extension before the lookup.
        /// </summary>
        private static HashSet<string> ReservedNames = new HashSet<string>
        {
            "con", "prn", "aux", "nul", "clock$",
            "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9",
            "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9"
        };

        /// <summary>
        /// Picks a start point relative to the runway's latitude, longitude, heading and altitude
        /// by the position keyword, returning headings in radians. Any unrecognised keyword,
        /// including null, takes the default case and puts the aircraft stationary on the runway
        /// point.
        /// </summary>
        public static PositionData CalculatePosition(RunwayData runway, string position)
        {
            PositionData positionData = new PositionData();
            double distance;
            double bearing;
            double latitude;
            double longitude;
            double newLatitude;
            double newLongitude;

            switch (position)
            {
                case "right":
                    distance = 1;
                    // "right" and "left" sit 1 NM out at 60 degrees either side of the runway
                    // heading, facing the reciprocal at 1000 above runway altitude; for heading
                    // 90, "right" lies on bearing 150 and faces 270.
                    bearing = DegreesToRadians((runway.Heading + 60) % 360);
                    positionData.Heading = DegreesToRadians((runway.Heading + 180) % 360);
                    positionData.Altitude = 1000 + runway.Altitude;
                    positionData.IsMoving = 1;
                    break;
                case "left":
                    distance = 1;
                    bearing = DegreesToRadians((runway.Heading - 60) % 360);
                    positionData.Heading = DegreesToRadians((runway.Heading + 180) % 360);
                    positionData.Altitude = 1000 + runway.Altitude;
                    positionData.IsMoving = 1;
                    break;
                case "rightvec":
                    distance = 8;
                    // The vector points lie 8 NM behind the runway, 15 degrees either side of the
                    // extended centreline, with the aircraft turned 30 degrees toward the
                    // centreline.
                    bearing = DegreesToRadians((runway.Heading + 165) % 360);
                    positionData.Heading = DegreesToRadians((runway.Heading - 30) % 360);
                    // Altitude is the glide-slope height at that distance; with 8 NM and a 3
                    // degree slope, 48609 ft times tan 3 degrees gives about 2547 ft above the
                    // runway.
                    positionData.Altitude = (NauticalMilesToFeet(distance) * Math.Tan(DegreesToRadians(runway.GlideSlope))) + runway.Altitude;
                    positionData.IsMoving = 1;
                    break;
                case "leftvec":
                    distance = 8;
                    bearing = DegreesToRadians((runway.Heading + 195) % 360);
                    positionData.Heading = DegreesToRadians((runway.Heading + 30) % 360);
                    positionData.Altitude = (NauticalMilesToFeet(distance) * Math.Tan(DegreesToRadians(runway.GlideSlope))) + runway.Altitude;
                    positionData.IsMoving = 1;
                    break;
                case "10":
                    distance = 10;
                    // "10", "5" and "2" sit on the extended centreline that many NM behind the
                    // runway, facing the runway heading; for 10 NM at 3 degrees the height is
                    // about 3184 ft above the runway.
                    bearing = DegreesToRadians((runway.Heading + 180) % 360);
                    positionData.Heading = DegreesToRadians(runway.Heading);
                    positionData.Altitude = (NauticalMilesToFeet(distance) * Math.Tan(DegreesToRadians(runway.GlideSlope))) + runway.Altitude;
                    positionData.IsMoving = 1;
                    break;
                case "5":
                    distance = 5;
                    bearing = DegreesToRadians((runway.Heading + 180) % 360);
                    positionData.Heading = DegreesToRadians(runway.Heading);
                    positionData.Altitude = (NauticalMilesToFeet(distance) * Math.Tan(DegreesToRadians(runway.GlideSlope))) + runway.Altitude;
                    positionData.IsMoving = 1;
                    break;
                case "2":
                    distance = 2;
                    bearing = DegreesToRadians((runway.Heading + 180) % 360);
                    positionData.Heading = DegreesToRadians(runway.Heading);
                    positionData.Altitude = (NauticalMilesToFeet(distance) * Math.Tan(DegreesToRadians(runway.GlideSlope))) + runway.Altitude;
                    positionData.IsMoving = 1;
                    break;
                default:
                    // Returns early, so the great-circle step below runs only for the offset
                    // positions that set distance and bearing.
                    positionData.Latitude = runway.Latitude;
                    positionData.Longitude = runway.Longitude;
                    positionData.Heading = DegreesToRadians(runway.Heading);
                    positionData.Altitude = runway.Altitude;
                    positionData.IsMoving = 0;
                    return positionData;
            }

            var radialDistance = distance / EarthRadiusNM;
            latitude = DegreesToRadians(runway.Latitude);
            longitude = DegreesToRadians(runway.Longitude);
            newLatitude = CalculateLatitude(latitude, radialDistance, bearing);
            newLongitude = CalculateLongitude(latitude, newLatitude, longitude, radialDistance, bearing);

            positionData.Latitude = RadiansToDegrees(newLatitude);
            positionData.Longitude = RadiansToDegrees(newLongitude);

            return positionData;
        }

        /// <summary>
        /// Calculates the latitude of a new point, given a starting latitude, distance, and bearing
        /// </summary>
        /// <param name="startingLatitude">The starting latitude in radians</param>
        /// <param name="distanceRadians">angular distance in radians</param>
        /// <param name="heading">heading in radians</param>
        /// <returns>The new latitude point, as a double in radians</returns>
        private static double CalculateLatitude(double startingLatitude, double distanceRadians, double heading)
        {
            // Spherical destination formula; starting on the equator heading north (cos 1) it
            // reduces to asin(sin d), so the new latitude equals the arc d.
            var b = Math.Sin(startingLatitude) * Math.Cos(distanceRadians);
            var c = Math.Cos(startingLatitude) * Math.Sin(distanceRadians) * Math.Cos(heading);
            return Math.Asin(b + c);
        }

        /// <summary>
        /// Calculates the longitude of a new point, given a starting latitude, distance, and bearing
        /// </summary>
        /// <param name="startingLatitude">The starting latitude in radians</param>
        /// <param name="newLatitude">The computed latitude, using great circle distance, in radians</param>
        /// <param name="startingLongitude">The starting longitude in radians</param>
        /// <param name="distanceRadians">angular distance in radians</param>
        /// <param name="heading">heading in radians</param>
        /// <returns>New longitude, in radians</returns>
        private static double CalculateLongitude(double startingLatitude, double newLatitude, double startingLongitude, double distanceRadians, double heading)
        {
            var a = Math.Sin(heading) * Math.Sin(distanceRadians) * Math.Cos(startingLatitude);
            var b = Math.Cos(distanceRadians) - Math.Sin(startingLatitude) * Math.Sin(newLatitude);
            // The offset is added without wrapping, so a start near 180 degrees east moving east
            // yields a longitude past pi radians.
            return startingLongitude + Math.Atan2(a, b);
        }

        /// <summary>
        /// Returns the distance from one lat/lon point to another - in NM
        /// </summary>
        public static double GreatCircleDistance(double firstLatitude, double firstLongitude, double secondLatitude, double secondLongitude)
        {
            firstLatitude = DegreesToRadians(firstLatitude);
            firstLongitude = DegreesToRadians(firstLongitude);
            secondLatitude = DegreesToRadians(secondLatitude);
            secondLongitude = DegreesToRadians(secondLongitude);

            // Spherical law of cosines on radians, scaled by EarthRadiusNM; one degree along a
            // meridian gives about 60.04 NM.
            var distanceInRadians = Math.Acos(Math.Sin(firstLatitude) * Math.Sin(secondLatitude) + Math.Cos(firstLatitude) * Math.Cos(secondLatitude) * Math.Cos(firstLongitude - secondLongitude));
            return distanceInRadians * EarthRadiusNM;
        }

        /// <summary>
        /// Returns the bearing from one lat/lon point to another
        /// </summary>
        public static double GreatCircleBearing(double firstLatitude, double firstLongitude, double secondLatitude, double secondLongitude)
        {
            firstLatitude = DegreesToRadians(firstLatitude);
            firstLongitude = DegreesToRadians(firstLongitude);
            secondLatitude = DegreesToRadians(secondLatitude);
            secondLongitude = DegreesToRadians(secondLongitude);

            double longitudeDifference = secondLongitude - firstLongitude;

            var e1 = Math.Sin(longitudeDifference) * Math.Cos(secondLatitude);
            var e2 = Math.Cos(firstLatitude) * Math.Sin(secondLatitude) - Math.Sin(firstLatitude) * Math.Cos(secondLatitude) * Math.Cos(longitudeDifference);
            // Atan2 gives radians from -pi to pi, zero at true north and positive toward east; due
            // east along the equator gives pi/2, so callers wanting a 0 to 360 compass value must
            // convert and add 360 to negatives.
            var trueCourse = Math.Atan2(e1, e2);

            return trueCourse;
        }

        /// <summary>
        /// Takes degrees and nautical miles and returns a point in degrees.
        /// </summary>
        public static Position GreatCirclePosition(double latitude, double longitude, double heading, double distance)
        {
            Position position;
            var radialDistance = distance / EarthRadiusNM;
            double latitudeRadians = DegreesToRadians(latitude);
            double longitudeRadians = DegreesToRadians(longitude);
            // Adds 180 so the point is placed behind the given heading; heading 90 moves the point
            // west.
            double headingDegrees = (heading + 180) % 360;
            double headingRadians = DegreesToRadians(headingDegrees);
            double newLatitude = CalculateLatitude(latitudeRadians, radialDistance, headingRadians);
            double newLongitude = CalculateLongitude(latitudeRadians, newLatitude, longitudeRadians, radialDistance, headingRadians);
            position.latitude = RadiansToDegrees(newLatitude);
            position.longitude = RadiansToDegrees(newLongitude);
            return position;
        }

        /// <summary>
        /// Same as GreatCirclePosition but moves along the heading itself rather than its
        /// reciprocal.
        /// </summary>
        public static Position GreatCirclePositionModified(double latitude, double longitude, double heading, double distance)
        {
            Position position;
            double radialDistance = distance / EarthRadiusNM;
            double latitudeRadians = DegreesToRadians(latitude);
            double longitudeRadians = DegreesToRadians(longitude);
            // Adding 360 first keeps headings down to -360 nonnegative, e.g. -30 becomes 330.
            double headingRadians = DegreesToRadians((heading + 360) % 360);
            double newLatitude = CalculateLatitude(latitudeRadians, radialDistance, headingRadians);
            double newLongitude = CalculateLongitude(latitudeRadians, newLatitude, longitudeRadians, radialDistance, headingRadians);
            position.latitude = RadiansToDegrees(newLatitude);
            position.longitude = RadiansToDegrees(newLongitude);
            return position;
        }

        /// <summary>
        /// Converts from degrees to radians
        /// </summary>
        /// <param name="degrees"></param>
        /// <returns></returns>
        public static double DegreesToRadians(double degrees)
        {
            return Math.PI * degrees / 180;
        }

        /// <summary>
        /// Converts from radians to degrees
        /// </summary>
        /// <param name="radians"></param>
        /// <returns></returns>
        public static double RadiansToDegrees(double radians)
        {
            return radians * 180 / Math.PI;
        }

        public static double FeetToMeters(double feet)
        {
            // 3.28084 feet per metre.
            return feet / 3.28084;
        }

        public static double MetersToFeet(double meters)
        {
            return meters * 3.28084;
        }

        public static double NauticalMilesToFeet(double nauticalMiles)
        {
            // 6076.12 feet per nautical mile, matching the 1852 m mile.
            return nauticalMiles * 6076.12;
        }

        public static double FeetToNauticalMiles(double feet)
        {
            return feet / 6076.12;
        }

        public static double StatuteMilesToMeters(double statuteMiles)
        {
            return statuteMiles * 1609.34;
        }

        public static double KnotsToFeetPerSecond(double knots)
        {
            // One knot is 1.68781 feet per second.
            return knots * 1.68781;
        }

        public static double FeetPerSecondToKnots(double feetPerSecond)
        {
            return feetPerSecond / 1.68781;
        }

        public static double CelsiusToFahrenheit(double tempC)
        {
            return 1.8 * tempC + 32;
        }

        public static double FahrenheitToCelsius(double tempF)
        {
            return (5.0 / 9) * (tempF - 32);
        }

        public static double DewPointFromTemp(double T, int RH)
        {
            // Magnus form with constants 17.62 and 243.12, taking T in Celsius and RH in percent;
            // (log10 RH - 2) / 0.4343 equals ln(RH/100). At RH 100 the log term is zero and the
            // result equals T.
            double LOGRH = (Math.Log10(RH) - 2) / 0.4343 + (17.62 * T) / (243.12 + T);
            return 243.12 * LOGRH / (17.62 - LOGRH);
        }

        public static double GetSeaLevelQNH(double QNH, double T, double elevation)
        {
            // QNH is taken in inches of mercury and converted to hectopascals.
            var hpa = QNH * 33.8639;
            var kelvin = T + 273.15;

            // Exponential pressure ratio with scale height kelvin times 29.263; elevation 0 makes
            // delta 1.
            var delta = Math.Pow(Math.E, -elevation / (kelvin * 29.263));

            // Converts back to inches of mercury and rounds to two places; with elevation 0, QNH
            // 29.92 returns 29.92.
            return Math.Round(hpa / delta * 0.02953, 2);
        }

        public static double ComplexParse(string input)
        {
            // Accepts a whole number ("12"), a decimal ("1.25" or ".5"), a fraction ("3/4") or a
            // mixed number ("1 1/2"), with surrounding spaces allowed.
            Regex complex = new Regex(@"^\s*(\d*?)(\s*\.(\d*)|\s*(\d+)\s*/\s*(\d+))?\s*$");
            Match m = complex.Match(input);
            double result = 0;

            // Group 1 is empty for ".5", "3/4" or text that does not match, so the failed TryParse
            // leaves result at 0; input such as "abc" returns 0.
            double.TryParse(m.Groups[1].Value, out result);

            if (m.Groups[3].Success)
            {
                // Rebuilds the fractional digits as "0.xx" so "1.25" becomes 1 + 0.25.
                result = result + double.Parse("0." + m.Groups[3].Value);
            }
            else if (m.Groups[4].Success && m.Groups[5].Success)
            {
                // Mixed number: for "1 1/2" the lazy group 1 settles on "1" and this adds 1/2,
                // giving 1.5.
                result = result + double.Parse(m.Groups[4].Value) / double.Parse(m.Groups[5].Value);
            }

            return result;
        }

        /// <summary>
        /// Packs a radio frequency as five BCD nibbles, lowest digit in the lowest nibble.
        /// </summary>
        public static int GetBCDFrequency(int frequency)
        {
            // Drops trailing digits until the value is at most 11795; 118000 becomes 11800 and
            // then 1180.
            while (frequency > 11795)
                frequency /= 10;

            int BCDvalue = 0;
            for (int i = 0; i < 5; i++)
            {
                // Five passes store five digits, so 1180 becomes 0x01180 and 11795 becomes
                // 0x11795.
                BCDvalue |= (frequency % 10) << (i * 4);
                frequency /= 10;
            }

            return BCDvalue;
        }

        public static bool VersionOutdated(byte[] data, int minimumVersion, out string versionNumber)
        {
            // Only a 12-byte buffer is checked: 8 ASCII bytes of marker text, then a 32-bit
            // version.
            if (12 == data.Length)
            {
                var magicString = Encoding.ASCII.GetString(data, 0, 8);
                // BitConverter uses machine byte order; on little-endian machines bytes 8, 9, 10 =
                // 3, 2, 1 give 0x010203, so minimumVersion must be encoded the same way.
                var versionToCheck = BitConverter.ToInt32(data, 8);
                // The same bytes read as "1.2.3", the highest byte first.
                versionNumber = data[10] + "." + data[9] + "." + data[8];
                // Outdated when the marker differs or the packed version is below the minimum.
                return (false == magicString.Equals("Elite596")) || (minimumVersion > versionToCheck);
            }

            // Any other length reports "1.0.0" and counts as outdated.
            versionNumber = "1.0.0";
            return true;
        }

        public static bool ValidateFileName(string name)
        {
            if (invalidCharacters.IsMatch(name))
                return false;

            name = name.ToLower();
            // Lowercasing then stripping the extension makes "CON.txt" become "con", which is
            // rejected.
            name = Path.GetFileNameWithoutExtension(name);
            return false == ReservedNames.Contains(name);
        }

        public static string GetProcessPath(string processName, out Process processRef)
        {
            var selectString = "SELECT ProcessId, Name, ExecutablePath FROM Win32_Process";
            using (var searcher = new ManagementObjectSearcher(selectString))
            {
                using (var managementObjects = searcher.Get())
                {
                    // Joins WMI process records with Process.GetProcesses on process id to get
                    // both a live Process and its executable path.
                    var matchedProcesses = Process.GetProcesses().Join(managementObjects.Cast<ManagementObject>(), 
                        process => process.Id, 
                        managementObject => (int)(uint)managementObject["ProcessId"],
                        (process, managementObject) => new { Process = process, Name = (string)managementObject["Name"], Path = (string)managementObject["ExecutablePath"] });
                    
                    foreach (var matchedProcess in matchedProcesses)
                    {
                        // The first match whose name starts with processName wins; the comparison
                        // is case-sensitive.
                        if (matchedProcess.Name.StartsWith(processName))
                        {
                            processRef = matchedProcess.Process;
                            // Returns the folder of the executable, not the full path.
                            return Path.GetDirectoryName(matchedProcess.Path);
                        }
                    }
                }
            }

            // No match yields an empty string and a null process.
            processRef = null;
            return string.Empty;
        }

        /// <summary>
        /// Deep copy by serialising to memory with DataContractSerializer and reading back.
        /// </summary>
        public static T Clone<T>(T source)        
        {
            // The check is on the static type T, not on the runtime type of source.
            if (!typeof(T).IsSerializable)
                return default(T);
            if (ReferenceEquals(source, null))
                return default(T);
            
            // Uses the runtime type so derived instances keep their type; the fifth argument
            // preserves object references, so shared references and cycles survive, and the item
            // limit is int.MaxValue.
            var serializer = new DataContractSerializer(source.GetType(), null, int.MaxValue, false, true, null);
            Stream stream = new MemoryStream();
            using (stream)
            {
                serializer.WriteObject(stream, source);
                // The stream must be rewound after writing, or ReadObject would start at the end
                // and find nothing.
                stream.Seek(0, SeekOrigin.Begin);
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}
