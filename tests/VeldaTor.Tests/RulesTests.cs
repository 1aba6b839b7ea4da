/*
 * Checks two rules directly on the classes. FlightHistory must report the approach that was tuned
 * at a given replay offset. FailureState must address categories and failures by position and
 * rebuild its engine entries when the engine count changes.
 */
using Xunit;

namespace VeldaTor.Tests
{
    /// <summary>
    /// Rules the program rests on, checked on the classes themselves.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void ReplayPositionTakesTheApproachTunedAtThatTime()
        {
            var history = new FlightHistory(1, 1);
            var first = new ApproachData { Ident = "ISNQ" };
            var second = new ApproachData { Ident = "ISEA" };
            // Three frames are added with no approach, three under the first approach and two
            // under the second, for eight frames in all.
            for (int i = 0; i < 3; i++)
                history.AddFrame(new FlightData());
            history.UpdateApproach(first);
            for (int i = 0; i < 3; i++)
                history.AddFrame(new FlightData());
            history.UpdateApproach(second);
            for (int i = 0; i < 2; i++)
                history.AddFrame(new FlightData());

            // Three back from the newest frame falls among the frames recorded under the first
            // approach, and 0 falls on the newest frame, recorded under the second.
            history.SetApproachForTime(-3);
            Assert.Same(first, history.CurrentApproach);
            history.SetApproachForTime(0);
            Assert.Same(second, history.CurrentApproach);
        }

        [Fact]
        public void FailuresAreAddressedByIndexAndRebuiltWithTheEngineCount()
        {
            var failures = new FailureState();
            failures.LoadFSX(2);
            // Keys keep their order: Systems, Radios, Instruments, Engines, so Engines is at
            // position 3.
            Assert.Equal(3, failures.AvailableFailures.Keys.IndexOf("Engines"));
            // Category 1 is Radios and failure 2 in it is NAV1, which is why the message shows
            // NAV1::1.
            failures.AvailableFailures[1].Failures[2] = 1;
            // Categories are separated by "||", and each name and its value by "::".
            Assert.Equal("Systems::Brakes::0::Electrical::0::Static::0::Vacuum::0"
                + "||Radios::Transponder::0::ADF::0::NAV1::1::NAV2::0::COM1::0::COM2::0"
                + "||Instruments::AI::0::TC::0::VSI::0::DG::0::ALT::0::ASI::0"
                + "||Engines::Engine #1::0::Engine #2::0", failures.ToMessage());

            // Engine #2 is set before the rebuild, yet all four engines read 0 afterwards, so the
            // rebuilt engine entries start cleared.
            failures.AvailableFailures["Engines"].Failures[1] = 1;
            failures.UpdateEngines(4);
            Assert.Equal(4, failures.NumberOfEngines);
            Assert.EndsWith("||Engines::Engine #1::0::Engine #2::0::Engine #3::0::Engine #4::0", failures.ToMessage());
        }
    }
}
