using System.Globalization;
using System.Linq;
using System.Text;

namespace VeldaTor
{
    public class FlightData
    {
        public double Latitude;
        public double Longitude;
        public float Altitude;
        public float Pitch;
        public float Roll;
        public float HeadingTrue;
        public float HeadingMagnetic;
        public float GroundAltitude;
        public float AirSpeedTrue;
        public float AirSpeedIndicated;
        public float VerticalVelocityIndicated;
        public float ApproachDistance;

        // needed for foreflight
        public float GroundSpeed;
        public float TrueTrack;
        public float TurnRate;
        public float Slip;

        public void CalculateApproachDistance(ApproachData approach)
        {
            if (approach != null) // we have an approach
            {
                double localizerToPlaneDistance = Utilities.GreatCircleDistance(approach.LocalizerLatitude, approach.LocalizerLongitude, Latitude, Longitude);
                // Distance past the offset point, floored at -1 so an aircraft beyond it reports
                // -1 rather than a growing negative value.
                ApproachDistance = (float)System.Math.Max(-1.0, (localizerToPlaneDistance - approach.OffsetDistance));
            }
            else // no approach selected
                ApproachDistance = float.MaxValue;
        }

        /// <summary>
        /// Field order is the wire format that clients parse by position, so reordering or adding
        /// fields breaks them; altitude, true airspeed and vertical speed are cut to whole numbers.
        /// </summary>
        public string ToMessage(string delimiter)
        {
            System.Text.StringBuilder message = new System.Text.StringBuilder();

            // Values use the current culture, so the delimiter must not be the culture's decimal
            // separator.
            message.Append(Latitude.ToString() + delimiter);
            message.Append(Longitude.ToString() + delimiter);
            message.Append(((int)Altitude).ToString() + delimiter);
            message.Append(Pitch.ToString() + delimiter);
            message.Append(Roll.ToString() + delimiter);
            message.Append(HeadingTrue.ToString() + delimiter);
            message.Append(HeadingMagnetic.ToString() + delimiter);
            message.Append(((int)AirSpeedTrue).ToString() + delimiter);
            message.Append(AirSpeedIndicated.ToString("F1") + delimiter);
            message.Append(((int)VerticalVelocityIndicated).ToString() + delimiter);
            message.Append(GroundAltitude.ToString() + delimiter);
            message.Append(ApproachDistance.ToString());

            return message.ToString();
        }

        public string ToForeFlightGPSMessage()
        {
            /* 
            The Position (XGPS) sentence specifies the current GPS device's position, track, and ground speed. “XGPS” is always the first value in the sentence.
            Example: XGPS<Name>,<lon>,<lat>,<alt>,<track>,<gs>
                <Name> = Free-form name field. Name of the UDP whose data feed is Position sentence.
                <lon> = Position Longitude (WGS84) in decimal degrees.
                <lat> = Position Latitude (WGS84) in decimal degrees.
                <alt> = Position Altitude (WGS84) in meters.
                <track> = “True” track of the GPS in degrees
                <gs> = Groundspeed in meters per second
            */

            string delimiter = ",";
            string deviceName = "XGPSTalvaTixX";

            System.Text.StringBuilder message = new System.Text.StringBuilder();

            message.Append(deviceName + delimiter);
            message.Append(Longitude.ToString("F5", CultureInfo.InvariantCulture) + delimiter);
            message.Append(Latitude.ToString("F5", CultureInfo.InvariantCulture) + delimiter);
            // Altitude is held in feet and the sentence wants meters.
            message.Append(Utilities.FeetToMeters(Altitude).ToString("F1", CultureInfo.InvariantCulture) + delimiter);
            message.Append(TrueTrack.ToString("F3", CultureInfo.InvariantCulture) + delimiter);
            // Ground speed is sent as stored, so it must already be in meters per second.
            message.Append(GroundSpeed.ToString("F1", CultureInfo.InvariantCulture));

            return message.ToString();
        }

        public string ToForeFlightAttitudeMessage()
        {
            /*
            XATT sentence:
                The Attitude (XATT) sentence contains the current heading, pitch, and roll of the vehicle. The sentence can be used to drive the
                synthetic vision in ForeFlight.
                Example: XATT<Name>,<heading>,<pitch>,<roll>
                    <Name> = Free-form name field. Name of the UDP whose data feed is Position sentence.
                    <heading> = “True” heading of the vehicle in degrees
                    <pitch> = Pitch attitude of the vehicle in degrees, positive is up
                    <roll> = Roll attitude of the vehicle in degrees, positive is right wing down
            */

            string delimiter = ",";
            string deviceName = "XATTTalvaTixX";

            System.Text.StringBuilder message = new System.Text.StringBuilder();

            message.Append(deviceName + delimiter);
            // Heading, pitch and roll are held in radians here and XATT wants degrees; HeadingTrue
            // in ToMessage is sent unconverted.
            message.Append(Utilities.RadiansToDegrees(HeadingTrue).ToString("F2", CultureInfo.InvariantCulture) + delimiter);
            message.Append(Utilities.RadiansToDegrees(Pitch).ToString("F1", CultureInfo.InvariantCulture) + delimiter);
            message.Append(Utilities.RadiansToDegrees(Roll).ToString("F1", CultureInfo.InvariantCulture));

            return message.ToString();
        }
    }
}
