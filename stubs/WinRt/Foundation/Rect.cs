// Stand-in for Windows.Foundation.Rect: a rectangle in pixels.
namespace Windows.Foundation
{
    public struct Rect
    {
        /// <summary>
        /// A negative width or height is kept here, while the WinRT Rect throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
