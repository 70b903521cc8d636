// Stand-in for the phone OS's Windows.Foundation types that the apps use: AsyncStatus, Point and
// TypedEventHandler.
namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
