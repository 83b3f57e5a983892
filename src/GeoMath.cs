using System;

namespace MSFS.AutoPilot
{
    /// <summary>Great-circle helpers on a spherical earth; distances in nautical miles, angles in degrees (true).</summary>
    public static class GeoMath
    {
        const double EarthRadiusNm = 3440.065;

        public static double ToRad(double deg) => deg * Math.PI / 180.0;
        public static double ToDeg(double rad) => rad * 180.0 / Math.PI;

        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;

        /// <summary>The angle in [0, 360).</summary>
        public static double NormalizeDeg(double deg)
        {
            deg %= 360.0;
            return deg < 0 ? deg + 360.0 : deg;
        }

        /// <summary>The turn from one heading to another: to − from, in [−180, 180).</summary>
        public static double AngleDiffDeg(double from, double to)
        {
            double d = NormalizeDeg(to - from);
            return d >= 180.0 ? d - 360.0 : d;
        }

        public static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = ToRad(lat2 - lat1), dLon = ToRad(lon2 - lon1);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                     + Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * EarthRadiusNm * Math.Atan2(Math.Sqrt(a), Math.Sqrt(Math.Max(0, 1 - a)));
        }

        public static double InitialBearingDeg(double lat1, double lon1, double lat2, double lon2)
        {
            double p1 = ToRad(lat1), p2 = ToRad(lat2), dLon = ToRad(lon2 - lon1);
            double y = Math.Sin(dLon) * Math.Cos(p2);
            double x = Math.Cos(p1) * Math.Sin(p2) - Math.Sin(p1) * Math.Cos(p2) * Math.Cos(dLon);
            return NormalizeDeg(ToDeg(Math.Atan2(y, x)));
        }

        /// <summary>The point reached going nm along the bearing from (lat, lon).</summary>
        public static (double lat, double lon) Destination(double lat, double lon, double bearingDeg, double nm)
        {
            double d = nm / EarthRadiusNm, b = ToRad(bearingDeg), p1 = ToRad(lat), l1 = ToRad(lon);
            double p2 = Math.Asin(Math.Sin(p1) * Math.Cos(d) + Math.Cos(p1) * Math.Sin(d) * Math.Cos(b));
            double l2 = l1 + Math.Atan2(Math.Sin(b) * Math.Sin(d) * Math.Cos(p1), Math.Cos(d) - Math.Sin(p1) * Math.Sin(p2));
            return (ToDeg(p2), (ToDeg(l2) + 540.0) % 360.0 - 180.0);
        }

        /// <summary>Where (lat, lon) lies against the course through (refLat, refLon): along nm (+ ahead)
        /// and cross nm (+ right of the course).</summary>
        public static (double alongNm, double crossNm) TrackOffset(double lat, double lon, double refLat, double refLon, double courseDeg)
        {
            double dist = DistanceNm(refLat, refLon, lat, lon);
            double rel = ToRad(AngleDiffDeg(courseDeg, InitialBearingDeg(refLat, refLon, lat, lon)));
            return (dist * Math.Cos(rel), dist * Math.Sin(rel));
        }
    }
}
