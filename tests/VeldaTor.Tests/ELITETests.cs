using System.IO;
using Xunit;

namespace VeldaTor.Tests
{
    /// <summary>
    /// ELITE's tests (PluginSimulatorTests) on the ELITE stand-in. ELITE has no ForeFlight broadcast
    /// (VeldaTorForm hides it) and no aircraft change (VeldaTorForm.ChangeAircraft has no ELITE case).
    /// </summary>
    [Collection("Program")]
    public class ELITETests : PluginSimulatorTests
    {
        public ELITETests(ProgramFixture program) : base(program) { }

        protected override string Entry => "ELITE";
        protected override string Name => "ELITE v9";
        protected override string Folder => "stubs/ELITE/ELITE";
        protected override string Exe => "PROP.exe";
        protected override string Args => "";
        protected override int Port => 51700;
        protected override string Vacuum => "0||1";
        protected override string VacuumId => "Systems/Vacuum";
        protected override string LaunchFile => "Pref/TalvaTixX-Launch.cfg";
        protected override string Saves => "Saves";
        protected override string Extension => ".sav";

        /// <summary>
        /// ELITE's save leaves the failures out; SetFailureConfig sends them after the load.
        /// </summary>
        protected override void CheckRestoredFailures(string save)
        {
            Assert.DoesNotContain("Vacuum", File.ReadAllText(save));
            Assert.Matches("load\t[^\n]*\nfailures\t[^\n]*Systems/Vacuum=1", StandInLog);
        }

        [Fact]
        public void AircraftListComesFromThePrefFolder()
        {
            using (TabletClient tablet = Connect())
            {
                tablet.Send("request", "aircraft");
                Assert.Contains("General Aviation::Cessna 172::ELITE Simulation Solutions::Skyhawk SP", tablet.WaitFor("availableaircraft>>"));
                tablet.Send("request", "state");
                Assert.StartsWith("useraircraft>>Skyhawk SP::Cessna 172::General Aviation::1", tablet.WaitFor("useraircraft>>"));
            }
        }
    }
}
