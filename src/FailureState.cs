using System;
using System.Runtime.Serialization;
using System.Text;

namespace VeldaTor
{
    /// <summary>
    /// One group of failures: failure name -> state (0 working, 1 failed), in display order.
    /// </summary>
    [DataContract(Name = "FailuresCategory")]
    public class FailuresCategory
    {
        [DataMember(Name = "Failures")]
        public IndexedStringDictionary<int> Failures = new IndexedStringDictionary<int>();

        public FailuresCategory(params string[] failureNames)
        {
            foreach (string name in failureNames)
                Failures.Add(name, 0);
        }
    }

    /// <summary>
    /// The failures a simulator offers, by category. Clients address an entry by its category
    /// index and failure index, so the order of both lists is part of the protocol.
    /// </summary>
    [DataContract(Name = "FailureState")]
    public class FailureState
    {
        [DataMember(Name = "AvailableFailures")]
        public IndexedStringDictionary<FailuresCategory> AvailableFailures = new IndexedStringDictionary<FailuresCategory>();

        [DataMember(Name = "NumberOfEngines")]
        public int NumberOfEngines { get; private set; }

        /// <summary>
        /// The Prepar3D list. "Engines" must stay at index 3 (Prepar3Dv3Interface.AutoStart).
        /// </summary>
        public void LoadFSX(int numberOfEngines)
        {
            AvailableFailures = new IndexedStringDictionary<FailuresCategory>();
            AvailableFailures.Add("Systems", new FailuresCategory("Brakes", "Electrical", "Static", "Vacuum"));
            AvailableFailures.Add("Radios", new FailuresCategory("Transponder", "ADF", "NAV1", "NAV2", "COM1", "COM2"));
            AvailableFailures.Add("Instruments", new FailuresCategory("AI", "TC", "VSI", "DG", "ALT", "ASI"));
            AvailableFailures.Add("Engines", new FailuresCategory());
            UpdateEngines(numberOfEngines);
        }

        /// <summary>
        /// The X-Plane list; XPlaneInterface maps each name to one of X-Plane's failure datarefs.
        /// </summary>
        public void LoadXPlane(int numberOfEngines)
        {
            AvailableFailures = new IndexedStringDictionary<FailuresCategory>();
            AvailableFailures.Add("Systems", new FailuresCategory("Electrical", "Hydraulic", "Pitot", "Static", "Vacuum"));
            AvailableFailures.Add("Radios", new FailuresCategory("Transponder", "ADF", "NAV1", "NAV2", "COM1", "COM2", "GPS"));
            AvailableFailures.Add("Instruments", new FailuresCategory("AI", "TC", "VSI", "DG", "ALT", "ASI"));
            AvailableFailures.Add("Engines", new FailuresCategory());
            UpdateEngines(numberOfEngines);
        }

        /// <summary>
        /// The ELITE list; ELITEv9Interface names each entry "Category/Failure" to the ELITE plugin.
        /// </summary>
        public void LoadELITE(int numberOfEngines)
        {
            AvailableFailures = new IndexedStringDictionary<FailuresCategory>();
            AvailableFailures.Add("Systems", new FailuresCategory("Electrical", "Vacuum", "Pitot", "Static", "Flaps", "Gear"));
            AvailableFailures.Add("Instruments", new FailuresCategory("AI", "DG", "ASI", "ALT", "VSI", "TC", "Compass"));
            AvailableFailures.Add("Radios", new FailuresCategory("COM1", "COM2", "NAV1", "NAV2", "ADF", "DME", "Transponder"));
            AvailableFailures.Add("Engines", new FailuresCategory());
            UpdateEngines(numberOfEngines);
        }

        /// <summary>
        /// Rebuilds the Engines category with one "Engine #i" per engine, all working.
        /// </summary>
        public void UpdateEngines(int numberOfEngines)
        {
            NumberOfEngines = numberOfEngines;
            FailuresCategory engines = AvailableFailures["Engines"];
            engines.Failures = new IndexedStringDictionary<int>();
            for (int i = 1; i <= numberOfEngines; i++)
                engines.Failures.Add("Engine #" + i, 0);
        }

        /// <summary>
        /// "Category::Failure::State::Failure::State||Category::..." in index order.
        /// </summary>
        public string ToMessage()
        {
            StringBuilder message = new StringBuilder();
            for (int i = 0; i < AvailableFailures.Count; i++)
            {
                if (i > 0)
                    message.Append("||");
                message.Append(AvailableFailures.KeyAtIndex(i));
                FailuresCategory category = AvailableFailures[i];
                for (int j = 0; j < category.Failures.Count; j++)
                    message.Append("::" + category.Failures.KeyAtIndex(j) + "::" + category.Failures[j]);
            }
            return message.ToString();
        }
    }
}
