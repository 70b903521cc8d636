using System;
using System.IO;

namespace Lumia.JpegEditDetectionLibrary
{
    /// <summary>
    /// Reads the Exif orientation tag from an APP1 payload that begins with the six-byte "Exif\0\0"
    /// header. Returns 0 when the data is null, unrecognised or malformed; callers compare stored
    /// and current values, so two missing orientations match.
    /// </summary>
    class ExifOrientationParser
    {
        private enum Endian { None, Little, Big };

        public static UInt16 GetExifOrientation(byte[] exifData)
        {
            UInt16 exifOrientation = 0;

            if (exifData != null)
            {
                try
                {
                    int i = 0;

                    // Only the header is length-checked here. Reads past the end further on throw,
                    // are swallowed by the catch below, and yield 0.
                    if (exifData.Length > 20)
                    {
                        if ((exifData[i++] == 0x45) && // E
                            (exifData[i++] == 0x78) && // x
                            (exifData[i++] == 0x69) && // i
                            (exifData[i++] == 0x66) && // f
                            (exifData[i++] == 0x00) && // NULL
                            (exifData[i++] == 0x00))   // NULL
                        {
                            // Then this code expects TIFF here:

                            // II or MM (byte order mark)
                            // 42 (0x002a) (fixed code)
                            // Offset to first Image File Directory (0x00000008)
                            // 0E 00 "count of IFD entries" bytes
                            // Entries: each 12 bytes long
                            // 7201 0301 0000 0001 0000 1c00 0000 0000 <- offset
                            // TiffType (0x0301) = SHORT
                            // uint32 count
                            // uint32 value or data array

                            Endian endian = Endian.None;

                            // A byte order mark followed by the fixed 42 in that byte order.
                            // Anything else leaves endian as None, and the result stays 0.
                            if (exifData[i] == 0x49 &&
                                exifData[i + 1] == 0x49 &&
                                exifData[i + 2] == 0x2A &&
                                exifData[i + 3] == 0x00)
                            {
                                endian = Endian.Little;
                            }
                            else
                            {
                                if (exifData[i] == 0x4D &&
                                    exifData[i + 1] == 0x4D &&
                                    exifData[i + 2] == 0x00 &&
                                    exifData[i + 3] == 0x2A)
                                {
                                    endian = Endian.Big;
                                }
                            }

                            if (endian != Endian.None)
                            {
                                // TIFF offsets count from the byte order mark, which sits after
                                // the six-byte header. For example, an offset of 8 gives array
                                // index 14.
                                uint ifdIndex = (ReadUInt32(exifData, (UInt32)i + 4, endian) + 6); // Offset to 0th IFD

                                // TIFF IFD:
                                // The value of the first 2 bytes of the IFD Structure is "n".
                                // With our standard Exif data the value of n is 13
                                // (including the 10 required fields and the 3 optional fields).

                                UInt16 ifdCount = ReadUInt16(exifData, ifdIndex, endian);

                                // Entries start 2 bytes in, after the entry count, and are 12
                                // bytes each. For 13 entries, j runs 2, 14, ..., 146. If the tag
                                // appears more than once, the last matching entry wins.
                                for (int j = 2; j < ifdCount * 12; j += 12)
                                {
                                    UInt16 tag = ReadUInt16(exifData, (UInt32)(ifdIndex + j), endian);

                                    if (tag == 0x0112)
                                    { // Orientation Tag (0x0112)
                                        UInt16 type = ReadUInt16(exifData, (UInt32)(ifdIndex + j + 2), endian);
                                        UInt32 count = ReadUInt32(exifData, (UInt32)(ifdIndex + j + 4), endian);

                                        // A single SHORT is stored left-justified in the 4-byte
                                        // value field at entry offset 8, so reading 2 bytes there
                                        // works for both byte orders.
                                        if (type == 3 && count == 1)
                                        { // type is should be SHORT & one value
                                            exifOrientation = (UInt16)(ReadUInt16(exifData, (UInt32)(ifdIndex + j + 8), endian) & 0x0000ffff);

                                            // The values of the orientation tag have the following meanings:
                                            // 1 = 0th row is at visual top of image,    0th column is visual left
                                            // 2 = 0th row is at visual top of image,    0th column is visual right
                                            // 3 = 0th row is at visual bottom of image, 0th column is visual right
                                            // 4 = 0th row is at visual bottom of image, 0th column is visual left
                                            // 5 = 0th row is visual left of image,      0th column is visual top
                                            // 6 = 0th row is visual right of image,     0th column is visual top
                                            // 7 = 0th row is visual right of image,     0th column is visual bottom
                                            // 8 = 0th row is visual left of image,      0th column is visual bottom
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // we should not throw is subroutine, this is why its encapculated here.
                }
            }

            return exifOrientation;
        }

        /// <summary>
        /// Indexes are not range-checked; an out-of-range read throws, and GetExifOrientation turns
        /// that into 0.
        /// </summary>
        private static UInt16 ReadUInt16(byte[] data, UInt32 index, Endian endian)
        {
            byte b1 = data[index];
            byte b2 = data[index + 1];

            return (UInt16)(endian == Endian.Little ? (b2 << 8) | b1 : (b1 << 8) | b2);
        }

        private static UInt32 ReadUInt32(byte[] data, UInt32 index, Endian endian)
        {
            byte b1 = data[index];
            byte b2 = data[index + 1];
            byte b3 = data[index + 2];
            byte b4 = data[index + 3];

            // Anything other than Little is read big-endian. None never reaches here, because the
            // caller stops first.
            if (endian != Endian.Little)
            {
                return (UInt32)((b1 << 24) | (b2 << 16) | (b3 << 8) | b4);
            }
            else
            {
                return (UInt32)((b4 << 24) | (b3 << 16) | (b2 << 8) | b1);
            }
        }
    }
}
