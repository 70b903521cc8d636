// Stand-in for the phone's internal touch HID device and its driver, a device this machine lacks:
// Open finds no device, so TouchTestLib reports the interface unavailable.
using System;

namespace InternalTouchHid
{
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

        public void Dispose()
        {
        }
    }
}
