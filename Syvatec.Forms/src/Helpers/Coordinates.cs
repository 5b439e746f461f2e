/*
 * Holds an immutable latitude/longitude pair, and a fixed set of length units that convert a
 * distance given in miles by multiplying it by a per-unit factor.
 */
namespace Syvatec.Forms.Helpers
{
    public class Coordinates
    {
        public double Latitude { get; private set; }
        public double Longitude { get; private set; }

        public Coordinates(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }
    }

    public class UnitOfLength
    {
        /// <summary>
        /// Each factor multiplies a mile value. Example: ConvertFromMiles(10) on Kilometers gives
        /// 16.09344, and on Miles it gives 10 unchanged.
        /// </summary>
        public static UnitOfLength Kilometers = new UnitOfLength(1.609344);
        public static UnitOfLength NauticalMiles = new UnitOfLength(0.8684);
        public static UnitOfLength Miles = new UnitOfLength(1);

        private readonly double _fromMilesFactor;

        private UnitOfLength(double fromMilesFactor)
        {
            _fromMilesFactor = fromMilesFactor;
        }

        public double ConvertFromMiles(double input)
        {
            return input * _fromMilesFactor;
        }
    }
}
