using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Lumia.JpegApplicationDataParserLibrary
{
    /// <summary>
    /// Splits a JPEG into the marker segments that stand before the frame header (SOF) and the
    /// bytes from SOF to the end of the file. Application segments can be read, deleted and
    /// inserted among the former; the latter are written back exactly as they were read.
    /// </summary>
    public class JpegApplicationDataParser
    {
        public enum ApplicationMarkers
        {
            APP0 = 0xE0, APP1, APP2, APP3, APP4, APP5, APP6, APP7,
            APP8, APP9, APP10, APP11, APP12, APP13, APP14, APP15
        }

        public enum KnownApplicationMarkers
        {
            Exif
        }

        private static readonly byte[] ExifIdentifier = Encoding.ASCII.GetBytes("Exif\0\0");

        /// <summary>
        /// One marker segment before SOF: its marker byte and its payload, the length field left out.
        /// </summary>
        private class Segment
        {
            public byte Marker;
            public byte[] Payload;
        }

        private readonly byte[] data;
        private readonly List<Segment> segmentsBeforeSOF = new List<Segment>();
        private int sofOffset;
        private int firstSosOffset;

        public bool Success { get; private set; }

        /// <summary>
        /// The number of bytes from the SOF marker to the end of the file; 0 when parsing failed.
        /// Segments before SOF don't count, so adding or removing them doesn't change it.
        /// </summary>
        public int ByteCountExcludingDataBeforeSOF
        {
            get { return Success ? data.Length - sofOffset : 0; }
        }

        /// <summary>
        /// The number of bytes from the first SOS marker to the end of the file; 0 when parsing failed.
        /// </summary>
        public int ByteCountExcludingDataBeforeFirstSOS
        {
            get { return Success ? data.Length - firstSosOffset : 0; }
        }

        public JpegApplicationDataParser(byte[] jpegData)
        {
            data = jpegData ?? new byte[0];
            Success = Parse();
        }

        /// <summary>
        /// Reads the stream from its current position to its end.
        /// </summary>
        public JpegApplicationDataParser(Stream jpegStream)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                jpegStream.CopyTo(buffer);
                data = buffer.ToArray();
            }
            Success = Parse();
        }

        /// <summary>
        /// Walks the segments from SOI to the first SOS. False when the data doesn't start with SOI,
        /// a length runs past the end, or no SOF precedes an SOS.
        /// </summary>
        private bool Parse()
        {
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            {
                return false;
            }

            int pos = 2;
            bool sofFound = false;

            while (pos < data.Length)
            {
                if (data[pos] != 0xFF)
                {
                    return false;
                }

                // Fill bytes: any number of 0xFF may precede the marker byte.
                while (pos + 1 < data.Length && data[pos + 1] == 0xFF)
                {
                    pos++;
                }

                if (pos + 1 >= data.Length)
                {
                    return false;
                }

                int markerOffset = pos;
                byte marker = data[pos + 1];
                pos += 2;

                // Markers that stand alone, with no length field.
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                {
                    continue;
                }

                if (marker == 0xD9 || pos + 2 > data.Length)
                {
                    return false;
                }

                int length = (data[pos] << 8) | data[pos + 1];

                if (length < 2 || pos + length > data.Length)
                {
                    return false;
                }

                if (marker == 0xDA)
                {
                    firstSosOffset = markerOffset;
                    return sofFound;
                }

                if (!sofFound && IsStartOfFrame(marker))
                {
                    sofOffset = markerOffset;
                    sofFound = true;
                }

                if (!sofFound)
                {
                    Segment segment = new Segment();
                    segment.Marker = marker;
                    segment.Payload = new byte[length - 2];
                    Buffer.BlockCopy(data, pos + 2, segment.Payload, 0, length - 2);
                    segmentsBeforeSOF.Add(segment);
                }

                pos += length;
            }

            return false;
        }

        private static bool IsStartOfFrame(byte marker)
        {
            // C4 (DHT), C8 (JPG) and CC (DAC) share the range but aren't frame headers.
            return marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
        }

        private static bool StartsWith(byte[] payload, byte[] identifier)
        {
            if (payload.Length < identifier.Length)
            {
                return false;
            }

            for (int i = 0; i < identifier.Length; i++)
            {
                if (payload[i] != identifier[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The payload of the first such segment before SOF, identifier included, or null.
        /// </summary>
        public byte[] GetApplicationMarkerSegment(ApplicationMarkers marker, byte[] identifier)
        {
            foreach (Segment segment in segmentsBeforeSOF)
            {
                if (segment.Marker == (byte)marker && StartsWith(segment.Payload, identifier))
                {
                    return segment.Payload;
                }
            }

            return null;
        }

        /// <summary>
        /// Exif: the APP1 payload that begins with "Exif\0\0", or null.
        /// </summary>
        public byte[] GetApplicationMarkerSegment(KnownApplicationMarkers marker)
        {
            return GetApplicationMarkerSegment(ApplicationMarkers.APP1, ExifIdentifier);
        }

        /// <summary>
        /// Deletes every segment before SOF with this marker whose payload begins with the identifier.
        /// </summary>
        public void DeleteApplicationMarkerSegment(ApplicationMarkers marker, byte[] identifier)
        {
            segmentsBeforeSOF.RemoveAll(segment => segment.Marker == (byte)marker && StartsWith(segment.Payload, identifier));
        }

        /// <summary>
        /// Inserts the segment after the last application segment before SOF, or right after SOI
        /// when there is none, so that a leading JFIF or Exif segment stays first.
        /// </summary>
        public void InsertApplicationMarkerSegment(ApplicationMarkers marker, byte[] payload)
        {
            int index = 0;

            for (int i = 0; i < segmentsBeforeSOF.Count; i++)
            {
                if (segmentsBeforeSOF[i].Marker >= (byte)ApplicationMarkers.APP0 && segmentsBeforeSOF[i].Marker <= (byte)ApplicationMarkers.APP15)
                {
                    index = i + 1;
                }
            }

            Segment segment = new Segment();
            segment.Marker = (byte)marker;
            segment.Payload = payload;
            segmentsBeforeSOF.Insert(index, segment);
        }

        /// <summary>
        /// SOI, the segments before SOF with their lengths written anew, then every byte from SOF
        /// on as it was read.
        /// </summary>
        public byte[] ReconstructJpeg()
        {
            using (MemoryStream output = new MemoryStream())
            {
                output.WriteByte(0xFF);
                output.WriteByte(0xD8);

                foreach (Segment segment in segmentsBeforeSOF)
                {
                    int length = segment.Payload.Length + 2;
                    output.WriteByte(0xFF);
                    output.WriteByte(segment.Marker);
                    output.WriteByte((byte)(length >> 8));
                    output.WriteByte((byte)(length & 0xFF));
                    output.Write(segment.Payload, 0, segment.Payload.Length);
                }

                output.Write(data, sofOffset, data.Length - sofOffset);
                return output.ToArray();
            }
        }
    }
}
