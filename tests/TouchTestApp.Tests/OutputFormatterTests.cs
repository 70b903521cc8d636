/*
 * Checks the text records OutputFormatter builds from pen frames, single pen points and pointer
 * points by comparing whole strings. A frame becomes one bracketed line of parenthesised records
 * followed by 'OK',''. Points that don't qualify are left out, and a frame with none gives an
 * empty string. The constructor's comma-decimal culture shows that the records keep decimal points
 * whatever the locale.
 */
using System;
using System.Globalization;
using TouchTestLib;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.UI.Input;
using Xunit;

namespace TouchTestApp.Tests
{
    public class OutputFormatterTests
    {
        public OutputFormatterTests()
        {
            // A locale whose decimal separator is a comma: the records keep their points.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = comma;
        }

        static PenPoint Point(PenPointStatus status, int penState, uint id)
        {
            // Every point has X 10.4 and Y 20.6, written as 10 and 21, so coordinates are rounded,
            // not truncated.
            return new PenPoint { Status = status, PenState = penState, Id = id, X = 10.4, Y = 20.6, Z = 2, Delay = 1.5, Timestamp = 100, Pressure = 7 };
        }

        [Fact]
        public void PenInfoLineHasDownPointsAndLiftedPointsInRange()
        {
            var frame = new PenInfo();
            frame.PenPoints.Add(Point(PenPointStatus.Down, 0, 3));
            // Lifted and out of range: left out.
            frame.PenPoints.Add(Point(PenPointStatus.Up, 0, 4));
            // Lifted, in range without the tip: hovering off, pen state 17, id 0, pressure and 1 added.
            frame.PenPoints.Add(Point(PenPointStatus.Up, 32, 5));
            // Lifted with the tip and the eraser bit: hover stays 1, pen state 18.
            frame.PenPoints.Add(Point(PenPointStatus.Up, 1 | 8, 6));

            Assert.Equal(
                "[(10,21,2,3,1.50,100.00,0,0,0,0,1,1,0,0,0,1), " +
                "(10,21,2,0,1.50,100.00,0,0,0,0,0,1,0,0,0,17,7,1), " +
                "(10,21,2,0,1.50,100.00,0,0,0,0,1,1,0,0,0,18,7,1),'OK','']",
                OutputFormatter.GetOutputString(frame));
        }

        [Fact]
        public void PenInfoWithNoQualifyingPointGivesEmpty()
        {
            var frame = new PenInfo();
            frame.PenPoints.Add(Point(PenPointStatus.Up, 2, 4));

            Assert.Equal("", OutputFormatter.GetOutputString(frame));
        }

        [Fact]
        public void PenTouchPointsAreScaledToRawPixels()
        {
            PenPoint pen = Point(PenPointStatus.Down, 0, 1);
            pen.Type = PenPointType.PenTouch;
            // The view scale is static and shared, so it is set back to 1.0 even when the
            // assertion fails.
            DisplayInformation.GetForCurrentView().RawPixelsPerViewPixel = 2.0;
            try
            {
                // 10.4 × 2 = 20.8 gives 21, and 20.6 × 2 = 41.2 gives 41.
                Assert.StartsWith("(21,41,", OutputFormatter.GetOutputString(pen));
            }
            finally
            {
                DisplayInformation.GetForCurrentView().RawPixelsPerViewPixel = 1.0;
            }
        }

        [Fact]
        public void PointerPointRecordHasItsSixteenFields()
        {
            var point = new PointerPoint(5, new Point(12.4, 30.5));

            // DateTime ticks 15000 is 1.5 ms and TimeSpan ticks 25000 is 2.5 ms; the TimeSpan
            // fills the fifth field and the DateTime the sixth, and Y 30.5 is written as 30.
            string line = OutputFormatter.GetOutputString(point, OutputFormatter.EventType.Move, new DateTime(15000), TimeSpan.FromTicks(25000));

            Assert.Equal("[(12,30,0,5,2.5,1.5,0,0,0,0,1,1,0,0,0,0),'OK','']", line);
            // Counts the fields between "[(" and the first ")".
            Assert.Equal(16, line.Substring(2, line.IndexOf(')') - 2).Split(',').Length);
        }
    }
}
