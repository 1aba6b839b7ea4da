/*
 * Persists the program's settings to an XML file under the user's application data folder and
 * registers or unregisters the program for automatic start with a simulator. LoadConfig and
 * SaveConfig read and write four values, and both swallow every error: loading then yields null
 * and saving does nothing. Each SetLaunchWith method handles one simulator family, either editing
 * that simulator's launch list, writing a small file holding the quoted executable path, or
 * deleting that file to turn auto-start off.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace VeldaTor
{
    /// <summary>
    /// Starts with no simulator selected and both switches off; lastLicenseCheck stays at
    /// DateTime's default.
    /// </summary>
    class ConfigItems
    {
        public string sim;
        public bool launchAtStart;
        public bool enableForeFlight;
        public DateTime lastLicenseCheck;

        public ConfigItems()
        {
            sim = "None";
            launchAtStart = false;
            enableForeFlight = false;
        }
    }

    class ConfigManager
    {
        /// <summary>
        /// Returns null if the file is missing, unreadable, or lacks any of the four elements,
        /// since a missing element makes SelectSingleNode return null and the access then throws
        /// inside the try. A value that fails to parse does not fail the load: TryParse sets the
        /// flag to false or the date to DateTime.MinValue.
        /// </summary>
        public static ConfigItems LoadConfig()
        {
            try
            {
                string configFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" +
                    Application.CompanyName + @"\" +
                    Application.ProductName + @"\Settings\launch.xml";

                XmlDocument doc = new XmlDocument();
                doc.Load(configFile);

                XmlNode root = doc.DocumentElement;

                ConfigItems items = new ConfigItems();

                items.sim = root.SelectSingleNode("SelectedSim").InnerText;
                bool.TryParse(root.SelectSingleNode("AutoLaunch").InnerText, out items.launchAtStart);
                bool.TryParse(root.SelectSingleNode("EnableForeFlight").InnerText, out items.enableForeFlight);
                DateTime.TryParse(root.SelectSingleNode("LicenseCheckUTC").InnerText, out items.lastLicenseCheck);

                return items;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Overwrites the settings file with one element per setting. The date is written in the
        /// current culture's format, which LoadConfig's DateTime.TryParse reads back under that
        /// same culture. XmlWriter.Create does not create the Settings folder, and any error here
        /// is swallowed without telling the caller.
        /// </summary>
        public static void SaveConfig(ConfigItems saveConfig)
        {
            try
            {
                string configFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" +
                    Application.CompanyName + @"\" +
                    Application.ProductName + @"\Settings\launch.xml";

                var settings = new XmlWriterSettings()
                {
                    Indent = true
                };

                using (var writer = XmlWriter.Create(configFile, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("ProgramSettings");

                    writer.WriteElementString("SelectedSim", saveConfig.sim);
                    writer.WriteElementString("AutoLaunch", saveConfig.launchAtStart.ToString());
                    writer.WriteElementString("EnableForeFlight", saveConfig.enableForeFlight.ToString());
                    writer.WriteElementString("LicenseCheckUTC", saveConfig.lastLicenseCheck.ToString());

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
            catch { }
        }

        /// <summary>
        /// Only the three recognized simulator keys map to a launch list path; any other key
        /// returns without doing anything. An existing list is edited whether enabling or
        /// disabling, but a missing one is created only when enabling, so disabling with no file
        /// does nothing.
        /// </summary>
        public static void SetLaunchWithFlightSim(string simulator, bool launchAtStart)
        {
            string launchFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            switch (simulator)
            {
                case "P3Dv3": launchFilePath += @"\Lockheed Martin\Prepar3D v3\exe.xml"; break;
                case "P3Dv4": launchFilePath += @"\Lockheed Martin\Prepar3D v4\exe.xml"; break;
                case "P3Dv5": launchFilePath += @"\Lockheed Martin\Prepar3D v5\exe.xml"; break;
                default: return;
            }

            if (File.Exists(launchFilePath)) // launch file exists so try to update it
                EditLaunchFile(launchFilePath, launchAtStart);

            else if (launchAtStart) // launch file doesn't exist, and we have been asked to create it
                CreateLaunchFile(launchFilePath);
        }

        /// <summary>
        /// Enabling overwrites launch.cfg with the executable path in double quotes; disabling
        /// deletes the file. Errors while writing are ignored.
        /// </summary>
        public static void SetLaunchWithXPlane(string path, bool launchAtStart)
        {
            // TalvaTixX folder should already exist as the plugin was created there earlier

            string filePath = path + @"\Resources\plugins\TalvaTixX\launch.cfg";

            if (launchAtStart) // we should autolaunch so add path to launch file or create file
            {
                try
                {
                    // Create file to write to.
                    using (StreamWriter streamWriter = new StreamWriter(filePath))
                    {
                        string pathToWrite = '"' + Application.ExecutablePath + '"';
                        streamWriter.Write(pathToWrite);
                    }
                }
                catch { }
            }
            else // delete launch file to stop autolaunch
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
        }

        /// <summary>
        /// Same scheme as SetLaunchWithXPlane but with a file in the Pref folder: enabling writes
        /// the quoted executable path, disabling deletes the file, and write errors are ignored.
        /// </summary>
        public static void SetLaunchWithELITE(string path, bool launchAtStart)
        {
            // Pref folder should already exist as the plugin was created there earlier

            string filePath = path + @"\Pref\TalvaTixX-Launch.cfg";

            if (launchAtStart) // we should autolaunch so add path to launch file or create file
            {
                try
                {
                    // Create file to write to.
                    using (StreamWriter streamWriter = new StreamWriter(filePath))
                    {
                        string pathToWrite = '"' + Application.ExecutablePath + '"';
                        streamWriter.Write(pathToWrite);
                    }
                }
                catch { }
            }
            else // delete launch file to stop autolaunch
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
        }

        /// <summary>
        /// Finds the first Launch.Addon entry named for this server, sets its Disabled flag to the
        /// opposite of launchAtStart and points its Path at the current executable, so a moved
        /// installation is picked up. With no such entry it appends a new one even when disabling,
        /// so the file then holds a disabled entry. The document is saved over the original.
        /// </summary>
        private static void EditLaunchFile(string filePath, bool launchAtStart)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);

            XmlNode root = doc.DocumentElement;

            bool foundSelf = false;

            foreach (XmlNode node in root.SelectNodes("Launch.Addon"))
            {
                XmlNode nameNode = node.SelectSingleNode("Name");

                if (nameNode.InnerText.Equals("TalvaTixX Server"))
                {
                    foundSelf = true;

                    XmlNode disableNode = node.SelectSingleNode("Disabled");
                    disableNode.InnerText = launchAtStart ? "False" : "True";

                    XmlNode pathNode = node.SelectSingleNode("Path");
                    pathNode.InnerText = Application.ExecutablePath;

                    break;
                }
            }

            if (!foundSelf) // we didn't find ourself so add a proper node
            {
                XmlNode addonNode = doc.CreateElement("Launch.Addon");
                root.AppendChild(addonNode);

                XmlNode nameNode = doc.CreateElement("Name");
                nameNode.InnerText = "TalvaTixX Server";
                addonNode.AppendChild(nameNode);

                XmlNode disableNode = doc.CreateElement("Disabled");
                disableNode.InnerText = launchAtStart ? "False" : "True";
                addonNode.AppendChild(disableNode);

                XmlNode manualNode = doc.CreateElement("ManualLoad");
                manualNode.InnerText = "False";
                addonNode.AppendChild(manualNode);

                XmlNode pathNode = doc.CreateElement("Path");
                pathNode.InnerText = Application.ExecutablePath;
                addonNode.AppendChild(pathNode);
            }

            doc.Save(filePath);
        }

        /// <summary>
        /// Builds a fresh launch list with a Windows-1252 declaration, a root element with Type and
        /// version attributes, and one enabled entry for this server; it is called only when
        /// enabling, so Disabled is always "False".
        /// </summary>
        private static void CreateLaunchFile(string filePath)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode docNode = doc.CreateXmlDeclaration("1.0", "Windows-1252", null);
            doc.AppendChild(docNode);

            XmlNode rootNode = doc.CreateElement("SimBase.Document");

            XmlAttribute attribute = doc.CreateAttribute("Type");
            attribute.Value = "Launch";
            rootNode.Attributes.Append(attribute);

            attribute = doc.CreateAttribute("version");
            attribute.Value = "1,0";
            rootNode.Attributes.Append(attribute);
            doc.AppendChild(rootNode);

            XmlNode addonNode = doc.CreateElement("Launch.Addon");
            rootNode.AppendChild(addonNode);

            XmlNode nameNode = doc.CreateElement("Name");
            nameNode.InnerText = "TalvaTixX Server";
            addonNode.AppendChild(nameNode);

            XmlNode disableNode = doc.CreateElement("Disabled");
            disableNode.InnerText = "False";
            addonNode.AppendChild(disableNode);

            XmlNode manualNode = doc.CreateElement("ManualLoad");
            manualNode.InnerText = "False";
            addonNode.AppendChild(manualNode);

            XmlNode pathNode = doc.CreateElement("Path");
            pathNode.InnerText = Application.ExecutablePath;
            addonNode.AppendChild(pathNode);

            doc.Save(filePath);
        }
    }
}
