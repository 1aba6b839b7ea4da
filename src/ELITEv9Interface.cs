using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace VeldaTor
{
    /// <summary>
    /// ELITE v9 (process PROP) through the program's ELITE plugin on loopback port 51700. Aircraft
    /// are keyed "Model\Variation"; the plugin reports fuel tanks and battery in percent, fills and
    /// recharges them itself and runs its own engine start.
    /// </summary>
    internal class ELITEv9Interface : PluginSimulatorInterface
    {
        /// <summary>
        /// The ELITE installation folder, from the running PROP process.
        /// </summary>
        public string ELITEPath { get; private set; }

        public ELITEv9Interface(VeldaTorForm parent, int frequency) : base(parent, frequency, 51700)
        {
            Failures.LoadELITE(0);

            Process process;
            ELITEPath = Utilities.GetProcessPath("PROP", out process);
        }

        public override string FileExtension =>
            ".sav";

        protected override string SavesFolder =>
            ELITEPath + @"\Saves\";

        protected override List<byte> WeatherMessage(WeatherState weather)
        {
            return weather.ToELITEMessage();
        }

        protected override List<byte> GetLiveMetar(out string metarName)
        {
            return LiveMetarProcessor.ELITEGetLiveMetar(CurrentData.Longitude, CurrentData.Latitude, (int)CurrentData.Altitude, out metarName);
        }

        /// <summary>
        /// ELITE's plugin names a failure "Category/Failure".
        /// </summary>
        protected override string FailureId(string category, string failure)
        {
            return category + "/" + failure;
        }

        protected override int FuelPercent(double[] tanks)
        {
            return (int)(tanks.Average() + 0.5);
        }

        protected override int BatteryPercent(double battery)
        {
            return (int)(battery + 0.5);
        }

        public override void Refuel(Client client)
        {
            Send("refuel");
        }

        public override void Recharge(Client client)
        {
            Send("recharge");
        }

        protected override void StartEngines()
        {
            Send("autostart");
        }

        /// <summary>
        /// Sends the whole FailureState, so a loaded flight gets its saved failures back.
        /// </summary>
        public void SetFailureConfig()
        {
            StringBuilder config = new StringBuilder();
            for (int i = 0; i < Failures.AvailableFailures.Count; i++)
            {
                FailuresCategory category = Failures.AvailableFailures[i];
                for (int j = 0; j < category.Failures.Count; j++)
                {
                    if (0 < config.Length)
                    {
                        config.Append(',');
                    }
                    config.Append(FailureId(Failures.AvailableFailures.Keys[i], category.Failures.Keys[j]) + "=" + category.Failures[j]);
                }
            }
            Send("failures", config.ToString());
        }
    }
}
