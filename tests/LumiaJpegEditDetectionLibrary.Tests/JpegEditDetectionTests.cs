/*
 * Tests JpegEditDetection's stamp-and-check cycle on a small hand-built JPEG. AddEditDetectionCode
 * inserts an EditDetection record carrying an action code, and Detect reports that action, a
 * changed Exif orientation or a mismatch as result flags. Each test builds a fresh picture with
 * MakeJpeg, stamps it, alters bytes at known offsets and compares the flags. The offsets rely on
 * the record going between the Exif segment and DQT: offset 31 stays put, and everything from the
 * original's offset 38 on is shifted by the record's length.
 */
using Lumia.JpegEditDetectionLibrary;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using Result = Lumia.JpegEditDetectionLibrary.JpegEditDetection.EditDetectionResult;

namespace LumiaJpegEditDetectionLibrary.Tests
{
    public class JpegEditDetectionTests
    {
        // Offsets in the picture below: the Exif orientation value, which stamping keeps, and the
        // SOS marker.
        const int OrientationOffset = 31;
        /// <summary>
        /// From MakeJpeg: SOI is offsets 0–1, APP1 is 2–37, DQT (69 bytes) starts at 38, SOF0 (13
        /// bytes) at 107 and DHT (22 bytes) at 120, so SOS starts at 142.
        /// </summary>
        const int SosOffset = 142;

        /// <summary>
        /// SOI, Exif APP1 (big-endian, one IFD entry: orientation), DQT, SOF0, DHT, SOS, four scan
        /// bytes, EOI. Nothing in it is decoded.
        /// </summary>
        static byte[] MakeJpeg(byte orientation = 1)
        {
            var jpeg = new MemoryStream();
            Action<byte[]> put = bytes => jpeg.Write(bytes, 0, bytes.Length);
            put(new byte[] { 0xFF, 0xD8 });
            // The APP1 length 0x22 = 34 counts its own two length bytes through the last next-IFD
            // byte, offsets 4 to 37.
            put(new byte[] { 0xFF, 0xE1, 0x00, 0x22 });
            put(Encoding.ASCII.GetBytes("Exif\0\0MM"));
            // TIFF header, then one IFD entry: tag 0x0112, type 3, count 1, with the big-endian
            // value's low byte at offset 31.
            put(new byte[] { 0x00, 0x2A, 0, 0, 0, 8, 0x00, 0x01, 0x01, 0x12, 0x00, 0x03, 0, 0, 0, 1, 0x00, orientation, 0, 0, 0, 0, 0, 0 });
            put(new byte[] { 0xFF, 0xDB, 0x00, 0x43, 0x00 });
            put(Enumerable.Range(1, 64).Select(i => (byte)i).ToArray());
            put(new byte[] { 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x08, 0x00, 0x08, 0x01, 0x01, 0x11, 0x00 });
            // The DHT length 0x14 = 20 covers two length bytes, the class/id byte, 16 code counts
            // (one code of length 1) and one symbol.
            put(new byte[] { 0xFF, 0xC4, 0x00, 0x14, 0x00, 0x01 });
            put(new byte[15]);
            put(new byte[] { 0x00 });
            // One-component SOS of length 8; the four bytes after it are the scan data whose
            // change the mismatch test detects.
            put(new byte[] { 0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00 });
            put(new byte[] { 0x12, 0x34, 0x56, 0x78, 0xFF, 0xD9 });
            return jpeg.ToArray();
        }

        /// <summary>
        /// n occurrences of the tag split the text into n + 1 pieces, hence the minus one.
        /// </summary>
        static int RecordCount(byte[] jpeg)
        {
            string text = Encoding.ASCII.GetString(jpeg);
            return text.Split(new[] { "EditDetection\0" }, StringSplitOptions.None).Length - 1;
        }

        /// <summary>
        /// Created gives no flags at all, (Result)0, while the other two actions give their own
        /// flag.
        /// </summary>
        [Theory]
        [InlineData(ActionCodes.Created, (Result)0)]
        [InlineData(ActionCodes.Reframed, Result.Reframed)]
        [InlineData(ActionCodes.Edited, Result.Edited)]
        public void StampedPictureDetectsItsActionAndNoChange(ActionCodes action, Result expected)
        {
            byte[] stamped = JpegEditDetection.AddEditDetectionCode(MakeJpeg(), action);

            Assert.Equal(expected, JpegEditDetection.Detect(stamped));
        }

        [Fact]
        public void ScanByteRemovedIsAMismatch()
        {
            byte[] stamped = JpegEditDetection.AddEditDetectionCode(MakeJpeg());
            // Drops the third scan byte (0x56, at Length - 4 before FF D9), leaving the record
            // itself untouched.
            byte[] shortened = stamped.Take(stamped.Length - 4).Concat(stamped.Skip(stamped.Length - 3)).ToArray();

            Assert.Equal(Result.VerificationCodeDoesNotMatch, JpegEditDetection.Detect(shortened));
        }

