/*
 * A mutable 3D point with double X, Y and Z; the parameterless constructor leaves all three
 * coordinates at 0.
 */
using System;

namespace Evvovik.Acquisition.Common.Defines.Media
{
    /// <summary>
    /// A point in 3D (volume coordinates).
    /// </summary>
    [Serializable]
    public class Point3D
    {
        public Point3D()
        {
        }

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }
    }
}
