/*
 * Holds one approach's localizer and glide-slope positions, derives a far point and an
 * along-heading offset from them, and turns the result into a delimited text message. UpdateValues
 * should run before ToMessage, because the message includes the far point it computes.
 */
using System;
using System.Linq;
using System.Text;

namespace VeldaTor
{
    /// <summary>
    /// Format flight data for transmission.
    /// </summary>
    public class ApproachData
    {
        public string Ident;
        public bool IsValid;
        public int Frequency;
        public double LocalizerLatitude;
        public double LocalizerLongitude;
        public double GlideSlopeLatitude;
        public double GlideSlopeLongitude;
        public double FarLatitude;
        public double FarLongitude;
        public double Altitude;
        public double Heading;
        public double GlideSlope;
        public double OffsetDistance;

        public void UpdateValues()
        {
            // Places the far point 15 distance units from the localizer along Heading, in whatever
            // unit Utilities works in.
            var farPosition = Utilities.GreatCirclePosition(LocalizerLatitude, LocalizerLongitude, Heading, 15);
            FarLatitude = farPosition.latitude;
            FarLongitude = farPosition.longitude;

            var bearing = Utilities.GreatCircleBearing(GlideSlopeLatitude, GlideSlopeLongitude, LocalizerLatitude, LocalizerLongitude);
            var distance = Utilities.GreatCircleDistance(LocalizerLatitude, LocalizerLongitude, GlideSlopeLatitude, GlideSlopeLongitude);

            // Scales the glide-slope-to-localizer distance by the cosine of the angle between
            // Heading and that bearing, giving 0 when they are perpendicular and the full distance
            // when they are aligned.
            OffsetDistance = distance * Math.Cos(Utilities.DegreesToRadians(Heading) - bearing);
        }

        public string ToMessage(string componentDelimiter)
        {
            var str = new StringBuilder();

            // An invalid approach yields an empty string rather than a message with blank fields.
            if (IsValid)
            {
                str.Append(Ident + componentDelimiter);

                str.Append(LocalizerLatitude + componentDelimiter);
                str.Append(LocalizerLongitude + componentDelimiter);
                str.Append(FarLatitude + componentDelimiter);
                str.Append(FarLongitude + componentDelimiter);
                str.Append(Altitude + componentDelimiter);

                // The last field has no trailing delimiter, and Heading and OffsetDistance are not
                // sent.
                str.Append(GlideSlope);
            }

            return str.ToString();
        }
    }
}
