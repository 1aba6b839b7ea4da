/*
 * Holds per-aircraft data. AIAircraftData carries the position, heading, speed and identity of one
 * AI aircraft and turns them into text messages. AircraftData holds fixed properties of one
 * aircraft type, such as fuel tanks, engine count and approach speed. ToMessage joins fields with
 * a caller-chosen delimiter using current-culture number formatting. ToForeFlightMessage builds a
 * fixed comma-separated record that starts with a constant identifier and uses invariant-culture
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using LockheedMartin.Prepar3D.SimConnect;

namespace VeldaTor
{
    public class AIAircraftData
    {
        public UInt32 Id;
        public string Name;
        public string TailNumber;
        public string Category;
        
        public double Latitude;
        public double Longitude;
        public float Altitude;
        public float HeadingTrue;
        public float HeadingMagnetic;
        
        public float GroundAltitude;
        public float AirSpeedTrue;
        public float AirSpeedIndicated;
        public float VerticalVelocity;
        
        public float Range;
        public float RelativeAltitude;

        /// <summary>
        /// Writes eleven fields in a fixed order, with no delimiter after the last one (Range). The
        /// int casts truncate toward zero, so an altitude of 1234.9 is written as 1234.
        /// </summary>
        public string ToMessage(string delimiter)
        {
            StringBuilder buf = new StringBuilder();

            buf.Append(Id.ToString() + delimiter);
            buf.Append(Name + delimiter);
            buf.Append(TailNumber + delimiter);
            buf.Append(Latitude.ToString() + delimiter);
            buf.Append(Longitude.ToString() + delimiter);
            buf.Append(((int)Altitude).ToString() + delimiter);
            buf.Append(HeadingTrue.ToString() + delimiter);
            buf.Append(HeadingMagnetic.ToString() + delimiter);
            buf.Append(((int)AirSpeedTrue).ToString() + delimiter);
            buf.Append(((int)AirSpeedIndicated).ToString() + delimiter);
            buf.Append(Range.ToString());

            return buf.ToString();
        }

        public string ToForeFlightMessage()
        {
            // Data must match latest definition in xtraffic.xsd file
            string delimiter = ",";
            string ident = "XTRAFFICTalvaTixX";
            StringBuilder buf = new StringBuilder();

            buf.Append(ident + delimiter);
            buf.Append(Id.ToString() + delimiter);

            // The numbers use the invariant culture, so a comma decimal separator never shifts
            // the comma-separated fields.
            buf.Append(Latitude.ToString("F5", CultureInfo.InvariantCulture) + delimiter);
            buf.Append(Longitude.ToString("F5", CultureInfo.InvariantCulture) + delimiter);
            buf.Append(Altitude.ToString("F1", CultureInfo.InvariantCulture) + delimiter); // Specify for correct alt
            buf.Append(VerticalVelocity.ToString("F1", CultureInfo.InvariantCulture) + delimiter); // w/sign
            // Altitude more than 10 above ground counts as airborne. Altitude 1510 over ground
            // 1500 gives exactly 10, so the flag is 0; at 1511 it becomes 1.
            buf.Append((Altitude - GroundAltitude > 10.0 ? 1 : 0) + delimiter); // 1 = air, 0 = ground

            // HeadingTrue is converted with Utilities.RadiansToDegrees and printed with two
            // decimals, so 1.5708 gives 90.00. ToMessage writes HeadingTrue without this
            // conversion.
            buf.Append(Utilities.RadiansToDegrees(HeadingTrue).ToString("F2", CultureInfo.InvariantCulture) + delimiter); // 90.00
            buf.Append(AirSpeedTrue.ToString("F1", CultureInfo.InvariantCulture) + delimiter); // KTAS
            buf.Append(TailNumber); // Tail number, call sign, or flight number

            return buf.ToString();
        }
    }

    public class AircraftData
    {
        /// <summary>
        /// Only Type is set here. Every other field keeps its default until assigned, and the fuel
        /// array already has nine zeroed slots.
        /// </summary>
        public AircraftData(string type)
        {
            Type = type;
        }

        public string Type;
        public string Model;
        public string Publisher;
        public List<string> Variations = new List<string>();

        public double MaxBattery;
        public byte UseN1;
        public byte StartPercent;
        /// <summary>
        /// Nine slots are allocated regardless of NumberOfFuelTanks, which records how many of them
        /// are in use.
        /// </summary>
        public float[] FuelCapacity = new float[9];
        public int NumberOfFuelTanks;
        public int NumberOfEngines;
        public double ApproachSpeed;
        public double StaticHeight;
        public double StaticPitch;
    }
}
