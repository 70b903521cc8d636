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

    public delegate void PenFrameHandler(PenInfo frame);

    /// <summary>
    /// The touch test library: the internal HID interface's availability and raw frames, and the
    /// output of the touch records.
    /// </summary>
    public class TouchTestLibrary
    {
        private InternalTouchHidDevice hidDevice;
        private double lastFrameTimestamp;

        /// <summary>
        /// Each raw frame of the internal HID interface, between StartHidFrames and StopHidFrames.
        /// Raised on the driver's thread.
        /// </summary>
        public event PenFrameHandler PenFrameReceived;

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

        /// <summary>
        /// Opens the internal HID device and hands on its frames through PenFrameReceived; false
        /// when there is no device.
        /// </summary>
        public bool StartHidFrames()
        {
            if (hidDevice == null)
            {
                hidDevice = InternalTouchHidDevice.Open();
                if (hidDevice == null)
                {
                    return false;
                }
                hidDevice.FrameReceived += HidDevice_FrameReceived;
            }
            return true;
        }

        public void StopHidFrames()
        {
            if (hidDevice != null)
            {
                hidDevice.FrameReceived -= HidDevice_FrameReceived;
                hidDevice.Dispose();
                hidDevice = null;
            }
        }

        /// <summary>
        /// Each contact becomes a PenPoint; Delay is the time since the frame before, in milliseconds.
        /// </summary>
        private void HidDevice_FrameReceived(InternalTouchContact[] contacts)
        {
            PenInfo frame = new PenInfo();
            foreach (InternalTouchContact contact in contacts)
            {
                frame.PenPoints.Add(new PenPoint
                {
                    Status = contact.Down ? PenPointStatus.Down : PenPointStatus.Up,
                    PenState = contact.PenState,
                    X = contact.X,
                    Y = contact.Y,
                    Z = contact.Z,
                    Id = contact.Id,
                    Delay = lastFrameTimestamp == 0 ? 0 : contact.Timestamp - lastFrameTimestamp,
                    Timestamp = contact.Timestamp,
                    Type = contact.Pen ? PenPointType.PenTouch : PenPointType.Touch,
                    Pressure = contact.Pressure
                });
            }
            if (contacts.Length > 0)
            {
                lastFrameTimestamp = contacts[0].Timestamp;
            }
            if (PenFrameReceived != null)
            {
                PenFrameReceived(frame);
            }
        }
    }
}
