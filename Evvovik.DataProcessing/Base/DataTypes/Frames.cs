namespace Evvovik.DataProcessing.Base.DataTypes
{
    /// <summary>
    /// A frame of a panoramic (PAN) scan with its geometry.
    /// </summary>
    public interface IPanFrame<T> : IImage<T>
    {
        /// <summary>
        /// Projection matrix of the frame.
        /// </summary>
        ProjectionMatrix ProjMat { get; set; }

        /// <summary>
        /// Direction of the central ray from the focus towards the sensor.
        /// </summary>
        Vector3F RayDirection { get; set; }

        /// <summary>
        /// Number (0-based) of the partial image the frame belongs to.
        /// </summary>
        int PartialImageNumber { get; set; }

        /// <summary>
        /// Number of partial images of the scan.
        /// </summary>
        int TotalPartImages { get; set; }
    }

    /// <summary>
    /// A frame of the AJAT sensor.
    /// </summary>
    public interface IAjatFrame<T> : IImage<T>
    {
    }

    /// <summary>
    /// A frame of a panoramic scan.
    /// </summary>
    public class BasicPANFrame<T> : BasicImage<T>, IPanFrame<T>
    {
        public BasicPANFrame(int width, int height)
            : base(width, height)
        {
            TotalPartImages = 1;
        }

        public BasicPANFrame(int width, int height, T[] data)
            : base(width, height, data)
        {
            TotalPartImages = 1;
        }

        public ProjectionMatrix ProjMat { get; set; }
        public Vector3F RayDirection { get; set; }
        public int PartialImageNumber { get; set; }
        public int TotalPartImages { get; set; }
    }

    /// <summary>
    /// A panoramic frame taken by the AJAT sensor.
    /// </summary>
    public class BasicAjatFrame<T> : BasicPANFrame<T>, IAjatFrame<T>
    {
        public BasicAjatFrame(int width, int height)
            : base(width, height)
        {
        }

        public BasicAjatFrame(int width, int height, T[] data)
            : base(width, height, data)
        {
        }
    }
}
