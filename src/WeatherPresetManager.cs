/*
 * Reads and writes weather presets kept in XML files under the executable's Resources folder. One
 * path reads a METAR preset file by name and either returns the preset's raw text or turns its
 * cloud layers, visibility, weather string and wind into a fixed-layout byte list for X-Plane. In
 * that conversion, layers are lifted by ground altitude, sorted, merged where they overlap, cut to
 * three and padded. The other path keeps a per-simulator list of WeatherPresetData in a .wxml file
 * chosen by simulator name prefix, serialized with DataContractSerializer. The public methods
 * other than GetPresetFSXMetar catch exceptions and report them as null, false or an error
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace VeldaTor
{
    class WeatherPresetManager
    {
        /// <summary>
        /// Fixed once from the executable's directory; only the METAR methods read it, while the
        /// .wxml methods build their own paths.
        /// </summary>
        public static string PresetsSavePath = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\" + "WeatherPresets.xml";

        /// <summary>
        /// Returns the name child of each presetdata/METAR entry in document order. It returns null
        /// when the file is missing or anything throws, so one entry without a name node makes the
        /// whole result null.
        /// </summary>
        public static List<string> GetPresetNamesMetar()
        {
            try
            {
                if (File.Exists(PresetsSavePath))
                {
                    XmlDocument document = new XmlDocument();
                    // With a null resolver, Load does not fetch external entities or DTDs that the
                    // file refers to.
                    document.XmlResolver = null;
                    document.Load(PresetsSavePath);
                    XmlNodeList nodeList = document.DocumentElement.SelectNodes("presetdata/METAR");
                    List<string> names = new List<string>();
                    for (int i = 0; i < nodeList.Count; i++)
                    {
                        XmlNode nodeChild = nodeList[i];
                        XmlNode nameNode = nodeChild.SelectSingleNode("name");
                        names.Add(nameNode.InnerText);
                    }

                    return names;
                }
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up the preset's position, then walks the list until it reaches that position and
        /// returns its raw_text. With no match the index stays -1, no iteration matches, and null
        /// comes back. Every entry up to the match is read, so each needs a raw_text child, and
        /// this method has no catch of its own.
        /// </summary>
        public static string GetPresetFSXMetar(string presetName)
        {
            int index;
            XmlNodeList nodeList = GetPresetMetar(presetName, out index);
            if (nodeList != null)
            {
                for (int i = 0; i < nodeList.Count; i++)
                {
                    XmlNode nodeChild = nodeList[i];
                    XmlNode metar = nodeChild.SelectSingleNode("raw_text");
                    string rawText = metar.InnerText;
                    if (index == i)
                        return rawText;
                }
                return null;

            }
            return null;
        }

        /// <summary>
        /// Builds the X-Plane weather bytes for the named preset and hands back its raw METAR
        /// through presetMetar. Any exception returns null with presetMetar left empty. This
        /// includes an unknown name, because index -1 makes nodeList[index] yield null.
        /// </summary>
        public static List<byte> GetPresetXPlaneMetar(FlightData currentFlight, string presetName, out string presetMetar)
        {
            presetMetar = string.Empty;
            try
            {
                int index;
                XmlNodeList nodeList = GetPresetMetar(presetName, out index);
                XmlNode nodeChild = nodeList[index];
                XmlNode metar = nodeChild.SelectSingleNode("raw_text");
                XmlNodeList layers = nodeChild.SelectNodes("sky_condition");
                XmlNode visibilityNode = nodeChild.SelectSingleNode("visibility_statute_mi");
                XmlNode wxNode = nodeChild.SelectSingleNode("wx_string");
                XmlNode directionNode = nodeChild.SelectSingleNode("wind_dir_degrees");
                XmlNode speedNode = nodeChild.SelectSingleNode("wind_speed_kt");

                // determine cloud coverages
                int groundAlt = (int)currentFlight.GroundAltitude;
                // Cloud bases in the file are above ground level; adding the truncated ground
                // altitude makes them absolute, e.g. a 1500 ft base over 420.7 ft ground becomes
                // 1920. Layers without cloud_base_ft_agl keep SkyCondition's default base.
                List<SkyCondition> coverages = new List<SkyCondition>();
                foreach (XmlNode cloud in layers)
                {
                    SkyCondition coverage = new SkyCondition();
                    coverage.CoverageFromString(cloud.Attributes["sky_cover"].Value);
                    XmlAttribute altitude = cloud.Attributes["cloud_base_ft_agl"];
                    if (null != altitude)
                    {
                        coverage.CloudBase = int.Parse(altitude.Value) + groundAlt;
                        coverage.DetermineCloudTop(coverage.CloudBase, 2000);
                    }
                    coverages.Add(coverage);
                }

                // sort coverages
                coverages.Sort((SkyCondition a, SkyCondition b) => {
                    return a.CloudBase.CompareTo(b.CloudBase);
                });

                // reduce layers so they don't intersect one another - merge when needed
                for (int i = 0; i < coverages.Count - 1; i++)
                {
                    SkyCondition coverageUnder = coverages[i];
                    SkyCondition coverageOver = coverages[i + 1];
                    // Layers overlap when the upper base is below the lower top. If the stronger
                    // coverage index is under 4 and the pair spans more than 4000 ft, the upper
                    // layer is pushed up to start at the lower top. Otherwise the lower layer
                    // takes the stronger coverage and the upper layer is removed, and i-- rechecks
                    // the grown layer against its new neighbour. E.g. bases 3000 and 4000 with
                    // tops 5000 and 6000 span only 3000 ft, so they merge.
                    if (coverageOver.CloudBase < coverageUnder.CloudTop)
                    {
                        short coverage = Math.Max(coverageUnder.CoverageIndex, coverageOver.CoverageIndex);
                        if (coverage < 4 && (coverageOver.CloudTop - coverageUnder.CloudBase) > 4000)
                            coverageOver.CloudBase = coverageUnder.CloudTop;
                        else
                        {
                            coverageUnder.DetermineCloudTop(coverageOver.CloudBase, 2000);
                            coverageUnder.CoverageIndex = coverage;
                            coverages.RemoveAt(i + 1);
                            i--;
                        }
                    }
                }

                // prioritize bottom-most layers if there are too many after merges
                coverages.Sort((SkyCondition a, SkyCondition b) => {
                    return a.CompareTo(b);
                });
                // After the CompareTo sort only the first three entries survive, because the
                // packet has exactly three layer slots; the following sort restores base order for
                // writing.
                if (coverages.Count > 3)
                    coverages.RemoveRange(3, coverages.Count - 3);

                // sort one more time
                coverages.Sort((SkyCondition a, SkyCondition b) => {
                    return a.CloudBase.CompareTo(b.CloudBase);
                });

                // determine visibility
                double visibilityMi = Utilities.ComplexParse(visibilityNode.InnerText);
                // A reading within 0.1 mi of 10 is treated as unlimited and raised to 100 mi
                // before conversion, e.g. 9.95 becomes 100.
                if (Math.Abs(visibilityMi - 10d) <= 0.1d)
                    visibilityMi = 100d;
                double visibilityMeters = Utilities.StatuteMilesToMeters(visibilityMi);

                // determine weather
                byte isStorm = 0;
                // Without a wx_string node, both the storm flag and the weather byte stay 0.
                byte weather = wxNode != null ? ProcessWX(visibilityMeters, wxNode.InnerText, out isStorm) : (byte)0;

                // determine wind
                ushort windSpeed = ushort.Parse(speedNode.InnerText);
                // Both wind values are parsed as unsigned 16-bit numbers; a missing node or
                // non-numeric text throws into the catch, so the whole method returns null.
                ushort windHeading = ushort.Parse(directionNode.InnerText);


                /*
                create xplane weather packet
                  visibility - 4
                  storm - 1
                  weather - 1
                  first lower - 2
                  first upper - 2
                  first coverage - 2
                  wind heading - 2
                  wind speed - 2
                  unknown - 2
                  second lower - 2
                  second upper - 2
                  second coverage - 2
                  wind heading - 2
                  wind speed - 2
                  unknown - 2
                  third lower - 2
                  third upper - 2
                  third coverage - 2
                  wind heading - 2
                  wind speed - 2
                  unknown - 2
                */

                List<byte> packet = new List<byte>();
                // Visibility goes out as a 4-byte float in meters, followed by the storm and
                // weather bytes. BitConverter writes in the machine's byte order.
                packet.AddRange(BitConverter.GetBytes((float)visibilityMeters));
                packet.Add(isStorm);
                packet.Add(weather);
                // lastUpper carries the previous slot's top, so each slot starts no lower than the
                // one beneath it.
                int lastUpper = 0;
                for (int i = 0; i < 3; i++)
                {
                    SkyCondition coverage;
                    // Missing layers become coverage-0 slabs 2000 ft thick stacked on the last
                    // top. With one layer topping at 5000, slots two and three span 5000–7000 and
                    // 7000–9000.
                    if (i < coverages.Count)
                    {
                        coverage = coverages[i];
                        coverage.CloudBase = Math.Max(coverage.CloudBase, lastUpper);
                    }
                    else
                    {
                        coverage = new SkyCondition();
                        coverage.CoverageIndex = 0;
                        coverage.CloudBase = lastUpper;
                        coverage.CloudTop = lastUpper + 2000;
                    }
                    lastUpper = coverage.CloudTop;
                    // Casting to ushort writes each base, top and coverage index as 2 bytes, and
                    // values outside 0–65535 wrap. Each slot repeats the same wind heading and
                    // speed and ends with a zero ushort.
                    packet.AddRange(BitConverter.GetBytes((ushort)coverage.CloudBase));
                    packet.AddRange(BitConverter.GetBytes((ushort)coverage.CloudTop));
                    packet.AddRange(BitConverter.GetBytes((ushort)coverage.CoverageIndex));
                    packet.AddRange(BitConverter.GetBytes(windHeading));
                    packet.AddRange(BitConverter.GetBytes(windSpeed));
                    packet.AddRange(BitConverter.GetBytes((ushort)0));
                }
                // presetMetar is set only once the packet is complete, so any earlier failure
                // leaves it empty.
                presetMetar = metar.InnerText;
                return packet;
            }
            catch { return null; }
        }

        /// <summary>
        /// Loads the whole METAR list and returns it with the position of the first entry whose
        /// name equals presetName exactly, case-sensitively. The index stays -1 when nothing
        /// matches, and a missing file or an exception gives null with -1. Callers index into the
        /// returned list themselves.
        /// </summary>
        private static XmlNodeList GetPresetMetar(string presetName, out int indexOfPreset)
        {
            indexOfPreset = -1;
            try
            {
                if (File.Exists(PresetsSavePath))
                {
                    XmlDocument document = new XmlDocument();
                    document.XmlResolver = null;
                    document.Load(PresetsSavePath);
                    XmlNodeList nodeList = document.DocumentElement.SelectNodes("presetdata/METAR");
                    for (int i = 0; i < nodeList.Count; i++)
                    {
                        XmlNode nodeChild = nodeList[i];
                        XmlNode nameNode = nodeChild.SelectSingleNode("name");
                        if (presetName.Equals(nameNode.InnerText))
                        {
                            indexOfPreset = i;
                            break;
                        }
                    }

                    return nodeList;
                }
                else
                    return null;
            }
            catch
            {
                indexOfPreset = -1;
                return null;
            }
        }

        /// <summary>
        /// Maps a wx_string to a weather byte and a storm flag. Thunderstorms are checked first and
        /// scored 30, 60 or 90 by the leading sign. Otherwise rain, showers or drizzle give a base
        /// that the sign moves up or down. Any other string returns 0 with isStorm 0.
        /// </summary>
        private static byte ProcessWX(double visibility, string wxString, out byte isStorm)
        {
            const int PENALTY = 10;
            // Visibility here is in meters; the penalty applies below 3 statute miles.
            int typePenalty = visibility < Utilities.StatuteMilesToMeters(3) ? PENALTY : 0;

            // check for storm first
            if (wxString.Contains("TS"))
            {
                isStorm = 1;
                // Only the first character is checked for intensity, e.g. "+TSRA" at 2 mi
                // visibility gives 90 + 10 = 100 with isStorm 1.
                switch (wxString[0])
                {
                    case '+':
                        return (byte)(90 + typePenalty);
                    case '-':
                        return (byte)(30 + typePenalty);
                    default:
                        return (byte)(60 + typePenalty);
                }
            }

            // determine type with no storm
            isStorm = 0;
            Regex badVisibilityRegex = new Regex("(FG)|(BR)|(DU)|(SA)|(VA)|(HZ)|(FU)|(PY)");
            // Any of these codes sets the penalty to -10, overriding the low-visibility +10, so
            // "-RA BR" scores 75 - 15 - 10 = 50.
            typePenalty = badVisibilityRegex.Match(wxString).Success ? -1 * PENALTY : typePenalty;

            int baseIntensity, modifier;
            if (wxString.Contains("RA"))
            {
                baseIntensity = 75;
                modifier = 15;
            }
            else if (wxString.Contains("SH"))
            {
                baseIntensity = 50;
                modifier = 10;
            }
            else if (wxString.Contains("DZ"))
            {
                baseIntensity = 30;
                modifier = 10;
            }
            else
                return 0;

            switch (wxString[0])
            {
                case '+':
                    return (byte)(baseIntensity + modifier + typePenalty);
                case '-':
                    return (byte)(baseIntensity - modifier + typePenalty);
                default:    // moderate wx
                    return (byte)(baseIntensity + typePenalty);
            }
        }

        /// <summary>
        /// Chooses the file by simulator prefix: P3D and ELITE have their own .wxml files, and any
        /// other name falls back to the XPLN file. Returns the deserialized list with an empty
        /// error, or null with a not-found message or the exception's message.
        /// </summary>
        public static List<WeatherPresetData> GetPresets(string simulator, out string error)
        {
            try
            {
                string saveDir = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\";
                string savePath = string.Empty;
                if (simulator.StartsWith("P3D"))
                    savePath = saveDir + "P3DWeatherPresets.wxml";
                else if (simulator.StartsWith("ELITE"))
                    savePath = saveDir + "ELITEWeatherPresets.wxml";
                else
                    savePath = saveDir + "XPLNWeatherPresets.wxml";

                if (File.Exists(savePath))
                {
                    using (FileStream fs = new FileStream(savePath, FileMode.Open, FileAccess.Read))
                    {
                        DataContractSerializer ser = new DataContractSerializer(typeof(List<WeatherPresetData>));
                        List<WeatherPresetData> list = (List<WeatherPresetData>)ser.ReadObject(fs);
                        error = string.Empty;
                        return list;
                    }
                }
                else
                    error = "Weather quick settings file not found";

                return null;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>
        /// Reads the existing list for the simulator, or starts empty when the file is absent, then
        /// appends the new entry and rewrites the whole file indented. Names are not checked, so
        /// saving the same name twice stores two entries. Returns false on a null list or on any
        /// exception.
        /// </summary>
        public static bool SavePreset(string simulator, string name, WeatherState weather, int groundAltitude)
        {
            try
            {
                string saveDir = Path.GetDirectoryName(Application.ExecutablePath) + "\\Resources\\";
                string savePath = string.Empty;
                if (simulator.StartsWith("P3D"))
                    savePath = saveDir + "P3DWeatherPresets.wxml";
                else if (simulator.StartsWith("ELITE"))
                    savePath = saveDir + "ELITEWeatherPresets.wxml";
                else
                    savePath = saveDir + "XPLNWeatherPresets.wxml";

                List<WeatherPresetData> presets;
                if (File.Exists(savePath))
                {
                    using (FileStream fs = new FileStream(savePath, FileMode.Open, FileAccess.Read))
                    {
                        DataContractSerializer ser = new DataContractSerializer(typeof(List<WeatherPresetData>));
                        presets = (List<WeatherPresetData>)ser.ReadObject(fs);
                    }
                }
                else
                {
                    presets = new List<WeatherPresetData>();
                }

                // Covers a file that deserializes to a null list; nothing is written in that case.
                if (presets == null)
                    return false;

                WeatherPresetData data = new WeatherPresetData();
                data.Name = name;
                data.GroundAlt = groundAltitude;
                data.Weather = weather;
                presets.Add(data);

                if (!Directory.Exists(saveDir))
                    Directory.CreateDirectory(saveDir);

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                // XmlWriter.Create on a path replaces any existing file, which is why the full
                // list read above, plus the new entry, is written back.
                using (XmlWriter writer = XmlWriter.Create(savePath, settings))
                {
                    DataContractSerializer ser = new DataContractSerializer(typeof(List<WeatherPresetData>));
                    ser.WriteObject(writer, presets);
                }

                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// The DataContract and DataMember names fix the XML element names, so renaming these C# fields
    /// does not change the .wxml format that GetPresets and SavePreset read and write.
    /// </summary>
    [DataContract(Name = "WeatherPreset")]
    public class WeatherPresetData
    {
        [DataMember(Name = "Name")]
        public string Name;

        [DataMember(Name = "GroundAlt")]
        public int GroundAlt;

        [DataMember(Name = "Weather")]
        public WeatherState Weather;
    }
}
