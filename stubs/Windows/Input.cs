// Stand-ins for the phone OS's pointer and display information that OutputFormatter reads:
// Windows.UI.Input.PointerPoint (made here from its values, as the OS makes it from a touch) and
// Windows.Graphics.Display.DisplayInformation (the view's scale, 1.0 unless set).
using Windows.Foundation;

namespace Windows.UI.Input
{
    public sealed class PointerPoint
    {
        public PointerPoint(uint pointerId, Point position)
        {
            PointerId = pointerId;
            Position = position;
        }

        public uint PointerId { get; private set; }
        public Point Position { get; private set; }
    }
}

namespace Windows.Graphics.Display
{
    public sealed class DisplayInformation
    {
        private static readonly DisplayInformation current = new DisplayInformation();

        private DisplayInformation()
        {
            RawPixelsPerViewPixel = 1.0;
        }

        public static DisplayInformation GetForCurrentView()
        {
            return current;
        }

        /// <summary>
        /// Raw pixels per view pixel of the one view here.
        /// </summary>
        public double RawPixelsPerViewPixel { get; set; }
    }
}
