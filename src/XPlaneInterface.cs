using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace VeldaTor
{
    /// <summary>
    /// X-Plane 10 and 11 through the program's X-Plane plugin (Resources\plugins\TalvaTixX) on
    /// loopback port 51600. Aircraft are keyed "Type\Model\file.acf" as in the X-Plane aircraft
    /// database, whose tank capacities, battery and start settings it uses.
    /// </summary>
    internal class XPlaneInterface : PluginSimulatorInterface
    {
        /// <summary>
        /// X-Plane's failure datarefs (under sim/operation/failures/) for the names in
        /// FailureState.LoadXPlane; engine failures are rel_engfai0 and up.
        /// </summary>
        private static readonly Dictionary<string, string> FailureDatarefs = new Dictionary<string, string>
        {
            { "Electrical", "rel_esys" }, { "Hydraulic", "rel_hydpmp" }, { "Pitot", "rel_pitot" }, { "Static", "rel_static" }, { "Vacuum", "rel_vacuum" },
            { "Transponder", "rel_xpndr" }, { "ADF", "rel_adf1" }, { "NAV1", "rel_nav1" }, { "NAV2", "rel_nav2" }, { "COM1", "rel_com1" }, { "COM2", "rel_com2" }, { "GPS", "rel_gps" },
            { "AI", "rel_ss_ahz" }, { "TC", "rel_ss_tsi" }, { "VSI", "rel_ss_vvi" }, { "DG", "rel_ss_dgy" }, { "ALT", "rel_ss_alt" }, { "ASI", "rel_ss_asi" }
        };

        /// <summary>
        /// The X-Plane installation folder, from the running X-Plane process.
        /// </summary>
        public string XPlanePath { get; private set; }

        public XPlaneInterface(VeldaTorForm parent, int frequency) : base(parent, frequency, 51600)
        {
            Failures.LoadXPlane(0);

            Process process;
            XPlanePath = Utilities.GetProcessPath("X-Plane", out process);
        }

        public override string FileExtension =>
            ".sit";

        protected override string SavesFolder =>
            XPlanePath + @"\Output\situations\";

        protected override List<byte> WeatherMessage(WeatherState weather)
        {
            return weather.ToXPlaneMessage();
        }

        protected override List<byte> GetLiveMetar(out string metarName)
        {
            return LiveMetarProcessor.XPlaneGetLiveMetar(CurrentData.Longitude, CurrentData.Latitude, out metarName);
        }

        protected override string FailureId(string category, string failure)
        {
            string dataref;
            if (category.Equals("Engines"))
            {
                // "Engine #1" is rel_engfai0.
                return "sim/operation/failures/rel_engfai" + (int.Parse(failure.Substring(failure.IndexOf('#') + 1)) - 1);
            }
            return FailureDatarefs.TryGetValue(failure, out dataref) ? "sim/operation/failures/" + dataref : null;
        }

        /// <summary>
        /// Tanks in kilograms against the aircraft's tank capacities; the + 0.5 rounds.
        /// </summary>
        protected override int FuelPercent(double[] tanks)
        {
            return (int)((tanks.Sum() / SelectedAircraft.FuelCapacity.Sum() * 100.0) + 0.5);
        }

        /// <summary>
        /// Battery charge in watt-hours against MaxBattery.
        /// </summary>
        protected override int BatteryPercent(double battery)
        {
            return (int)Math.Max(0.0, (battery / SelectedAircraft.MaxBattery * 100.0) + 0.5);
        }

        public override void Refuel(Client client)
        {
            Send("fuel", string.Join(",", SelectedAircraft.FuelCapacity.Select(tank => tank.ToString(CultureInfo.InvariantCulture))));
        }

        public override void Recharge(Client client)
        {
            Send("battery", SelectedAircraft.MaxBattery);
        }

        protected override void StartEngines()
        {
            EngageStarter();
        }

        public override void ChangeAircraft(AircraftData aircraft, string variation, Client client)
        {
            // The key "Type\Model\file.acf" is the .acf path under X-Plane's Aircraft folder.
            Send("loadaircraft", variation.Replace('\\', '/'));
        }
    }
}