        [Fact]
        public void ChangedExifOrientationIsDetected()
        {
            byte[] stamped = JpegEditDetection.AddEditDetectionCode(MakeJpeg(1));
            // Stamping leaves offset 31 in place, so the orientation written as 1 can be changed
            // to 6 in the stamped bytes.
            Assert.Equal(1, stamped[OrientationOffset]);
            stamped[OrientationOffset] = 6;

            Assert.Equal(Result.ExifOrientationChanged, JpegEditDetection.Detect(stamped));
        }

        [Fact]
        public void UnstampedPictureHasNoRecord()
        {
            Assert.Equal(Result.EditDetectionMarkerNotFound, JpegEditDetection.Detect(MakeJpeg()));
        }

        [Fact]
        public void BytesThatAreNotAJpegComeBackUnchanged()
        {
            byte[] input = Encoding.ASCII.GetBytes("not a picture at all");
            // 60 bytes stop inside DQT: the picture has a valid start but no SOS.
            byte[] truncated = MakeJpeg().Take(60).ToArray();

            // Input that cannot be stamped comes back as the same array reference, not a copy, and
            // null gives null.
            Assert.Same(input, JpegEditDetection.AddEditDetectionCode(input));
            Assert.Same(truncated, JpegEditDetection.AddEditDetectionCode(truncated));
            Assert.Null(JpegEditDetection.AddEditDetectionCode(null));
        }

        [Fact]
        public void StampingTwiceLeavesOneRecordAndKeepsTheRest()
        {
            byte[] original = MakeJpeg();
            byte[] once = JpegEditDetection.AddEditDetectionCode(original, ActionCodes.Created);
            byte[] twice = JpegEditDetection.AddEditDetectionCode(once, ActionCodes.Edited);

            // A second stamp replaces the first record rather than adding one, so the length is
            // unchanged and Detect reports only the latest action.
            Assert.Equal(1, RecordCount(twice));
            Assert.Equal(once.Length, twice.Length);
            Assert.Equal(Result.Edited, JpegEditDetection.Detect(twice));
            // Everything from DQT on is the original's, byte for byte.
            int tail = original.Length - 38;
            // The tail is the original minus its first 38 bytes (SOI and APP1), compared with the
            // end of the twice-stamped picture.
            Assert.Equal(original.Skip(38), twice.Skip(twice.Length - tail));
        }

        [Fact]
        public void FileStreamAndBytesAgree()
        {
            byte[] stamped = JpegEditDetection.AddEditDetectionCode(MakeJpeg(), ActionCodes.Reframed);
            // Orientation 3 on a Reframed stamp gives both flags together, checked through the
            // byte, path and stream overloads.
            stamped[OrientationOffset] = 3;
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, stamped);
                Result fromBytes = JpegEditDetection.Detect(stamped);

                Assert.Equal(Result.Reframed | Result.ExifOrientationChanged, fromBytes);
                Assert.Equal(fromBytes, JpegEditDetection.Detect(path));
                using (var stream = new MemoryStream(stamped))
                {
                    Assert.Equal(fromBytes, JpegEditDetection.Detect(stream));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void VersionOneRecordIsCheckedFromSofAndVersionTwoFromSos()
        {
            byte[] stamped = JpegEditDetection.AddEditDetectionCode(MakeJpeg());
            // The version byte is the third byte after the 14-byte "EditDetection\0" tag.
            int version = Encoding.ASCII.GetString(stamped).IndexOf("EditDetection\0") + 14 + 3;
            // SOS in the stamped picture is SosOffset shifted by the bytes stamping added.
            int sos = stamped.Length - MakeJpeg().Length + SosOffset;
            // A comment segment between SOF and SOS lengthens the version-1 count alone.
            byte[] comment = { 0xFF, 0xFE, 0x00, 0x03, 0x00 };
            byte[] lengthened = stamped.Take(sos).Concat(comment).Concat(stamped.Skip(sos)).ToArray();

            // The version written by stamping counts from SOS, so the comment inserted ahead of
            // SOS goes unnoticed.
            Assert.Equal((Result)0, JpegEditDetection.Detect(lengthened));

            // Both copies get version 1 at the same index, which lies before SOS; counted from
            // SOF, only the copy with the comment mismatches.
            stamped[version] = 1;
            lengthened[version] = 1;
            Assert.Equal(Result.VerificationCodeDoesNotMatch, JpegEditDetection.Detect(lengthened));
            Assert.Equal((Result)0, JpegEditDetection.Detect(stamped));
        }
    }
}
