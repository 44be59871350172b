namespace Evvovik.DataProcessing.Base.DataTypes
{
    /// <summary>
    /// A point in 3D space (double precision), e.g. a focus point in mm.
    /// </summary>
    public struct Vector3D
    {
        public Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>
        /// Returns { X, Y, Z }.
        /// </summary>
        public double[] ToArray()
        {
            return new[] { X, Y, Z };
        }
    }

    /// <summary>
    /// A point or direction in 3D space (single precision), e.g. a ray direction.
    /// </summary>
    public struct Vector3F
    {
        public Vector3F(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }
}
