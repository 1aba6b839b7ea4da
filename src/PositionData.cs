using System.Runtime.InteropServices;

namespace VeldaTor
{
    /// <summary>
    /// Stores position information for the flight sims.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public class PositionData
    {
        /// <summary>
        /// Marshalled sequentially, so field order and types must match the data being read.
        /// </summary>
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Heading;
        public byte IsMoving;
    }
}
