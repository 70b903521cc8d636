// Stand-in for the phone's internal touch HID device and its driver, a device this machine lacks:
// Open finds no device, so TouchTestLib reports the interface unavailable and no frame comes.
using System;

namespace InternalTouchHid
{
    /// <summary>
    /// One contact of a raw frame. PenState holds the driver's pen status bits.
    /// </summary>
    public struct InternalTouchContact
    {
        public uint Id;
        public bool Down;
        public bool Pen;
        public int PenState;
        public int X;
        public int Y;
        public int Z;
        public int Pressure;
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public double Timestamp;
    }

    public sealed class InternalTouchHidDevice : IDisposable
    {
        private InternalTouchHidDevice()
        {
        }

        /// <summary>
        /// The device, or null when there is none.
        /// </summary>
        public static InternalTouchHidDevice Open()
        {
            return null;
        }

        /// <summary>
        /// Whether the driver is in RnD mode, in which it hands on raw touch frames.
        /// </summary>
        public bool RnDMode
        {
            get { return false; }
        }

        /// <summary>
        /// Raised, on the driver's thread, for each raw frame while RnD mode is on.
        /// </summary>
        public event Action<InternalTouchContact[]> FrameReceived
        {
            add { }
            remove { }
        }

        public void Dispose()
        {
        }
    }
}
