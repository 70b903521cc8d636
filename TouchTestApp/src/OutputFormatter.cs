/*
 * Turns pen and pointer samples into text records. A record is a bracketed list of parenthesized
 * tuples followed by ,'OK','', with numbers formatted in the invariant culture. The PenInfo
 * overload chooses which PenPoints to include and joins their tuples from the PenPoint overload.
 * The PointerPoint overload writes a record with a single tuple, filling the shape, pressure and
 * area fields with constants.
 */
using System;
using System.Globalization;
using Windows.UI.Input;

namespace TouchTestApp
{
    public class OutputFormatter
    {
        public enum EventType
        {
            Down = 0,
            Up = 1,                 
            Move = 2,               
            Unknown = 3
        };
        /// <summary>
        /// These two are pen_state codes written to the output. The constants below are bit flags
        /// tested against PenPoint.PenState.
        /// </summary>
        private static int ACTIVE_PEN = 17;
        private static int ACTIVE_PEN_ERASER = 18;

        private static int TOUCH_INTERNAL_PEN_STATE_NOT_DETECTED = 0;       
        private static int TOUCH_INTERNAL_PEN_STATUS_TIP = 1;
        private static int TOUCH_INTERNAL_PEN_STATUS_BARREL = 2;
        private static int TOUCH_INTERNAL_PEN_STATUS_INVERT = 4;
        private static int TOUCH_INTERNAL_PEN_STATUS_ERASER = 8;
        private static int TOUCH_INTERNAL_PEN_STATUS_IN_RANGE = 32;

        /// <summary>
        /// Down points are always included. An Up point is included only with the
        /// TOUCH_INTERNAL_PEN_STATUS_TIP (1) or TOUCH_INTERNAL_PEN_STATUS_IN_RANGE (32) bit set:
        /// PenState 33 is kept and PenState 2 is dropped. Points with any other status are skipped.
        /// </summary>
        public static string GetOutputString(TouchTestLib.PenInfo pi)
        {
            string ret = "[";
            int count = 0;

            foreach (TouchTestLib.PenPoint pp in pi.PenPoints)
            {
                if (pp.Status == TouchTestLib.PenPointStatus.Down)
                {
                    if (count > 0)
                    {
                        ret += ", ";
                    }
                    count++;
                    ret += GetOutputString(pp);
                }
                else if (pp.Status == TouchTestLib.PenPointStatus.Up)
                {
                    if (((pp.PenState & TOUCH_INTERNAL_PEN_STATUS_TIP) != 0) || ((pp.PenState & TOUCH_INTERNAL_PEN_STATUS_IN_RANGE) != 0))
                    {
                        if (count > 0)
                        {
                            ret += ", ";
                        }
                        count++;
                        ret += GetOutputString(pp);
                    }
                }
            }

            // When no point qualifies, the result is an empty string instead of a bracketed record
            // with no tuples.
            if (count == 0)
            {
                return string.Empty;
            }

            ret += ",'OK','']";
            return ret;
        }

        public static string GetOutputString(TouchTestLib.PenPoint pp)
        {
            // Down gives 1. Up gives 17, or 18 when the eraser bit (8) is set. Any other status
            // gives 0.
            int pen_state = 0;
            switch (pp.Status)
            {
                case TouchTestLib.PenPointStatus.Down:               
                    pen_state = TOUCH_INTERNAL_PEN_STATUS_TIP;
                    break;
                case TouchTestLib.PenPointStatus.Up:
                    pen_state = ACTIVE_PEN;
                    break;
            }

            // hover stays 1 unless an Up point is in range without its tip: PenState 32 gives 0,
            // and 33 gives 1.
            int hover = 1;

            if (pen_state == ACTIVE_PEN)
            {
                if ((pp.PenState & TOUCH_INTERNAL_PEN_STATUS_ERASER) != 0)
                {
                    pen_state = ACTIVE_PEN_ERASER;
                }
                if (((pp.PenState & TOUCH_INTERNAL_PEN_STATUS_IN_RANGE) != 0) && ((pp.PenState & TOUCH_INTERNAL_PEN_STATUS_TIP) == 0))
                {
                    hover = 0;
                }
            }

            double x = pp.X;
            double y = pp.Y;
            // PenTouch coordinates are converted to raw pixels, so 100 at a factor of 1.5 becomes
            // 150. Other point types are written unchanged.
            if (pp.Type == TouchTestLib.PenPointType.PenTouch)
            {
                // Get scale ratio
                double zoomfactor = Windows.Graphics.Display.DisplayInformation.GetForCurrentView().RawPixelsPerViewPixel;
                x = pp.X * zoomfactor;
                y = pp.Y * zoomfactor;
            }

            uint id_ = pp.Id;

            // Up tuples carry id 0 instead of the point's id.
            if (pp.Status == TouchTestLib.PenPointStatus.Up)
            {
                id_ = 0;
            }

            // Sixteen fields, decimals with a point whatever the locale. Convert.ToInt32 rounds to
            // nearest with ties to even, so 2.5 becomes 2 and 3.5 becomes 4.
            string str = string.Format(CultureInfo.InvariantCulture, "({0},{1},{2},{3},{4:F2},{5:F2},{6},{7},{8},{9},{10},{11},{12},{13},{14},{15}",
                            Convert.ToInt32(x),
                            Convert.ToInt32(y),
                            Convert.ToInt32(pp.Z),
                            id_,
                            pp.Delay,
                            pp.Timestamp,
                            0, // objectRadiusLong
                            0, // objectRadiusShort
                            0, // objectRotationAngle
                            0, // isShapeValid
                            hover, // hover
                            1, // isTouching
                            0, // touchPressure
                            0, // areaWidth
                            0, // areaHeight
                            pen_state);

            if (pp.Status == TouchTestLib.PenPointStatus.Up)
            {
                // Up tuples get two more fields, pressure and 1, for 18 in all. Other tuples close
                // after 16 fields.
                str += "," + pp.Pressure + ",1)";
            }
            else
            {
                str += ")";
            }


            return str;
        }

        /// <summary>
        /// Position is in view pixels and is not scaled. A tick is 100 ns, so Ticks / 10000.0 gives
        /// milliseconds: 25000 ticks becomes 2.5.
        /// </summary>
        public static string GetOutputString(PointerPoint pp, EventType evt, DateTime timestamp, TimeSpan delay)
        {
            string s = "[({0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14},{15}),'OK','']";

            string ret = string.Format(CultureInfo.InvariantCulture, s,
                            Convert.ToInt32(pp.Position.X),
                            Convert.ToInt32(pp.Position.Y),
                            0,
                            pp.PointerId,
                            delay.Ticks / 10000.0,
                            timestamp.Ticks / 10000.0,
                            0, // objectRadiusLong
                            0, // objectRadiusShort
                            0, // objectRotationAngle
                            0, // isShapeValid
                            1, // hover
                            1, // isTouching
                            0, // touchPressure
                            0, // areaWidth
                            0, // areaHeight
                            0); //unused

            return ret;
        }

        /// <summary>
        /// Down, Up and Move map to single letters; any other value maps to "?".
        /// </summary>
        private static string EventTypeToString(EventType evt)
        {
            switch (evt)
            {
                case EventType.Down:
                    return "D";
                case EventType.Up:
                    return "U";
                case EventType.Move:
                    return "M";
                default:
                    return "?";
            }
        }

    }
}
