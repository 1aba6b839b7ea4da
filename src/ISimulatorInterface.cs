/*
 * Declares the contract the rest of the program uses to drive a flight simulator. It has read-only
 * state (aircraft, fuel, battery, time, approach, pause, weather) and commands that reposition,
 * reconfigure, save, load or replay a flight. LicenseTypes and the Position latitude/longitude
 * pair sit alongside it. Most commands take the Client that issued them, but Start, Shutdown,
 * RemoteShutdown and GetSaves take none.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace VeldaTor
{
    public enum LicenseTypes
    {
        Home,
        Pro,
        Trial
    }

    /// <summary>
    /// A plain value type with public mutable fields: as a struct it is copied on assignment, so
    /// changing a copy's latitude leaves the original untouched.
    /// </summary>
    public struct Position
    {
        public double latitude;
        public double longitude;
    };

    public interface ISimulatorInterface
    {
        string SimulatorName { get; }

        string ConnectivityVersion { get; }

        string FileExtension { get; }

        FlightHistory History { get; }

        /// <summary>
        /// Only FlightDataFrequency and Failures have setters; every other piece of state here is
        /// read-only and is changed through the command methods below.
        /// </summary>
        int FlightDataFrequency { get; set; }

        AircraftData SelectedAircraft { get; }

        string SelectedVariation { get; }

        int FuelPercentage { get; }

        int BatteryPercentage { get; }

        uint EnginesRunning { get; }

        int LocalTimeInSeconds { get; }

        int TimeOffsetInSeconds { get; }

        int LocalDayOfYear { get; }

        ApproachData CurrentApproach { get; }

        FailureState Failures { get; set; }

        uint IsPaused { get; }

        bool UsingLiveWeather { get; }

        string NearestMetar { get; }

        bool IsUpdating { get; }

        void Start();

        void Shutdown();

        void RemoteShutdown();

        /// <summary>
        /// One overload moves to a runway of an airport by ICAO code and position name, with an
        /// option to tune its approach; the other moves to an arbitrary PositionData.
        /// </summary>
        void Reposition(RunwayData runway, String icao, String position, bool tuneApproach, Client client);

        void Reposition(PositionData newPosition, Client client);

        void BeginPushback(int pushbackDistance, int pushbackAngle, int pushbackRadius, Client client);

        void ToggleJetway(Client client);

        void ChangeAltitude(double altitude, Client client);

        void ChangeAirspeed(double airspeed, Client client);

        void ChangeHeading(double heading, Client client);

        void ChangeWeather(WeatherState weather, Client client);

        void UseLiveWeather(bool enabled, Client client);

        void ChangeTime(int hours, int minutes, Client client);

        void ChangeDate(int dayOfYear, Client client);

        void ChangeFailure(int categoryIndex, int failureIndex, int state, Client client);

        void ResetFailures(Client client);

        void ChangeAircraft(AircraftData aircraft, String variation, Client client);

        void SetPaused(int isPaused, Client client);

        void Refuel(Client client);

        void Recharge(Client client);

        void AutoStart(Client client);

        void StartPlayback(Client client);

        void StopPlayback(Client client);

        void RunPlayback(Client client);

        void PausePlayback(Client client);

        void SetPlaybackTime(int time, Client client);

        List<string> GetSaves();

        void SaveFlight(string name, Client client);

        void LoadFlight(string name, Client client);

        void ProcessPublisherCommand(string publisher, string command, Client client);
    }
}
