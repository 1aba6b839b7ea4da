/*
 * Fetches recent METAR reports in a box around a position from the configured web service and
 * turns the chosen station's report into simulator weather. GetLiveMetar downloads and parses the
 * XML and picks the index of the nearest usable station. Each of the three public entry points
 * calls it with its own simulator kind. The flight-sim path returns every raw report text. The
 * X-Plane and ELITE paths read one report's fields, merge and rank its cloud layers with
 * SkyCondition, score the weather string through ProcessWX or ProcessELITEWX, and pack the result
 * into a fixed byte layout, handing back the chosen raw report through closestMetar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace VeldaTor
{
    class LiveMetarProcessor
    {
        /// <summary>
        /// Chooses how GetLiveMetar locates stations: ELITE skips the runway lookup and uses each
        /// report's own coordinates.
        /// </summary>
        enum Simulators { FlightSim, XPlane, ELITE }

        /// <summary>
        /// Returns the raw_text of every report in the box, or null when the fetch fails.
        /// closestMetar stays empty unless a report was picked as closest, because GetLiveMetar
        /// leaves the index at -1 when none is.
        /// </summary>
        public static List<string> FSXGetLiveMetar(double longitude, double latitude, out string closestMetar)
        {
            closestMetar = string.Empty;
            int closestIndex;
            XmlNodeList metars = GetLiveMetar(longitude, latitude, Simulators.FlightSim, out closestIndex);
            if (metars != null)
            {
                List<string> results = new List<string>();
                for (int i = 0; i < metars.Count; ++i)
                {
                    var metar = metars[i];
                    var raw = metar.SelectSingleNode("raw_text");
                    var text = raw.InnerText;
                    results.Add(text);
                    if (closestIndex == i)
                    {
                        closestMetar = text;
                    }
                }
                return results;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Packs the closest report into 54 bytes: visibility float, storm flag byte, intensity
        /// byte, sea-level temperature float, dew point float and altimeter int, then three 12-byte
        /// cloud layers. Any exception along the way, including a failed fetch, makes it return
        /// null.
        /// </summary>
        public static List<byte> XPlaneGetLiveMetar(double longitude, double latitude, out string closestMetar)
        {
            closestMetar = string.Empty;
            try
            {
                int closestIndex;
                var metars = GetLiveMetar(longitude, latitude, Simulators.XPlane, out closestIndex);
                var first = metars[closestIndex];
                var raw = first.SelectSingleNode("raw_text");
                var elevation = first.SelectSingleNode("elevation_m");
                var skyConditions = first.SelectNodes("sky_condition");
                var visibility = first.SelectSingleNode("visibility_statute_mi");
                var weatherString = first.SelectSingleNode("wx_string");
                var wind_dir_degrees = first.SelectSingleNode("wind_dir_degrees");
                var wind_speed = first.SelectSingleNode("wind_speed_kt");
                var temperature = first.SelectSingleNode("temp_c");
                var dew_point = first.SelectSingleNode("dewpoint_c");
                var altimeter = first.SelectSingleNode("altim_in_hg");
                // Elevation is required, since a missing elevation_m node throws and the method
                // returns null. Its feet value is added to each cloud_base_ft_agl below.
                var elevationValue = Double.Parse(elevation.InnerText);
                var elevInFeet = (int)Utilities.MetersToFeet(elevationValue);

                var clouds = new List<SkyCondition>();
                foreach (XmlNode n in skyConditions)
                {
                    var c = new SkyCondition();
                    c.CoverageFromString(n.Attributes["sky_cover"].Value);
                    // Layers without a base attribute keep base and top at 0, so they sort first
                    // and never start a merge.
                    var clBase = n.Attributes["cloud_base_ft_agl"];
                    if (clBase != null)
                    {
                        c.CloudBase = int.Parse(clBase.Value) + elevInFeet;
                        // Depth is at least 2000; an overcast layer gets 3000 more, because
                        // CoverageIndex / 4 is integer division and reaches 1 only for OVC. BKN at
                        // 3000 gives a top of 5000, and OVC at 3000 gives 8000.
                        c.DetermineCloudTop(c.CloudBase, 2000);
                    }
                    clouds.Add(c);
                }

                // The merge pass below needs the layers in ascending base order.
                clouds.Sort((a, b) => a.CloudBase.CompareTo(b.CloudBase));

                for (int i = 0; i < clouds.Count - 1; ++i)
                {
                    var current = clouds[i];
                    var next = clouds[i + 1];
                    // The layers overlap when the next one starts below this one's top.
                    if (next.CloudBase < current.CloudTop)
                    {
                        var coverage = Math.Max(current.CoverageIndex, next.CoverageIndex);
                        // Overlapping layers merge when either is overcast or the pair spans at
                        // most 4000. Example: SCT 3000–5000 and BKN 4000–6000 span 3000, so they
                        // become one BKN layer 3000–6000. The top is recomputed from the upper
                        // base using the current layer's coverage, before that coverage is raised.
                        if (4 <= coverage || 4000 >= next.CloudTop - current.CloudBase)
                        {
                            current.DetermineCloudTop(next.CloudBase, 2000);
                            current.CoverageIndex = coverage;
                            // The upper layer, now part of the one at i, is removed.
                            clouds.RemoveAt(i + 1);
                            // Stays on the same index so the widened layer is compared with its
                            // new neighbour.
                            i--;
                        }
                        else
                        {
                            // Otherwise the upper layer is moved up to start at this layer's top
                            // and keeps its own top.
                            next.CloudBase = current.CloudTop;
                        }
                    }
                }

                // Ranks with SkyCondition.CompareTo, putting the densest coverage first and the
                // lower base first on ties, so the cut below keeps the three densest layers.
                clouds.Sort((a, b) => a.CompareTo(b));

                if (3 < clouds.Count)
                {
                    clouds.RemoveRange(3, clouds.Count - 3);
                }

                // Restores base order, which the stacking loop relies on.
                clouds.Sort((a, b) => a.CloudBase.CompareTo(b.CloudBase));

                // visibility_statute_mi is required; a missing node throws and the method returns
                // null.
                var vis = Utilities.ComplexParse(visibility.InnerText);
                // A reported value within 0.1 of 10 is treated as 100 before conversion.
                if (0.1 >= Math.Abs(vis - 10))
                {
                    vis = 100;
                }
                vis = Utilities.StatuteMilesToMeters(vis);

                byte precType, weatherIndex;
                int mightIce;
                // Without a wx_string, both the storm flag and the intensity stay 0.
                precType = 0; 
                weatherIndex = 0;
                if (weatherString != null)
                {
                    // ProcessWX's isStorm output lands in precType, so the byte written is 1 only
                    // for thunderstorms.
                    weatherIndex = ProcessWX(vis, weatherString.InnerText, out precType, out mightIce);
                }

                float temp, dewpoint;
                temp = 0; 
                dewpoint = 0;
                float mslTemp = 0;
                if(temperature != null)
                {
                    temp = float.Parse(temperature.InnerText);
                    // Reduced to sea level with the standard 6.5 °C per km lapse rate applied to
                    // the elevation_m value, so 15 at 1000 gives 21.5. Without temp_c, both
                    // temperatures stay 0.
                    mslTemp = temp + 0.0065f * (float)elevationValue;
                }
                if (dew_point != null)
                {
                    dewpoint = float.Parse(dew_point.InnerText);
                }
                
                float fAlt = 0;
                if (altimeter != null)
                {
                    var alt = float.Parse(altimeter.InnerText);
                    fAlt = (float)Math.Round(alt, 2);
                }
                // Wind speed and direction are required and must fit in an unsigned 16-bit value;
                // a parse failure returns null.
                ushort ws = ushort.Parse(wind_speed.InnerText);
                ushort wind_dir = ushort.Parse(wind_dir_degrees.InnerText);

                var ret = new List<byte>();
                // BitConverter writes each value in the machine's byte order.
                ret.AddRange(BitConverter.GetBytes((float)vis));
                ret.Add(precType);
                ret.Add(weatherIndex);
                ret.AddRange(BitConverter.GetBytes(mslTemp));
                ret.AddRange(BitConverter.GetBytes(dewpoint));
                // The altimeter goes out in hundredths, so 29.92 becomes 2992.
                ret.AddRange(BitConverter.GetBytes((int)(fAlt * 100)));

                // Each layer's base is raised to at least the previous layer's top, so the three
                // layers never overlap. Missing layers are filled as clear 2000 slabs stacked on
                // top; a single layer 3000–5000 yields fillers 5000–7000 and 7000–9000.
                var minCeiling = 0;
                for (var i = 0; i < 3; ++i)
                {
                    SkyCondition cond;
                    if (i < clouds.Count)
                    {
                        cond = clouds[i];
                        cond.CloudBase = Math.Max(cond.CloudBase, minCeiling);
                    }
                    else
                    {
                        cond = new SkyCondition();
                        cond.CoverageIndex = 0;
                        cond.CloudBase = minCeiling;
                        cond.CloudTop = minCeiling + 2000;
                    }
                    minCeiling = cond.CloudTop;
                    ret.AddRange(BitConverter.GetBytes((ushort)cond.CloudBase));
                    ret.AddRange(BitConverter.GetBytes((ushort)cond.CloudTop));
                    ret.AddRange(BitConverter.GetBytes((ushort)cond.CoverageIndex));
                    // Every layer repeats the surface wind direction and speed, followed by a zero
                    // word.
                    ret.AddRange(BitConverter.GetBytes(wind_dir));
                    ret.AddRange(BitConverter.GetBytes(ws));
                    ret.AddRange(BitConverter.GetBytes((ushort)0));
                }

                // Set only after packing succeeds, so a failure leaves it empty.
                closestMetar = raw.InnerText;

                return ret;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Follows the X-Plane flow with shallower layers and a 64-byte layout: visibility three
        /// times as floats, an ice flag word, precipitation type and intensity bytes, temperature,
        /// elevation and clamped pressure, then the same three 12-byte cloud layers. altitude is
        /// compared with the station elevation in feet to estimate a dew point that drives only the
        /// ice flag.
        /// </summary>
        public static List<byte> ELITEGetLiveMetar(double longitude, double latitude, int altitude, out string closestMetar)
        {
            closestMetar = string.Empty;
            try
            {
                int closestIndex;
                var metars = GetLiveMetar(longitude, latitude, Simulators.ELITE, out closestIndex);
                var first = metars[closestIndex];
                var raw = first.SelectSingleNode("raw_text");
                var elevation = first.SelectSingleNode("elevation_m");
                var skyConditions = first.SelectNodes("sky_condition");
                var visibility = first.SelectSingleNode("visibility_statute_mi");
                var weatherString = first.SelectSingleNode("wx_string");
                var wind_dir_degrees = first.SelectSingleNode("wind_dir_degrees");
                var wind_speed = first.SelectSingleNode("wind_speed_kt");
                var temperature = first.SelectSingleNode("temp_c");
                var altimeter = first.SelectSingleNode("altim_in_hg");
                var elevInFeet = (int)Utilities.MetersToFeet(Double.Parse(elevation.InnerText));

                var clouds = new List<SkyCondition>();
                foreach (XmlNode n in skyConditions)
                {
                    var c = new SkyCondition();
                    c.CoverageFromString(n.Attributes["sky_cover"].Value);
                    var clBase = n.Attributes["cloud_base_ft_agl"];
                    if (clBase != null)
                    {
                        c.CloudBase = int.Parse(clBase.Value) + elevInFeet;
                        // The minimum depth here is 500, so BKN at 3000 gets a top of 3500 and OVC
                        // at 3000 gets 6500.
                        c.DetermineCloudTop(c.CloudBase, 500);
                    }
                    clouds.Add(c);
                }

                clouds.Sort((a, b) => a.CloudBase.CompareTo(b.CloudBase));

                for (int i = 0; i < clouds.Count - 1; ++i)
                {
                    var current = clouds[i];
                    var next = clouds[i + 1];
                    if (next.CloudBase < current.CloudTop)
                    {
                        var coverage = Math.Max(current.CoverageIndex, next.CoverageIndex);
                        // Overlapping layers merge when either is overcast or together they span
                        // at most 1000.
                        if (4 <= coverage || 1000 >= next.CloudTop - current.CloudBase)
                        {
                            current.DetermineCloudTop(next.CloudBase, 500);
                            current.CoverageIndex = coverage;
                            clouds.RemoveAt(i + 1);
                            i--;
                        }
                        else
                        {
                            next.CloudBase = current.CloudTop;
                        }
                    }
                }

                clouds.Sort((a, b) => a.CompareTo(b));

                if (3 < clouds.Count)
                {
                    clouds.RemoveRange(3, clouds.Count - 3);
                }

                clouds.Sort((a, b) => a.CloudBase.CompareTo(b.CloudBase));

                // Visibility is converted as reported, with no special case for 10.
                var vis = Utilities.ComplexParse(visibility.InnerText);
                vis = Utilities.StatuteMilesToMeters(vis);

                byte precType;
                // Without a wx_string, the intensity and mightIce stay 0, so no ice flag can be
                // set.
                byte precValue = 0;
                int mightIce = 0;
                if (weatherString != null)
                {
                    precValue = ProcessELITEWX(vis, weatherString.InnerText, out precType, out mightIce);
                }
                else
                {
                    precType = 0;
                }

                ushort mayFormIce = 0;

                // -9999 is written when temp_c is missing.
                float temp = -9999;
                float dewpoint = -9999;
                if (temperature != null)
                {
                    temp = float.Parse(temperature.InnerText);
                    // The integer difference is divided before doubling, so thousands are
                    // truncated: temp 10, altitude 6700 and elevation 500 give 6200 / 1000 = 6,
                    // times 2 is 12, for a dew point of -2.
                    dewpoint = temp - (altitude - elevInFeet) / 1000*2;
                    // Ice is flagged only when the string has an icing-prone code and the estimate
                    // lies strictly between -20 and 0.
                    if (mightIce != 0 && dewpoint < 0 && dewpoint > -20)
                    {
                        mayFormIce = 1;
                    }
                }

                int pressure = -9999;
                if (altimeter != null)
                {
                    var alt = float.Parse(altimeter.InnerText);
                    pressure = (int)(Math.Round(alt, 2)*100);
                }
                // Clamped to 2776–3127 hundredths, so a missing altimeter's -9999 becomes 2776,
                // while 30.50 gives 3050.
                pressure = Math.Max(pressure, 2776);
                pressure = Math.Min(pressure, 3127);
                
                ushort ws = ushort.Parse(wind_speed.InnerText);
                // Wind speed is capped at 60.
                if (ws > 60)
                {
                    ws = 60;
                }
                ushort wind_dir = ushort.Parse(wind_dir_degrees.InnerText);
                var ret = new List<byte>();
                ret.AddRange(BitConverter.GetBytes((float)vis));
                ret.AddRange(BitConverter.GetBytes((float)vis));
                ret.AddRange(BitConverter.GetBytes((float)vis));
                ret.AddRange(BitConverter.GetBytes(mayFormIce));
                ret.Add(precType);
                ret.Add(precValue);
                ret.AddRange(BitConverter.GetBytes(temp));
                // Elevation is written as the raw elevation_m value, not the feet figure.
                ret.AddRange(BitConverter.GetBytes(float.Parse(elevation.InnerText)));
                ret.AddRange(BitConverter.GetBytes(pressure));
                var minCeiling = 0;
                for (var i = 0; i < 3; ++i)
                {
                    SkyCondition cond;
                    if (i < clouds.Count)
                    {
                        cond = clouds[i];
                        cond.CloudBase = Math.Max(cond.CloudBase, minCeiling);
                    }
                    else
                    {
                        cond = new SkyCondition();
                        cond.CoverageIndex = 0;
                        cond.CloudBase = minCeiling;
                        cond.CloudTop = minCeiling + 2000;
                    }
                    minCeiling = cond.CloudTop;
                    ret.AddRange(BitConverter.GetBytes((ushort)cond.CloudBase));
                    ret.AddRange(BitConverter.GetBytes((ushort)cond.CloudTop));
                    ret.AddRange(BitConverter.GetBytes((ushort)cond.CoverageIndex));
                    ret.AddRange(BitConverter.GetBytes(wind_dir));
                    ret.AddRange(BitConverter.GetBytes(ws));
                    ret.AddRange(BitConverter.GetBytes((ushort)0));
                }

                closestMetar = raw.InnerText;

                return ret;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns every METAR in a box around the position and sets indexOfClosest to the nearest
        /// usable one, or to -1 when there is none. Any exception in download, XML loading or
        /// parsing gives null with -1.
        /// </summary>
        private static XmlNodeList GetLiveMetar(double longitude, double latitude, Simulators sim, out int indexOfClosest)
        {
            indexOfClosest = -1;
            try
            {
                // Adds TLS 1.2 to the process-wide allowed protocols without removing any others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                WebClient client = new WebClient();
                // Four points 50 away at bearings 270, 90, 180 and 0 supply the box's longitude
                // and latitude edges.
                var startPos = Utilities.GreatCirclePositionModified(latitude, longitude, 270, 50);
                var endPos = Utilities.GreatCirclePositionModified(latitude, longitude, 90, 50);
                var topPos = Utilities.GreatCirclePositionModified(latitude, longitude, 180, 50);
                var botPos = Utilities.GreatCirclePositionModified(latitude, longitude, 0, 50);

                var topLat = topPos.latitude;
                var leftLong = startPos.longitude;
                var botLat = botPos.latitude;
                var rightLong = endPos.longitude;

                // Requests reports from the last 1.25 hours as XML, keeping only the latest report
                // per station.
                var requestURL = Properties.Settings.Default.MetarServiceUrl + "?requestType=retrieve&dataSource=metars&hoursBeforeNow=1.25&format=xml&mostRecentForEachStation=constraint&boundingBox=";
                // %2C is a URL-encoded comma. F4 formatting and the later Parse calls follow the
                // current thread's culture, which Main sets to en-US on its thread, giving a
                // period as the decimal mark.
                var bbox = topLat.ToString("F4") + "%2C" + leftLong.ToString("F4") + "%2C" + botLat.ToString("F4") + "%2C" + rightLong.ToString("F4");

                var request = requestURL + bbox;
                string result = client.DownloadString(request);
                client.Dispose();
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(result);
                var metars = doc.DocumentElement.SelectNodes("data/METAR");
                var foundRunway = false;
                double closestDistance = Double.MaxValue;
                for (var i = 0; i < metars.Count; ++i)
                {
                    var node = metars[i];
                    var station = node.SelectSingleNode("station_id");
                    // Except for ELITE, a runway position from AirportDataReader is preferred over
                    // the report's own coordinates.
                    var runway = (sim != Simulators.ELITE) ? AirportDataReader.GetRunwayForICAO(station.InnerText): null;
                    double latValue, lonValue;
                    if (runway != null)
                    {
                        foundRunway = true;
                        latValue = runway.Latitude;
                        lonValue = runway.Longitude;
                    }
                    else
                    {
                        var lat = node.SelectSingleNode("latitude");
                        latValue = double.Parse(lat.InnerText);
                        var lon = node.SelectSingleNode("longitude");
                        lonValue = double.Parse(lon.InnerText);
                    }
                    var curDistance = Utilities.GreatCircleDistance(latitude, longitude, latValue, lonValue);
                    var found = curDistance < closestDistance;
                    // Once any station with runway data has been seen, stations without it can no
                    // longer become the closest.
                    var passRunwayTest = !foundRunway || !(null == runway);
                    if (found && passRunwayTest)
                    {
                        closestDistance = curDistance;
                        indexOfClosest = i;
                    }
                }

                return metars;
            }
            catch
            {
                indexOfClosest = -1;
                return null;
            }
        }

        /// <summary>
        /// Maps the weather string to an ELITE intensity. Thunderstorm gives 30/60/90 for
        /// light/normal/heavy. Low visibility (under 3 statute miles) adds 10, and
        /// obscurations such as fog or haze instead subtract 10 (thunderstorm excluded). For
        /// example, "-RA BR" gives 75 - 15 - 10 = 50. Type is 1 for liquid, 2 for snow or grains,
        /// and 0 with value 0 when none match.
        /// </summary>
        private static byte ProcessELITEWX(double visibility, string wxString, out byte precType, out int mightIce)
        {
            int typePenalty = Utilities.StatuteMilesToMeters(3) > visibility ? 10 : 0;
            var iceRegex = new Regex("(FZ)|(SH)|(TS)|(DZ)|(RA)|(GR)|(GS)|(IC)|(PL)|(SG)|(SN)");
            // mightIce is 1 when any of these codes appears anywhere in the string, including
            // inside longer tokens.
            mightIce = iceRegex.Match(wxString).Success ? 1 : 0;
            if (wxString.Contains("TS"))
            {
                precType = 1;
                var first = wxString[0];
                switch(first)
                {
                    case '+':
                        return (byte)(90 + typePenalty);
                    case '-':
                        return (byte)(30 + typePenalty);
                    default:
                        return (byte)(60 + typePenalty);
                }  
            }
            var regex = new Regex("(FG)|(BR)|(DU)|(SA)|(VA)|(HZ)|(FU)|(PY)");
            typePenalty = regex.Match(wxString).Success ? -10 : typePenalty;
            int baseIntensity, modifier;
            // The checks run in order, so a string holding both RA and SN, such as "RASN", scores
            // as rain with type 1.
            if (wxString.Contains("RA"))
            {
                precType = 1;
                baseIntensity = 75;
                modifier = 15;
            }
            else if(wxString.Contains("SH"))
            {
                precType = 1;
                baseIntensity = 50;
                modifier = 10;
            }
            else if(wxString.Contains("DZ"))
            {
                precType = 1;
                baseIntensity = 30;
                modifier = 10;
            }
            else if(wxString.Contains("SN"))
            {
                precType = 2;
                baseIntensity = 75;
                modifier = 15;
            }
            else if(wxString.Contains("SG"))
            {
                precType = 2;
                baseIntensity = 30;
                modifier = 10;
            }
            else
            {
                precType = 0;
                return 0;
            }
            // Only the first character sets the intensity, so "RA -SN" is scored at the base
            // value.
            var firstElm = wxString[0];
            switch(firstElm)
            {
                case '+':
                    return (byte)(baseIntensity + modifier + typePenalty);
                case '-':
                    return (byte)(baseIntensity - modifier + typePenalty);
                default:
                    return (byte)(baseIntensity + typePenalty);
            }
        }

        /// <summary>
        /// Scores storms, rain, showers and drizzle like ProcessELITEWX, but snow or grains alone
        /// score 0, and isStorm is 1 only for a thunderstorm. Example: "+SHRA" at 5 miles with no
        /// obscuration matches RA first and gives 75 + 15 = 90.
        /// </summary>
        private static byte ProcessWX(double visibility, string wxString, out byte isStorm, out int mightIce)
        {
            int typePenalty = Utilities.StatuteMilesToMeters(3) > visibility ? 10 : 0;
            var iceRegex = new Regex("(FZ)|(SH)|(TS)|(DZ)|(RA)|(GR)|(GS)|(IC)|(PL)|(SG)|(SN)");
            mightIce = iceRegex.Match(wxString).Success ? 1 : 0;
            if (wxString.Contains("TS"))
            {
                isStorm = 1;
                var first = wxString[0];
                switch (first)
                {
                    case '+':
                        return (byte)(90 + typePenalty);
                    case '-':
                        return (byte)(30 + typePenalty);
                    default:
                        return (byte)(60 + typePenalty);
                }
            }
            isStorm = 0;
            var regex = new Regex("(FG)|(BR)|(DU)|(SA)|(VA)|(HZ)|(FU)|(PY)");
            typePenalty = regex.Match(wxString).Success ? -10 : typePenalty;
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
            {
                return 0;
            }
            // A leading + or - sets the intensity, so "-DZ FG" scores 30 - 10 - 10 = 10.
            var firstElm = wxString[0];
            switch (firstElm)
            {
                case '+':
                    return (byte)(baseIntensity + modifier + typePenalty);
                case '-':
                    return (byte)(baseIntensity - modifier + typePenalty);
                default:
                    return (byte)(baseIntensity + typePenalty);
            }
        }
    }

    /// <summary>
    /// Holds one cloud layer: coverage from 0 (clear or unrecognised) to 4 (overcast), plus base
    /// and top heights, which LiveMetarProcessor changes in place while merging and stacking.
    /// </summary>
    class SkyCondition
    {
        public short CoverageIndex;
        public int CloudBase;
        public int CloudTop;

        /// <summary>
        /// Any code other than OVC, BKN, SCT or FEW maps to 0.
        /// </summary>
        public void CoverageFromString(string cover)
        {
            switch(cover)
            {
                case "OVC":
                    CoverageIndex = 4;
                    break;
                case "BKN":
                    CoverageIndex = 3;
                    break;
                case "SCT":
                    CoverageIndex = 2;
                    break;
                case "FEW":
                    CoverageIndex = 1;
                    break;
                case "SKC":
                    CoverageIndex = 0;
                    break;
                default:
                    CoverageIndex = 0;
                    break;
            }
        }

        public void DetermineCloudTop(int height, int minDepth)
        {
            CloudTop = height + minDepth + (CoverageIndex / 4 * 3000);
        }

        /// <summary>
        /// Orders denser layers first and, for equal coverage, lower bases first; the sorts call it
        /// through a lambda rather than through an interface.
        /// </summary>
        public int CompareTo(SkyCondition other)
        {
            int ret = -(CoverageIndex.CompareTo(other.CoverageIndex));
            if(ret == 0)
            {
                return CloudBase.CompareTo(other.CloudBase);
            }
            return ret;
        }
    }
}
