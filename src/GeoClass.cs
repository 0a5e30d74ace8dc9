/*
 * Stateless spherical-earth helpers: Dist gives great-circle distance by the haversine formula,
 * PointAtDistance projects a coordinate along a bearing, and the Bearing methods do whole-degree
 * arithmetic modulo 360. Positions are taken and returned in degrees and converted internally with
 * ToRad and ToDeg. PointAtDistance alone takes its bearing in radians, so a caller holding degrees
 * must convert with ToRad first.
 */
namespace P3DWX
{
    using System;

    // Geodesy on a spherical earth; distances in nautical miles, bearings in degrees
    public static class GeoClass
    {
        /// <summary>
        /// Mean earth radius in nautical miles; one degree of arc is 3440.065 × π / 180 ≈ 60.04 nm.
        /// </summary>
        private const double EarthRadiusNm = 3440.065;

        public static double Dist(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = ToRad(lat2 - lat1);
            double dLon = ToRad(lon2 - lon1);
            // a is the squared half-chord between the points; for two points one degree of
            // latitude apart on the same meridian, a = sin²(0.5°) and the result is about 60.04
            // nm.
            double a = (Math.Sin(dLat / 2) * Math.Sin(dLat / 2)) + (Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2));
            return 2 * EarthRadiusNm * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        public static Coord PointAtDistance(Coord start, double bearingInRadians, double distanceNm)
        {
            double angDist = distanceNm / EarthRadiusNm;
            double lat1 = ToRad(start.lat);
            double lat2 = Math.Asin((Math.Sin(lat1) * Math.Cos(angDist)) + (Math.Cos(lat1) * Math.Sin(angDist) * Math.Cos(bearingInRadians)));
            double lon2 = ToRad(start.lon) + Math.Atan2(Math.Sin(bearingInRadians) * Math.Sin(angDist) * Math.Cos(lat1), Math.Cos(angDist) - (Math.Sin(lat1) * Math.Sin(lat2)));
            // Adding 540, taking % 360 and subtracting 180 folds the longitude into -180..180: a
            // raw 190° gives (730 % 360) − 180 = −170.
            return new Coord() { lat = ToDeg(lat2), lon = ((ToDeg(lon2) + 540) % 360) - 180 };
        }

        public static double ToRad(double degrees)
        {
            return degrees * Math.PI / 180;
        }

        public static double ToDeg(double radians)
        {
            return radians * 180 / Math.PI;
        }

        // Clockwise angle from bearing b to bearing a, 0..359
        public static int BearingDiff(double a, double b)
        {
            return BearingAdd(a, -b);
        }

        // Smaller angle between two bearings, 0..180
        public static int BearingDiffAbs(double a, double b)
        {
            int diff = BearingDiff(a, b);
            // Example: a = 10, b = 350 gives BearingDiff 20, and Min(20, 340) = 20.
            return Math.Min(diff, 360 - diff);
        }

        public static int BearingAdd(double bearing, double x)
        {
            // Rounds to a whole degree first, then the second + 360 and % 360 undo C#'s negative
            // remainder: 10 + (−30) = −20, −20 % 360 = −20, +360 = 340.
            return ((((int)Math.Round(bearing + x)) % 360) + 360) % 360;
        }

        public static int BearingSub(double bearing, double x)
        {
            return BearingAdd(bearing, -x);
        }

        public struct Coord
        {
            public double lat;
            public double lon;
        }
    }
}
