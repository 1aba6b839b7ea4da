/*
 * Saves and restores a weather and failure setup as XML, one file per save name inside a folder
 * per simulator under the user's application data. Both methods serialize a SaveData wrapper with
 * DataContractSerializer and report success as a bool instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Windows.Forms;

namespace VeldaTor
{
    class SaveManager
    {
        /// <summary>
        /// Save files are grouped per simulator and named after the save; returns false when the
        /// file cannot be written, including a name with invalid path characters.
        /// </summary>
        public static bool Save(string simulator, string name, bool liveWeather, WeatherState weather, FailureState failures)
        {
            string userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" +
                Application.CompanyName + @"\" +
                Application.ProductName + @"\Saves\" + simulator + @"\";

            // Creates the per-simulator folder on first save so XmlWriter.Create can open the
            // file.
            if (!Directory.Exists(userAppDataPath))
                Directory.CreateDirectory(userAppDataPath);

            SaveData data = new SaveData();
            data.LiveWeather = liveWeather;
            data.Weather = weather;
            data.Failures = failures;

            var settings = new XmlWriterSettings()
            {
                Indent = true
            };

            try
            {
                // An existing save with the same name is overwritten.
                using (var writer = XmlWriter.Create(userAppDataPath + name + ".xml", settings))
                {
                    var serializer = new DataContractSerializer(typeof(SaveData));
                    serializer.WriteObject(writer, data);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Out values are set before the try, so on any failure, including a missing file or
        /// unreadable XML, the caller gets false, no live weather and null states. The name must
        /// match the one given to Save for the same simulator.
        /// </summary>
        public static bool Load(string simulator, string name, out bool liveWeather, out WeatherState weather, out FailureState failures)
        {
            liveWeather = false;
            weather = null;
            failures = null;

            string userAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" +
                Application.CompanyName + @"\" +
                Application.ProductName + @"\Saves\" + simulator + @"\";

            try
            {
                using (FileStream stream = new FileStream(userAppDataPath + name + ".xml", FileMode.Open))
                {
                    var serializer = new DataContractSerializer(typeof(SaveData));
                    SaveData loadedData = (SaveData)serializer.ReadObject(stream);
                    
                    liveWeather = loadedData.LiveWeather;
                    weather = loadedData.Weather;
                    failures = loadedData.Failures;
                }

                return true;
            }
            catch { }

            return false;
        }
    }

    /// <summary>
    /// The explicit contract names fix the XML element names, so renaming the C# fields would not
    /// break existing save files.
    /// </summary>
    [DataContract(Name = "SaveData")]
    class SaveData
    {
        [DataMember(Name = "LiveWeather")]
        public bool LiveWeather;

        [DataMember(Name = "Weather")]
        public WeatherState Weather;

        [DataMember(Name = "Failures")]
        public FailureState Failures;
    }
}
