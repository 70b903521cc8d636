using System;
using System.Collections.Generic;
using InternalTouchHid;

namespace TouchTestLib
{
    /// <summary>
    /// Whether the internal touch HID interface can hand on raw touch frames.
    /// </summary>
    public enum HidAvailability
    {
        Available,
        AvailableButDriverNotInRnDMode,
        Unknown,
        Unavailable
    }

    public enum PenPointStatus
    {
        Down,
        Up
    }

    public enum PenPointType
    {
        Touch,
        PenTouch
    }

    /// <summary>
    /// One contact of a raw touch frame. PenState holds the driver's pen status bits (tip, barrel,
    /// invert, eraser, in range).
    /// </summary>
    public class PenPoint
    {
        public PenPointStatus Status { get; set; }
        public int PenState { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public uint Id { get; set; }
        public double Delay { get; set; }
        public double Timestamp { get; set; }
        public PenPointType Type { get; set; }
        public int Pressure { get; set; }
    }

    /// <summary>
    /// One raw touch frame: its contacts.
    /// </summary>
    public class PenInfo
    {
        public PenInfo()
        {
            PenPoints = new List<PenPoint>();
        }

        public List<PenPoint> PenPoints { get; private set; }
    }

    /// <summary>
    /// The touch test library: the internal HID interface's availability and the output of the
    /// touch records.
    /// </summary>
    public class TouchTestLibrary
    {
        public TouchTestLibrary()
        {
            TestOutput = new TestOutput();
        }

        public TestOutput TestOutput { get; private set; }

        /// <summary>
        /// Asks the internal touch HID device; Unknown when asking fails.
        /// </summary>
        public HidAvailability CustomHIDAvailable
        {
            get
            {
                try
                {
                    using (InternalTouchHidDevice device = InternalTouchHidDevice.Open())
                    {
                        if (device == null)
                        {
                            return HidAvailability.Unavailable;
                        }
                        return device.RnDMode ? HidAvailability.Available : HidAvailability.AvailableButDriverNotInRnDMode;
                    }
                }
                catch (Exception)
                {
                    return HidAvailability.Unknown;
                }
            }
        }
    }
}
