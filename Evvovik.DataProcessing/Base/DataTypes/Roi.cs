namespace Evvovik.DataProcessing.Base.DataTypes
{
    /// <summary>
    /// A rectangular region of an image in pixels.
    /// </summary>
    public interface IRoi
    {
        int X { get; }
        int Y { get; }
        int Width { get; }
        int Height { get; }
    }

    /// <summary>
    /// Plain rectangular region in pixels.
    /// </summary>
    public class BasicRoi : IRoi
    {
        public BasicRoi()
        {
        }

        public BasicRoi(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public override string ToString()
        {
            return string.Format("({0}, {1}, {2} x {3} px)", X, Y, Width, Height);
        }
    }
}
