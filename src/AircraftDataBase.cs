/*
 * Builds and reads a per-simulator aircraft catalogue stored in one password-protected SQLite
 * file, Aircraft.db3, under the user's application data folder. CreateDatabase gets the folder
 * names to scan from FlyList.xml through GetFlyList. It walks the simulator's aircraft folders
 * with the matching loader, then passes the resulting AircraftData list to the matching Save
 * method, which drops and rebuilds that simulator's table. ReadFromDataBase later reads one table
 * back into a dictionary with one entry per variation, plus a '||'-separated summary of models and
 * their variations. Loaders collect the folders they could not use, LogUnloadedFolders appends
 * them to a log file, and a LoadIndicator form is advanced through Invoke while loading and
 * saving.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VeldaTor
{
    /// <summary>
    /// All members are static, and the only shared state is Password, which every connection string
    /// and every ChangePassword call uses, so the readers and the save methods must agree on it.
    /// </summary>
    public class AircraftDataBase
    {
        /// <summary>
        /// Used both to open an existing Aircraft.db3 and to set the key on a newly created one; if
        /// SQLite reports that an existing file is encrypted or not a database, the save methods
        /// delete and recreate it.
        /// </summary>
        static private string Password = "DATABASE_PASSWORD_PLACEHOLDER";

        // Read the aircraft database
        public static Dictionary<String, AircraftData> ReadFromDataBase(String simulator, out String availableAircraft)
        {
            // The simulator key chooses both the reader and the table name. Any other key gives a
            // null dictionary and an empty summary, the same result the readers return on any
            // error, so callers must handle null.
            switch (simulator)
            {
                case "P3Dv5":
                case "P3Dv4":
                case "P3Dv3":
                    return ReadFromFSX(simulator, out availableAircraft);

                case "XPLNv11":
                case "XPLN":
                    return ReadFromXPlane(simulator, out availableAircraft);

                case "ELITEv9":
                    return ReadFromElite(simulator, out availableAircraft);

                default:

                    availableAircraft = String.Empty;
                    return null;
            }
        }
        /// <summary>
        /// Each row is one variation, and rows are grouped by model and publisher so that all
        /// variations of a model share one AircraftData. Columns are read by position after the ID
        /// column: 1 type, 2 title, 3 model, 4 publisher, 5 battery voltage, the order
        /// SaveFSXAircraft creates. The returned dictionary is keyed by the title alone, so two
        /// rows with the same title make Add throw, and the catch returns null.
        /// </summary>
        private static Dictionary<String, AircraftData> ReadFromFSX(String simulator, out String availableAircraft)
        {

            try
            {
                // This path must match the one the save methods write to. If the file or the table
                // is not there, the query throws and the catch returns null with an empty summary.
                String fileLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Application.CompanyName + "\\" + Application.ProductName +
                      "\\Resources\\" + "Aircraft.db3";

                Dictionary<String, AircraftData> complete = new Dictionary<String, AircraftData>();
                Dictionary<String, AircraftData> modelToData = new Dictionary<String, AircraftData>();

                using (SQLiteConnection connection = new SQLiteConnection("data source=" + fileLocation + "; Password=" + Password))
                {
                    connection.Open();

                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        // The table name is concatenated, not parameterised; this method is
                        // reached only through ReadFromDataBase, which passes only the keys it
                        // lists.
                        command.CommandText = "SELECT * FROM " + simulator;
                        using (SQLiteDataReader read = command.ExecuteReader())
                        {
                            while (read.Read())
                            {
                                String type = read.GetString(1);
                                String variation = read.GetString(2);
                                String model = read.GetString(3);
                                String publisher = read.GetString(4);
                                // Keying on model and publisher keeps same-named models from two
                                // publishers apart, for example "Cub::A" and "Cub::B" become two
                                // entries.
                                String modelKey = model + "::" + publisher;

                                AircraftData data;
                                if (!modelToData.TryGetValue(modelKey, out data))
                                {
                                    data = new AircraftData(type);
                                    data.Model = model;
                                    data.Publisher = publisher;
                                    // Battery voltage is taken from the first row seen for a
                                    // model; the FSX save writes one value for every row of a
                                    // model.
                                    data.MaxBattery = read.GetDouble(5);
                                    modelToData.Add(modelKey, data);
                                }

                                data.Variations.Add(variation);
                                // The variation is added to the shared model object and also
                                // indexed on its own, so every title found maps to the object that
                                // holds all of its siblings.
                                complete.Add(variation, data);
                            }
                        }
                    }

                    // Format: TYPE::MODEL::Produced::variation1::variation2::variation3||
                    // and don't use the last "||"
                    StringBuilder sb = new StringBuilder();
                    // Example: a model Cub by publisher Pub of type Airplanes with titles T1 and
                    // T2 becomes "Airplanes::Cub::Pub::T1::T2||". Models appear in the
                    // dictionary's enumeration order.
                    foreach (AircraftData data in modelToData.Values)
                    {
                        sb.Append(data.Type + "::" + data.Model + "::" + data.Publisher);

                        foreach (String variation in data.Variations)
                            sb.Append("::" + variation);

                        sb.Append("||");
                    }
                    // Removes the trailing "||". With no rows the builder is empty and Remove
                    // throws, so the catch returns null and an empty table reads the same as a
                    // failure.
                    sb.Remove(sb.Length - 2, 2);

                    availableAircraft = sb.ToString();

                    return complete;
                }
            }
            catch
            {
                availableAircraft = String.Empty;
                return null;
            }
        }
        /// <summary>
        /// Unlike ReadFromFSX, each row becomes its own AircraftData with a single variation,
        /// because each row carries its own start flag, start percentage, fuel and battery values.
        /// Columns are read by position in the order SaveXPLNAircraft creates them.
        /// </summary>
        private static Dictionary<String, AircraftData> ReadFromXPlane(String simulator, out String availableAircraft)
        {
            try
            {
                String fileLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Application.CompanyName + "\\" + Application.ProductName +
                      "\\Resources\\" + "Aircraft.db3";

                Dictionary<String, AircraftData> complete = new Dictionary<String, AircraftData>();
                Dictionary<String, StringBuilder> modelToVariations = new Dictionary<String, StringBuilder>();

                using (SQLiteConnection connection = new SQLiteConnection("data source=" + fileLocation + "; Password=" + Password))
                {
                    connection.Open();

                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT * FROM " + simulator;
                        using (SQLiteDataReader read = command.ExecuteReader())
                        {
                            while (read.Read())
                            {
                                AircraftData data = new AircraftData(read.GetString(1));
                                
                                data.Variations.Add(read.GetString(2));
                                data.Model = read.GetString(3);
                                data.Publisher = read.GetString(4);
                                // Column 5, named IsPistion in the saved schema, holds the UseN1
                                // flag written by ConfigureStartup. Column 6 holds the start
                                // percentage. Both are stored and read as bytes.
                                data.UseN1 = read.GetByte(5);
                                data.StartPercent = read.GetByte(6);
                                
                                // The blob holds nine 4-byte floats, 36 bytes, copied byte for
                                // byte into FuelCapacity. GetBytes reads at most 36, so a shorter
                                // blob leaves the remaining bytes zero.
                                byte[] fuelCapacity = new byte[36];
                                read.GetBytes(7, 0, fuelCapacity, 0, 36);
                                Buffer.BlockCopy(fuelCapacity, 0, data.FuelCapacity, 0, 36);

                                data.MaxBattery = read.GetDouble(8);

                                // The key joins type, model and variation with backslashes, for
                                // example "General Aviation\Cub\cub.acf". A repeated key throws,
                                // and the catch then returns null for the whole read.
                                complete.Add(data.Type + "\\" + data.Model + "\\" + data.Variations[0], data);

                                StringBuilder sb;
                                // The summary is grouped by model name only. Same-named folders
                                // under two types merge into one summary entry, which starts with
                                // the type and publisher of the first row seen.
                                if (modelToVariations.TryGetValue(data.Model, out sb))
                                    sb.Append("::" + data.Variations[0]);
                                else
                                {
                                    sb = new StringBuilder(data.Type + "::" + data.Model + "::" + data.Publisher + "::" + data.Variations[0]);
                                    modelToVariations.Add(data.Model, sb);
                                }
                            }
                        }
                    }
                }

                // Each model's builder already holds "type::model::publisher::variation..."; the
                // models are joined with "||".
                StringBuilder availableBuilder = new StringBuilder();
                foreach (StringBuilder sb in modelToVariations.Values)
                    availableBuilder.Append(sb.ToString() + "||");

                // As in ReadFromFSX, an empty table makes Remove throw, and the catch returns
                // null.
                availableBuilder.Remove(availableBuilder.Length - 2, 2);
                availableAircraft = availableBuilder.ToString();

                return complete;
            }
            catch
            {
                availableAircraft = String.Empty;
                return null;
            }
        }
        /// <summary>
        /// Same shape as the X-Plane reader, but the table has only type, title, model and
        /// publisher, so no start, fuel or battery values are set.
        /// </summary>
        private static Dictionary<String, AircraftData> ReadFromElite(String simulator, out String availableAircraft)
        {
            try
            {
                String fileLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Application.CompanyName + "\\" + Application.ProductName +
                      "\\Resources\\" + "Aircraft.db3";

                Dictionary<String, AircraftData> complete = new Dictionary<String, AircraftData>();
                Dictionary<String, StringBuilder> modelToVariations = new Dictionary<String, StringBuilder>();

                using (SQLiteConnection connection = new SQLiteConnection("data source=" + fileLocation + "; Password=" + Password))
                {
                    connection.Open();

                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT * FROM " + simulator;
                        using (SQLiteDataReader read = command.ExecuteReader())
                        {
                            while (read.Read())
                            {
                                AircraftData data = new AircraftData(read.GetString(1));

                                data.Variations.Add(read.GetString(2));
                                data.Model = read.GetString(3);
                                data.Publisher = read.GetString(4);

                                // The key is model and variation, for example "Model\Variation",
                                // with no type; a repeated pair throws and the read returns null.
                                complete.Add(data.Model + "\\" + data.Variations[0], data);

                                StringBuilder sb;
                                if (modelToVariations.TryGetValue(data.Model, out sb))
                                    sb.Append("::" + data.Variations[0]);
                                else
                                {
                                    sb = new StringBuilder(data.Type + "::" + data.Model + "::" + data.Publisher + "::" + data.Variations[0]);
                                    modelToVariations.Add(data.Model, sb);
                                }
                            }
                        }
                    }
                }

                StringBuilder availableBuilder = new StringBuilder();
                foreach (StringBuilder sb in modelToVariations.Values)
                    availableBuilder.Append(sb.ToString() + "||");

                // Drops the last "||"; with no rows this throws, and the catch returns null.
                availableBuilder.Remove(availableBuilder.Length - 2, 2);
                availableAircraft = availableBuilder.ToString();

                return complete;
            }
            catch
            {
                availableAircraft = String.Empty;
                return null;
            }
        }


        // Create a new database an populate with user data
        public static bool CreateDatabase(String topFolder, String simulator, out String message)
        {
            // The progress form is shown for the whole run and disposed on every return path, the
            // catch included. Steps run in order: fly list, load for the simulator, stop if
            // nothing was found, then save.
            message = String.Empty;
            LoadIndicator indicator = new LoadIndicator();
        
            try
            {
                indicator.Show();

                // The fly list names the top-level type folders to scan for this simulator; if it
                // is empty, the folder-based loaders find nothing.
                List<String> flyList = GetFlyList(simulator);
                List<AircraftData> database = new List<AircraftData>();

                switch (simulator)
                {
                    case "P3Dv5":
                    case "P3Dv4":
                    case "P3Dv3":
                        database = LoadSimObjects(topFolder, indicator, flyList, out message);
                        break;

                    case "XPLNv11":
                        // For this key every top-level folder under topFolder is added to the fly
                        // list, so all of them are scanned, not only those named in FlyList.xml.
                        // The Contains check keeps names that are already listed from being added
                        // twice.
                        String[] x11Dirs = Directory.GetDirectories(topFolder);
                        for (int i = 0; i < x11Dirs.Length; i++)
                        {
                            String folder = x11Dirs[i];
                            String folderName = new DirectoryInfo(folder).Name;
                            if (!flyList.Contains(folderName))
                                flyList.Add(folderName);
                        }
                        database = LoadXPlanes(topFolder, indicator, flyList, out message);
                        break;

                    case "XPLN":
                        database = LoadXPlanes(topFolder, indicator, flyList, out message);
                        break;

                    case "ELITEv9":
                        database = LoadElitePlanes(topFolder, indicator, flyList, out message);
                        break;
                }

                // An unknown simulator key falls through both switches with the empty list and
                // ends here, as does a scan that found nothing. No save runs, so the existing
                // table is left as it was.
                if (0 >= database.Count)
                {
                    message = "No aircraft found!";
                    indicator.Dispose();

                    return false;
                }

                switch (simulator)
                {
                    case "P3Dv5":
                    case "P3Dv4":
                    case "P3Dv3":
                        // Each save replaces only the table named after the simulator; tables of
                        // other simulators in the same file are kept unless the file has to be
                        // recreated.
                        SaveFSXAircraft(simulator, database, indicator);
                        break;

                    case "XPLNv11":
                    case "XPLN":
                        SaveXPLNAircraft(simulator, database, indicator);
                        break;
                    case "ELITEv9":
                        SaveEliteAircraft(simulator, database, indicator);
                        break;

                }

                // The loaders shown only ever leave message empty, so after a save this success
                // text is what callers receive.
                if (String.IsNullOrWhiteSpace(message))
                    message = "Aircraft successfully loaded!";
                indicator.Dispose();

                return true;
            }
            catch (Exception e)
            {
                indicator.Dispose();

                // Any failure, including the wrapped exceptions from loaders, gives false and the
                // exception text. A save that fails after its DROP and CREATE leaves that
                // simulator's table empty.
                message = "Aircraft Database Error: " + e.Message;
                message += '\n';
                return false;
            }
        }

        // P3D/FSX Functions
        private static List<AircraftData> LoadSimObjects(String aircraftFolder, LoadIndicator indicator, List<String> flyList, out String message)
        {
            // Declared outside the try so that the catch can still log the folders collected
            // before a failure. The method walks topFolder/type/aircraft, sizes the progress bar,
            // parses each aircraft folder with GetFSXData, and logs the folders that gave nothing.
            List<String> unloadableFolders = new List<String>();

            try
            {
                message = String.Empty;
                int count = 0;
               
                Dictionary<string, string[]> foldersByType = new Dictionary<string, string[]>();

                // Only type folders named in the fly list are used, and every subfolder of one
                // counts as an aircraft folder for the progress total.
                foreach (String folder in Directory.GetDirectories(aircraftFolder))
                {
                    String folderName = new DirectoryInfo(folder).Name;

                    if (flyList.Contains(folderName))
                    {

                        String[] aircraftFolders = Directory.GetDirectories(folder);
                        foldersByType.Add(folderName, aircraftFolders);
                        count += aircraftFolders.Length;
                    }
                }

                // The bar is sized at 1.2 times the folder count, for example 50 folders give 60
                // steps. Loading adds one step per folder and the save adds one per ten rows.
                // Invoke runs the call on the form's thread.
                indicator.Invoke(new Action(() => { indicator.SetCount((int)(count * 1.2)); }));
               
                List<AircraftData> allData = new List<AircraftData>();

                foreach (KeyValuePair<string, string[]> kvp in foldersByType)
                {
                    foreach (string subFolder in kvp.Value)
                    {
                        // The type-level folder name, for example Airplanes, becomes each
                        // AircraftData's Type. GetFSXData records unusable folders in the shared
                        // list instead of throwing.
                        allData.AddRange(GetFSXData(subFolder, kvp.Key, ref unloadableFolders));
                        indicator.Invoke(new Action(() => { indicator.Increment(); }));
                    }
                }


                // The log is written even when the list is empty, giving a timestamp with no
                // entries.
                LogUnloadedFolders(unloadableFolders);

                return allData;

            }
            catch (Exception e)
            {
                LogUnloadedFolders(unloadableFolders);

                // Finds the first stack frame that has file line information, which needs debug
                // symbols. It throws a new exception carrying that frame's file, method and line,
                // with the original as inner exception; if no frame has a line, the original is
                // rethrown.
                StackTrace trace = new StackTrace(e);
                for (int i = 0; i < trace.FrameCount; i++)
                {
                    StackFrame frame = trace.GetFrame(i);
                    int lineNo = frame.GetFileLineNumber();
                    if (lineNo != 0)
                    {
                        String file = frame.GetFileName();
                        String command = frame.GetMethod().Name;

                        Exception detailed = new Exception(e.Message + " In TalvaTixX file: " + file + " For command: " + command + " At line: "+ lineNo, e);
                        throw detailed;
                    }
                }

                throw e;
            }
        }
        private static List<AircraftData> GetFSXData(String aircraftFolder, String type, ref List<String> unloadableFolders)
        {
            try
            {
                // Parses one folder's config file into one AircraftData per distinct ui_type
                // value, each holding the titles of the [fltsim.N] sections that use it. Models
                // are grouped within this folder only. Any exception is recorded in the shared
                // list and rethrown with the folder path, which aborts the whole LoadSimObjects
                // scan.
                Dictionary<String, AircraftData> data = new Dictionary<String, AircraftData>();

                String cfgContents;
                // aircraft.cfg is preferred over sim.cfg when both exist; a folder with neither is
                // logged and yields nothing.
                if (File.Exists(aircraftFolder + "\\aircraft.cfg"))
                {  
                    StreamReader aircraftFile = new StreamReader(aircraftFolder + "\\aircraft.cfg");
                    cfgContents = aircraftFile.ReadToEnd();
                    aircraftFile.Close();
                }
                else if (File.Exists(aircraftFolder + "\\sim.cfg"))
                {
                    StreamReader aircraftFile = new StreamReader(aircraftFolder + "\\sim.cfg");
                    cfgContents = aircraftFile.ReadToEnd();
                    aircraftFile.Close();
                }
                else
                {
                    unloadableFolders.Add(aircraftFolder + " - no aircraft.cfg file");
                    return new List<AircraftData>();
                }
                    


                // Regex filters
                RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline;
                // startToken opens a lookbehind that needs the key at the start of a line, after
                // optional whitespace. So "title" will not match inside a key such as "atc_title",
                // and the "=" that must follow keeps it from matching a longer key such as
                // "title_x".
                String startToken = @"(?<=^\s*";
                // endToken closes the lookbehind after "=", spaces or tabs but no line break, and
                // an optional quote. It then matches a value starting with a word character,
                // lazily up to an optional closing quote and the line end. For example, panel =
                // "2d" gives 2d without quotes.
                String endToken = @"\s*=[^\S\r\n]*['""]?)[\w\d].*?(?=['""]?\s*$)";
                // endLineToken accepts any value starting with a non-space character, up to
                // trailing whitespace at the line end, and keeps quotes. For example, title="My
                // Plane" matches with its quotes, which are stripped below.
                String endLineToken = @"\s*=[^\S\r\n]*)\S.*?(?=\s*$)";
                // Each match starts at a [fltsim.N] header and runs lazily to newlines followed by
                // the next "[" header or an end, so it holds one section's keys.
                String variationFilter = @"\[fltsim\.\d+\].+?(?=\n+(\[|$))";

                // Parsing tokens
                String titleToken = startToken + "title" + endLineToken;
                String panelToken = startToken + "panel" + endToken;
                String aircraftToken = startToken + "ui_type" + endLineToken;
                String producedToken = startToken + "ui_createdby" + endToken;
                String batteryToken = startToken + "max_battery_voltage" + endToken;
                // Matches the number after the first two single-digit fields of an avionics_bus
                // line, for example 14 in "avionics_bus = 0, 1, 14". A field with two digits makes
                // the match fail.
                String backupToken = startToken + @"avionics_bus\s*=\s*\d\s*,\s*\d\s*,\s*)\d+(\.\d+)?(?=.*?$)";
                // Only the last skip reason survives, and it is logged only when no section of the
                // folder was usable.
                String reason = "unable to determine reason";

                MatchCollection variations = Regex.Matches(cfgContents, variationFilter, options);

                foreach (Match match in variations)
                {
                    // A section's panel value selects the folder panel.<value>; with no value the
                    // plain panel folder is checked. A section whose panel.cfg is missing is
                    // skipped.
                    Match panelMatch = Regex.Match(match.Value, panelToken, options);
                    String panel = panelMatch.Value;

                    if (String.IsNullOrWhiteSpace(panel))
                    {
                        if (!File.Exists(aircraftFolder + "\\panel\\panel.cfg"))
                        {
                            reason = "no panel.cfg found";
                            continue;
                        }
                    }
                    else
                    {
                        if (!File.Exists(aircraftFolder + "\\panel." + panel + "\\panel.cfg"))
                        {
                            reason = "no panel.cfg found";
                            continue;
                        }
                    }
                    
                    Match aircraftMatch = Regex.Match(match.Value, aircraftToken, options);
                    Match titleMatch = Regex.Match(match.Value, titleToken, options);
                    Match producedMatch = Regex.Match(match.Value, producedToken, options);
                    String aircraft = aircraftMatch.Value;
                    String title = titleMatch.Value;
                    String produced = producedMatch.Value;
                    // ui_type is the grouping key and title the variation name, so a section
                    // missing either is skipped.
                    if (String.IsNullOrWhiteSpace(aircraft))
                    {
                        reason = "no aircraft model found";
                        continue;
                    }
                    else if (String.IsNullOrWhiteSpace(title))
                    {
                        reason = "no aircraft variation found";
                        continue;
                    }

                    // Indexing [0] needs at least one character, which the IsNullOrWhiteSpace
                    // tests above ensure. A lone quote matches at both ends, and Math.Max makes
                    // Substring(1, 0) return an empty string.
                    if ('"' == aircraft[0] && '"' == aircraft[aircraft.Length - 1] || '\'' == aircraft[0] && '\'' == aircraft[aircraft.Length - 1])
                        aircraft = aircraft.Substring(1, Math.Max(0, aircraft.Length - 2));

                    if ('"' == title[0] && '"' == title[title.Length - 1] || '\'' == title[0] && '\'' == title[title.Length - 1])
                        title = title.Substring(1, Math.Max(0, title.Length - 2));

                    // Publisher may be absent, so its quote check is guarded, and the model then
                    // keeps an empty Publisher.
                    if (!String.IsNullOrWhiteSpace(produced))
                    {
                        if ('"' == produced[0] && '"' == produced[produced.Length - 1] || '\'' == produced[0] && '\'' == produced[produced.Length - 1])
                            produced = produced.Substring(1, Math.Max(0, produced.Length - 2));
                    }

                    AircraftData aData;
                    // Titles are added as found, so sections with the same ui_type in this folder
                    // share one AircraftData.
                    if (data.TryGetValue(aircraft, out aData))
                        aData.Variations.Add(title);
                    else
                    {
                        aData = new AircraftData(type);
                        aData.Model = aircraft;
                        aData.Publisher = produced;
                        aData.Variations.Add(title);
                        data.Add(aircraft, aData);
                    }
                }

                // Battery voltage is searched across the whole file, not per section, so every
                // model in the folder gets the same value. Traced: with no max_battery_voltage
                // line and an avionics_bus value of 14, the result is floor(14 / 0.7) = 20. With
                // neither line, the fallback 24 is divided too, giving floor(34.28...) = 34. Any
                // result below 1.2 becomes 24, so a backup of 0.5 gives floor(0.71) = 0 and then
                // 24.
                if (0 < data.Count)
                {
                    Match batteryMatch = Regex.Match(cfgContents, batteryToken, options);
                    double battVolts;
                    if (!batteryMatch.Success || !Double.TryParse(batteryMatch.Value, out battVolts))
                    {
                        Match backupMatch = Regex.Match(cfgContents, backupToken, options);
                        if (!Double.TryParse(backupMatch.Value, out battVolts))
                            battVolts = 24;

                        battVolts = Math.Floor(battVolts / 0.7);
                    }
                    if (1.2 > battVolts)
                        battVolts = 24;

                    foreach (AircraftData d in data.Values)
                        d.MaxBattery = battVolts;
                }
                else
                    unloadableFolders.Add(aircraftFolder + " - " + reason);

                // A folder with no usable section returns an empty list after its reason was
                // logged.
                return data.Values.ToList<AircraftData>();
            }
            catch (Exception e)
            {
                Exception detailed = new Exception(e.Message + " For aircraft: " + aircraftFolder, e);
                unloadableFolders.Add(aircraftFolder + " - unhandled error: " + e.ToString());

                throw detailed;
            }
        }
        private static void SaveFSXAircraft(String simulator, List<AircraftData> userAircraft, LoadIndicator indicator)
        {
            // Replaces the simulator's table in Aircraft.db3 with one row per variation of each
            // AircraftData, creating the resources folder and the file when they are missing.
            String folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Application.CompanyName + "\\" + Application.ProductName +
                  "\\Resources\\";


            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);


            String fileLocation = folder + "Aircraft.db3";

            try
            {
                string createTable = "DROP TABLE IF EXISTS [" + simulator + "]; CREATE TABLE [" + simulator + "] ([ID] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,\r\n" +
                                                                                " [AircraftType] VARCHAR(48) NULL,\r\n" +
                                                                                " [Title] VARCHAR(48) NULL,\r\n" +
                                                                                " [Model] VARCHAR(48) NULL,\r\n" +
                                                                                " [Publisher] VARCHAR(48) NULL,\r\n" +
                                                                                " [MaxBatteryVoltage] DOUBLE);";

                SQLiteConnection connect;
                // A new file is created unencrypted and opened without a password, and the
                // ChangePassword call below then sets the key. An existing file is opened with
                // Password.
                if (!File.Exists(fileLocation))
                {
                    SQLiteConnection.CreateFile(fileLocation);
                    connect = new SQLiteConnection("data source=" + fileLocation);
                }
                else
                    connect = new SQLiteConnection("data source=" + fileLocation + "; Password=" + Password);

                using (connect)
                {
                    using (SQLiteCommand command = new SQLiteCommand(connect))
                    {
                        connect.Open();
                        connect.ChangePassword(Password);
                        // DROP and CREATE run outside the transaction, so the old rows are gone
                        // even if an insert below fails.
                        command.CommandText = createTable;
                        command.ExecuteNonQuery();

                        int rowsSinceStep = 0;

                        // All inserts run in one transaction; if an exception leaves it without
                        // Commit, disposing it rolls them back.
                        using (SQLiteTransaction transaction = connect.BeginTransaction())
                        {
                            // The table name is concatenated, while values use positional ?
                            // parameters. The five parameters are added once, and only their
                            // values change per row.
                            command.CommandText = "INSERT INTO " + simulator + " (AircraftType, Title, Model, Publisher, MaxBatteryVoltage) Values(?,?,?,?,?)";

                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.Double));

                            foreach (AircraftData data in userAircraft)
                            {
                                // Sorts the caller's list in place, so each model's rows are
                                // inserted in title order.
                                data.Variations.Sort();
                                foreach (String variation in data.Variations)
                                {
                                    command.Parameters[0].Value = data.Type;
                                    command.Parameters[1].Value = variation;
                                    command.Parameters[2].Value = data.Model;
                                    command.Parameters[3].Value = data.Publisher;
                                    command.Parameters[4].Value = data.MaxBattery;
                                    command.ExecuteNonQuery();
                                    rowsSinceStep++;

                                    // One progress step per ten rows; for example, 25 rows give
                                    // two steps and the last five give none.
                                    if (10 <= rowsSinceStep)
                                    {
                                        indicator.Invoke(new Action(() => { indicator.Increment(); }));
                                        rowsSinceStep = 0;
                                    }
                                }
                            }

                            transaction.Commit();
                        }
                    }
                }
            }
            catch (SQLiteException e)
            {
                // Compares with the exact message SQLite gives when the file cannot be opened with
                // the key or is not a database. The file is deleted, dropping every simulator's
                // table, and the method calls itself, which now takes the new-file path. Any other
                // SQLite error, or different message text, is rethrown.
                if (e.Message.Equals("file is encrypted or is not a database\r\nnot an error"))
                {
                    File.Delete(fileLocation);
                    SaveFSXAircraft(simulator, userAircraft, indicator);
                }
                else
                    throw e;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        // X-Plane Functions
        private static List<AircraftData> LoadXPlanes(String aircraftFolder, LoadIndicator indicator, List<String> flyList, out String message)
        {
            // Declared outside the try so the catch can log what was gathered. Folder walk,
            // progress sizing, logging and error wrapping follow LoadSimObjects, with each
            // aircraft folder parsed by GetXPlaneData.
            List<String> unloadableFolders = new List<String>();

            try
            {
                message = String.Empty;
                int count = 0;

                Dictionary<string, string[]> foldersByType = new Dictionary<string, string[]>();

                foreach (String folder in Directory.GetDirectories(aircraftFolder))
                {
                    String folderName = new DirectoryInfo(folder).Name;

                    if (flyList.Contains(folderName))
                    {

                        String[] aircraftFolders = Directory.GetDirectories(folder);
                        foldersByType.Add(folderName, aircraftFolders);
                        count += aircraftFolders.Length;
                    }
                }

                indicator.Invoke(new Action(() => { indicator.SetCount((int)(count * 1.2)); }));

                List<AircraftData> allData = new List<AircraftData>();

                foreach (KeyValuePair<string, string[]> kvp in foldersByType)
                {
                    foreach (string subFolder in kvp.Value)
                    {
                        // The type folder name, for example General Aviation, becomes Type, which
                        // ReadFromXPlane later puts in its dictionary key.
                        allData.AddRange(GetXPlaneData(subFolder, kvp.Key, ref unloadableFolders));
                        indicator.Invoke(new Action(() => { indicator.Increment(); }));
                    }
                }

                LogUnloadedFolders(unloadableFolders);

                return allData;
            }
            catch (Exception e)
            {
                LogUnloadedFolders(unloadableFolders);

                // Same stack-frame search as in LoadSimObjects: the first frame with a line number
                // is reported, otherwise the original is rethrown.
                StackTrace trace = new StackTrace(e);
                for (int i = 0; i < trace.FrameCount; i++)
                {
                    StackFrame frame = trace.GetFrame(i);
                    int lineNo = frame.GetFileLineNumber();
                    if (lineNo != 0)
                    {
                        String file = frame.GetFileName();
                        String command = frame.GetMethod().Name;

                        Exception detailed = new Exception(e.Message + " In TalvaTixX file: " + file + " For command: " + command + " At line: " + lineNo, e);
                        throw detailed;
                    }
                }

                throw e;
            }
        }
        private static List<AircraftData> GetXPlaneData(String aircraftFolder, String type, ref List<String> unloadableFolders)
        {
            try
            {
                // Each .acf file in the folder becomes its own AircraftData. Model is the folder
                // name and the single variation is the file name, so the folder groups the
                // variations. The extension test is case-insensitive through ToLower.
                List<String> acfFiles = new List<String>();
                foreach (String file in Directory.GetFiles(aircraftFolder))
                    if (file.ToLower().EndsWith(".acf"))
                        acfFiles.Add(file);

                // A folder with no .acf file is logged and returns an empty list instead of
                // throwing.
                if (0 >= acfFiles.Count)
                    unloadableFolders.Add(aircraftFolder + " - no .acf files");

                List<AircraftData> data = new List<AircraftData>();
                foreach (String acfFile in acfFiles)
                {
                    AircraftData d = new AircraftData(type);

                    d.Model = new DirectoryInfo(aircraftFolder).Name;
                    d.Variations.Add(new FileInfo(acfFile).Name);
                    d.Publisher = String.Empty;

                    // For liquid capacity
                    double fuelVolume = -1;
                    // Nine tank ratios, indexed by the tank number in the key. Tanks not listed
                    // stay 0, and a tank number above 8 throws, which fails the whole folder
                    // through the catch below.
                    double[] fuelRatios = new double[9];

                    // isPiston is true when no engine type line is found, and only the engine 0
                    // type line changes it. minN1 and minN2 start at -1, the not-found mark that
                    // ConfigureStartup tests for.
                    bool isPiston = true;
                    double minN1 = -1;
                    double minN2 = -1;

                    using (StreamReader reader = new StreamReader(acfFile))
                    {
                        String read;
                        while ((read = reader.ReadLine()) != null)
                        {
                            String[] delimit = { " " };
                            // Lines are split on spaces with empty entries removed. For example,
                            // "P acf/_author Some Name" gives P, acf/_author, Some, Name, so
                            // split[1] is the key and split[2] onward is the value.
                            String[] split = read.Split(delimit, StringSplitOptions.RemoveEmptyEntries);

                            // Ignore lines without a value
                            if (3 <= split.Length)
                            {
                                if (split[1].Equals("acf/_author"))
                                {
                                    // Rebuilds a multi-word author with single spaces. Publisher
                                    // starts empty, so only the trailing space is trimmed
                                    // afterwards.
                                    for (int i = 2; i < split.Length; i++)
                                        d.Publisher = d.Publisher + split[i] + ' ';

                                    d.Publisher = d.Publisher.Trim();
                                }
                                else if (split[1].Equals("acf/_m_fuel_max_tot"))
                                    Double.TryParse(split[2], out fuelVolume);
                                else if (split[1].StartsWith("acf/_tank_rat/"))
                                {
                                    // For a key such as acf/_tank_rat/3, the third '/' part, 3, is
                                    // the tank index; a part that does not parse leaves the ratio
                                    // unset.
                                    int tank;
                                    if (Int32.TryParse(split[1].Split(new char[] { '/' })[2], out tank))
                                        Double.TryParse(split[2], out fuelRatios[tank]);
                                }
                                else if (split[1].Equals("_engn/0/_type" ))
                                    isPiston = CheckIfPiston(split[2]);
                                else if (split[1].Equals("acf/_min_n1"))
                                    Double.TryParse(split[2], out minN1);
                                else if (split[1].Equals("acf/_min_n2"))
                                    Double.TryParse(split[2], out minN2);
                                else if (split[1].Equals("acf/_battery_watt_hr_max"))
                                    Double.TryParse(split[2], out d.MaxBattery);


                            }
                        }
                    }

                    // ConfigureStartup chooses N1 or N2 and the start percentage. It returns false
                    // only when neither min value was found, and the aircraft is then still kept
                    // with defaults and logged. A min line whose value fails to parse leaves 0,
                    // because TryParse writes 0 on failure, so it counts as found.
                    if (!ConfigureStartup(d, isPiston, minN1, minN2))
                        unloadableFolders.Add(acfFile + " - No start values. Likely a compiled aircraft file.");

                    // Each tank's capacity is its ratio times the total, for example ratio 0.25
                    // with total 400 gives 100. Without a total line fuelVolume stays -1, so each
                    // tank gets the negative of its ratio.
                    for (int i = 0; i < 9; i++)
                        d.FuelCapacity[i] = (float)(fuelRatios[i] * fuelVolume);

                    data.Add(d);
                }

                return data;
            }
            catch (Exception e)
            {
                Exception detailed = new Exception(e.Message + " For aircraft: " + aircraftFolder, e);
                unloadableFolders.Add(aircraftFolder + " - unhandled error: " + e.ToString());

                throw detailed;
            }
        }
        private static void SaveXPLNAircraft(String simulator, List<AircraftData> userAircraft, LoadIndicator indicator)
        {
            // Same drop, create and insert sequence, with the same delete-and-retry handling, as
            // SaveFSXAircraft. It adds columns for the start flag, start percentage, fuel blob and
            // battery value. ReadFromXPlane reads these columns by position, so the order must
            // change in both places together.
            String folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Application.CompanyName + "\\" + Application.ProductName +
                "\\Resources\\";


            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);


            String fileLocation = folder + "Aircraft.db3";

            try
            {
                String createTable = "DROP TABLE IF EXISTS [" + simulator + "]; CREATE TABLE [" + simulator + "] ([ID] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,\r\n" +
                                                                                " [AircraftType] VARCHAR(48) NULL,\r\n" +
                                                                                " [Title] VARCHAR(48) NULL,\r\n" +
                                                                                " [Model] VARCHAR(48) NULL,\r\n" +
                                                                                " [Publisher] VARCHAR(500) NULL,\r\n" +
                                                                                " [IsPistion] TINYINT NULL,\r\n" +
                                                                                " [StarterPercent] TINIYINT NULL,\r\n" +
                                                                                " [FuelCapacities] BLOB NULL,\r\n" +
                                                                                " [MaxBattery] DOUBLE);";

                SQLiteConnection connect;
                if (!File.Exists(fileLocation))
                {
                    SQLiteConnection.CreateFile(fileLocation);
                    connect = new SQLiteConnection("data source=" + fileLocation);
                }
                else
                    connect = new SQLiteConnection("data source=" + fileLocation + "; Password=" + Password);

                using (connect)
                {
                    using (SQLiteCommand command = new SQLiteCommand(connect))
                    {
                        connect.Open();
                        connect.ChangePassword(Password);
                        command.CommandText = createTable;
                        command.ExecuteNonQuery();

                        int rowsSinceStep = 0;

                        using (SQLiteTransaction transaction = connect.BeginTransaction())
                        {
                            // Column names are used as they appear in the CREATE statement above;
                            // the eight ? parameters follow this column order.
                            command.CommandText = "INSERT INTO " + simulator + " (AircraftType, Title, Model, Publisher, IsPistion, StarterPercent, FuelCapacities, MaxBattery) Values(?,?,?,?,?,?,?,?)";

                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.Byte));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.Byte));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.Binary));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.Double));

                            foreach (AircraftData data in userAircraft)
                            {
                                data.Variations.Sort();
                                foreach (String variation in data.Variations)
                                {
                                    command.Parameters[0].Value = data.Type;
                                    command.Parameters[1].Value = variation;
                                    command.Parameters[2].Value = data.Model;
                                    command.Parameters[3].Value = data.Publisher;
                                    command.Parameters[4].Value = data.UseN1;
                                    command.Parameters[5].Value = data.StartPercent;

                                    // Packs FuelCapacity's nine floats into a fresh 36-byte array
                                    // for each row, the reverse of the copy in ReadFromXPlane.
                                    byte[] bytes = new byte[36];
                                    Buffer.BlockCopy(data.FuelCapacity, 0, bytes, 0, 36);
                                    command.Parameters[6].Value = bytes;

                                    command.Parameters[7].Value = data.MaxBattery;
                                    command.ExecuteNonQuery();
                                    rowsSinceStep++;

                                    if (10 <= rowsSinceStep)
                                    {
                                        indicator.Invoke(new Action(() => { indicator.Increment(); }));
                                        rowsSinceStep = 0;
                                    }
                                }
                            }

                            transaction.Commit();
                        }
                    }
                }
            }
            catch (SQLiteException e)
            {
                if (e.Message.Equals("file is encrypted or is not a database\r\nnot an error"))
                {
                    File.Delete(fileLocation);
                    SaveXPLNAircraft(simulator, userAircraft, indicator);
                }
                else
                    throw e;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        // Elite Functions
        private static List<AircraftData> LoadElitePlanes(String aircraftFolder, LoadIndicator indicator, List<String> flyList, out String message)
        {
            try
            {
                // Reads aircraft from a single fixed text file in the given folder instead of
                // scanning subfolders. Each line is "model;variation", and every aircraft gets the
                // same type and a fixed publisher string.
                message = String.Empty;
                int count = 0;

                // count is still 0 here, so the bar is sized to zero steps before the single
                // Increment at the end.
                indicator.Invoke(new Action(() => { indicator.SetCount((int)(count * 1.2)); }));

                List<AircraftData> allData = new List<AircraftData>();

                String fileLocation = aircraftFolder + "\\TalvaTixX-Aircraft.txt";
                String type = "General Aviation";
             
                // For example, the lines "Cub;Cub Red" and "Cub;Cub Blue" give one AircraftData
                // named Cub with two variations, in file order. A missing file throws and is
                // wrapped below.
                String[] read = File.ReadAllLines(fileLocation);
                for (int i = 0; i < read.Count(); i++)
                {
                    String[] separator = { ";" };
                    // Blank lines are skipped and empty fields are removed. A line with fewer than
                    // two non-empty parts throws on parts[1], and that fails the whole load.
                    if (String.IsNullOrWhiteSpace(read[i]))
                        continue;
                    String[] parts =  read[i].Split(separator, StringSplitOptions.RemoveEmptyEntries);
                    String model = parts[0].Trim();
                    

                    // The match is on the trimmed model text, as stored, so a model written with
                    // surrounding spaces joins the existing entry.
                    int index = allData.FindIndex(ac => ac.Model.Equals(model));
                    if (-1 == index)
                    {
                        AircraftData data = new AircraftData(type);
                        data.Model = parts[0].Trim();
                        data.Publisher = "ELITE Simulation Solutions";
                        data.Variations.Add(parts[1].Trim());

                        allData.Add(data);
                    }
                    else
                        allData[index].Variations.Add(parts[1].Trim());
                }

                indicator.Invoke(new Action(() => { indicator.Increment(); }));

                return allData;
            }
            catch (Exception e)
            {
                // Any read or parse failure is wrapped with the folder path. This loader writes
                // nothing to the unrecognized-aircraft log.
                Exception detailed = new Exception(e.Message + " For aircraft folder: " + aircraftFolder, e);

                throw detailed;
            }
        }
        private static void SaveEliteAircraft(String simulator, List<AircraftData> userAircraft, LoadIndicator indicator)
        {
            // Same save sequence with only type, title, model and publisher columns, the four that
            // ReadFromElite reads by position; the delete-and-retry handling matches the other
            // save methods.
            String folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Application.CompanyName + "\\" + Application.ProductName +
                  "\\Resources\\";


            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);


            String fileLocation = folder + "Aircraft.db3";

            try
            {
                String createTable = "DROP TABLE IF EXISTS [" + simulator + "]; CREATE TABLE [" + simulator + "] ([ID] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,\r\n" +
                                                                                " [AircraftType] VARCHAR(48) NULL,\r\n" +
                                                                                " [Title] VARCHAR(48) NULL,\r\n" +
                                                                                " [Model] VARCHAR(48) NULL,\r\n" +
                                                                                " [Publisher] VARCHAR(500) NULL);";

                SQLiteConnection connect;
                if (!File.Exists(fileLocation))
                {
                    SQLiteConnection.CreateFile(fileLocation);
                    connect = new SQLiteConnection("data source=" + fileLocation);
                }
                else
                    connect = new SQLiteConnection("data source=" + fileLocation + "; Password=" + Password);

                using (connect)
                {
                    using (SQLiteCommand command = new SQLiteCommand(connect))
                    {
                        connect.Open();
                        connect.ChangePassword(Password);
                        command.CommandText = createTable;
                        command.ExecuteNonQuery();

                        int rowsSinceStep = 0;

                        using (SQLiteTransaction transaction = connect.BeginTransaction())
                        {
                            command.CommandText = "INSERT INTO " + simulator + " (AircraftType, Title, Model, Publisher) Values(?,?,?,?)";

                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
                            command.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
                          


                            foreach (AircraftData data in userAircraft)
                            {
                                data.Variations.Sort();
                                foreach (String variation in data.Variations)
                                {
                                    command.Parameters[0].Value = data.Type;
                                    command.Parameters[1].Value = variation;
                                    command.Parameters[2].Value = data.Model;
                                    command.Parameters[3].Value = data.Publisher;                                                          
                                    command.ExecuteNonQuery();
                                    rowsSinceStep++;

                                    if (10 <= rowsSinceStep)
                                    {
                                        indicator.Invoke(new Action(() => { indicator.Increment(); }));
                                        rowsSinceStep = 0;
                                    }
                                }
                            }

                            transaction.Commit();
                        }
                    }
                }
            }
            catch (SQLiteException e)
            {
                if (e.Message.Equals("file is encrypted or is not a database\r\nnot an error"))
                {
                    File.Delete(fileLocation);
                    SaveEliteAircraft(simulator, userAircraft, indicator);
                }
                else
                    throw e;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        // Generic Functions
        private static void LogUnloadedFolders(List<String> unloadableFolders)
        {
            // Appends to a log in the application's data folder: a header with the current time in
            // the full date and time pattern, one tab-indented line per entry, then a blank line.
            // The folder must already exist, because StreamWriter does not create it.
            String folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Application.CompanyName + "\\" + Application.ProductName;
            String fileLocation = folder + "\\Unrecognized Aircraft.log";

            using (StreamWriter writer = new StreamWriter(fileLocation, true))
            {
                writer.WriteLine(DateTime.Now.ToString("F"));

                foreach (String str in unloadableFolders)
                    writer.WriteLine("\t" + str);

                writer.WriteLine();
            }

           

        }
        private static List<String> GetFlyList(String simulator)
        {
            // Returns the Type names listed under the Simulator element whose Name equals the key,
            // read from Settings\FlyList.xml. The file is written with defaults on first use and
            // read as it is afterwards, so user edits are kept. Every error is swallowed, and
            // whatever was gathered is returned, which may be an empty list.
            List<String> types = new List<String>();

            try
            {
                String appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Application.CompanyName + "\\" +
                    Application.ProductName + "\\Settings\\";

                String fileLocation = appData + "FlyList.xml";

                XmlDocument doc = new XmlDocument();

                if (!File.Exists(fileLocation))
                {
                    if (!Directory.Exists(appData))
                        Directory.CreateDirectory(appData);

                    // default aircraft folders that come with each simulator
                    String xmlcontents = @"<?xml version=""1.0""?>
                                            <FlyList>
                                                <Simulator>
                                                    <Name>P3Dv5</Name>
                                                    <Type>Airplanes</Type>
                                                    <Type>Rotorcraft</Type>
                                                </Simulator>
                                                <Simulator>
                                                    <Name>P3Dv4</Name>
                                                    <Type>Airplanes</Type>
                                                    <Type>Rotorcraft</Type>
                                                </Simulator>
                                                <Simulator>
                                                    <Name>P3Dv3</Name>
                                                    <Type>Airplanes</Type>
                                                    <Type>Rotorcraft</Type>
                                                </Simulator>
                                                <Simulator>
		                                            <Name>XPLN</Name>
		                                            <Type>Fighters</Type>
		                                            <Type>General Aviation</Type>
		                                            <Type>Heavy Metal</Type>
		                                            <Type>Helicopters</Type>
		                                            <Type>Seaplanes</Type>                                              
	                                            </Simulator>
                                                <Simulator>
                                                    <Name>XPLNv11</Name>
                                                    <Type>Laminar Research</Type>
                                                </Simulator>
                                            </FlyList>";

                    // The default text is parsed and saved, so the first run and later runs go
                    // through the same node walk below.
                    doc.LoadXml(xmlcontents);
                    doc.Save(fileLocation);
                }
                else
                    doc.Load(fileLocation);

                XmlNode root = doc.DocumentElement;
                foreach (XmlNode node in root.SelectNodes("Simulator"))
                {

                    // Name is matched exactly and case-sensitively, and Types from every matching
                    // element are merged. A Simulator element without Name throws, and through the
                    // empty catch that ends the walk early.
                    if (node.SelectSingleNode("Name").InnerText.Equals(simulator))
                    {
                        foreach (XmlNode inner in node.SelectNodes("Type"))
                            types.Add(inner.InnerText);
                    }
                      
                }
            }
            catch { }

            return types;
        }
        private static bool CheckIfPiston(String engineType)
        {
            // Only the two RCP codes count as piston, and every other code, unknown ones included,
            // counts as non-piston. A missing engine line is handled differently by the caller,
            // which then keeps its default of piston.
            switch(engineType)
            {
                case "TRB_FIX":
                    return false;
                case "ROC":
                    return false;
                case "JET_HIB":
                    return false;
                case "JET_LOB":
                    return false;
                case "TRB_FRE":
                    return false;
                case "RCP_INJ":
                    return true;
                case "RCP_CRB":
                    return true;
                default:
                    return false;
            }
        }
        private static bool ConfigureStartup(AircraftData aircraft, bool isPiston, double minN1, double minN2)
        {
            // Both values still negative means neither line was found. The defaults are UseN1 1
            // and 50 percent, and false tells the caller to log the file.
            if (0 > minN1 && 0 > minN2)
            {
                aircraft.UseN1 = 1;
                aircraft.StartPercent = 50;

                return false;
            }

            // Piston engines prefer N1 and all others prefer N2. Each falls back to the other side
            // when the preferred value is not positive and the other was found. Traced: a turbine
            // with min N1 18.2 and no N2 line takes the else branch, giving UseN1 1 and start 19;
            // with min N2 55.1 as well, it uses N2 at 56.
            if (isPiston)
            {
                // Example: a piston engine with min N1 0 and min N2 20 fails both tests and uses
                // N2 at 20.
                if (0 < minN1 || 0 > minN2)
                {
                    aircraft.UseN1 = 1;
                    // Rounds up and narrows to a byte. For example, 12.3 becomes 13. A side still
                    // at -1 (not found) is never used, so a found 0 gives 0.
                    aircraft.StartPercent = (byte)Math.Ceiling(minN1);
                }
                else
                {
                    aircraft.UseN1 = 0;
                    aircraft.StartPercent = (byte)Math.Ceiling(minN2);
                }
            }
            else
            {
                if (0 < minN2 || 0 > minN1)
                {
                    aircraft.UseN1 = 0;
                    aircraft.StartPercent = (byte)Math.Ceiling(minN2);
                }
                else
                {
                    aircraft.UseN1 = 1;
                    aircraft.StartPercent = (byte)Math.Ceiling(minN1);
                }
            }

            // Reached only when at least one min value was found, so the caller does not log the
            // file.
            return true;
        }
    }
}
