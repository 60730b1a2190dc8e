// Part of the stand-in for Rhino's RhinoCommon API, written from this project's callers (see README).
using System;

namespace Rhino
{
    public static class RhinoMath
    {
        public const double ZeroTolerance = 1.0e-12;
        public const double UnsetValue = -1.23432101234321e+308;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
        // Equal doubles hash alike (0.0 and -0.0 are equal but differ in their bits).
        internal static int Hash(double x) => (x == 0 ? 0.0 : x).GetHashCode();
    }
}
