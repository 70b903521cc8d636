/*
 * Stamps a JPEG with an APP15 edit-detection segment and later checks a JPEG against that segment.
 * AddEditDetectionCode parses the input and records the parser's two verification counts, the Exif
 * orientation and an action code. It replaces any earlier segment and rebuilds the file. Each
 * Detect overload wraps its input in a parser and passes it to GenerateEditDetectionResult. That
 * method recomputes the same values and reports each difference as a bit in the result.
 */
using Lumia.JpegApplicationDataParserLibrary;
using System;
using System.IO;

namespace Lumia.JpegEditDetectionLibrary
{
    public class JpegEditDetection
    {
        /// <summary>
        /// Each value is a separate bit, and detection ORs bits together. A result of 0 means the
        /// marker was found, its code and orientation match, and its action is Created.
        /// EditDetectionMarkerNotFound is only ever returned on its own.
        /// </summary>
        public enum EditDetectionResult
        {
            EditDetectionMarkerNotFound = 0x0001,
            VerificationCodeDoesNotMatch = 0x0002,
            ExifOrientationChanged = 0x0004,
            Reframed = 0x0008,
            Edited = 0x0010
        }

        // Detect from byte array input.
        public static EditDetectionResult Detect(byte[] jpegByteArray)
        {
            return GenerateEditDetectionResult(new JpegApplicationDataParser(jpegByteArray));
        }

        // Detect from file input.
        public static EditDetectionResult Detect(string fileName)
        {
            // The stream is disposed once GenerateEditDetectionResult returns, so all reading has
            // to finish inside it.
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return GenerateEditDetectionResult(new JpegApplicationDataParser(fs));
            }
        }

        // Detect from stream input.
        public static EditDetectionResult Detect(Stream jpegStream)
        {
            // The caller keeps ownership of the stream; it is not disposed here.
            return GenerateEditDetectionResult(new JpegApplicationDataParser(jpegStream));
        }

        /// <summary>
        /// Returns null for null input, and the same input array when parsing fails. Otherwise it
        /// returns a newly reconstructed JPEG.
        /// </summary>
        public static byte[] AddEditDetectionCode(byte[] input, ActionCodes actionCode = ActionCodes.Created)
        {
            byte[] output = null;

            if (input != null)
            {
                JpegApplicationDataParser jpegParser = new JpegApplicationDataParser(input);

                if (jpegParser.Success)
                {
                    // The codes are taken before the APP15 segment is replaced. Detection later
                    // recomputes them from the reconstructed file and expects equal values.
                    uint v1VerificationCode = (uint)jpegParser.ByteCountExcludingDataBeforeSOF;
                    uint v2VerificationCode = (uint)jpegParser.ByteCountExcludingDataBeforeFirstSOS;

                    // Stays 0 without an Exif segment, which is also what GetExifOrientation
                    // returns for a null segment at detection time, so the two compare equal.
                    UInt16 orientation = 0;
                    var exifSegment = jpegParser.GetApplicationMarkerSegment(JpegApplicationDataParser.KnownApplicationMarkers.Exif);

                    if (exifSegment != null)
                    {
                        orientation = ExifOrientationParser.GetExifOrientation(exifSegment);
                    }

                    // The marker is always written as version 2, so detection compares the
                    // first-SOS count for it.
                    JpegEditDetectionAppMarker editDetectionAppMarker = new JpegEditDetectionAppMarker(v1VerificationCode, v2VerificationCode, orientation, actionCode);

                    // Delete existing Edit Detection APP15 Marker Segment, if exists.
                    jpegParser.DeleteApplicationMarkerSegment(JpegApplicationDataParser.ApplicationMarkers.APP15, JpegEditDetectionAppMarker.MarkerSegmentIdentifier);

                    // Insert new Edit Detection APP15 Marker Segment.
                    jpegParser.InsertApplicationMarkerSegment(JpegApplicationDataParser.ApplicationMarkers.APP15, editDetectionAppMarker.ConvertToBinary());

                    // Reconstruct JPEG file with added Edit Detection code.
                    output = jpegParser.ReconstructJpeg();
                }
                else
                {
                    // If input data cannot be parsed, just pass the original input data to output.
                    output = input;
                }
            }

            return output;
        }

        // Generate Edit Detection result.
        static EditDetectionResult GenerateEditDetectionResult(JpegApplicationDataParser jpegAppDataParser)
        {
            // Get Edit Detection data.
            byte[] markerSegment = jpegAppDataParser.GetApplicationMarkerSegment(JpegApplicationDataParser.ApplicationMarkers.APP15, JpegEditDetectionAppMarker.MarkerSegmentIdentifier);

            // Returned unchanged when the image has no edit-detection segment.
            EditDetectionResult result = EditDetectionResult.EditDetectionMarkerNotFound;

            if (markerSegment != null)
            {
                try
                {
                    // Get pre-existing Exif orientation
                    byte[] markerExifSegment = jpegAppDataParser.GetApplicationMarkerSegment(JpegApplicationDataParser.KnownApplicationMarkers.Exif);
                    UInt16 preExistingExifOrientation = ExifOrientationParser.GetExifOrientation(markerExifSegment);

                    // Throws ArgumentException when the segment is too short; the catch below
                    // turns that into EditDetectionMarkerNotFound.
                    JpegEditDetectionAppMarker editDetectionData = new JpegEditDetectionAppMarker(markerSegment);

                    // From here the flags build up from zero, so an unchanged image yields 0.
                    result = 0;
                    
                    // Verification code has been changed?
                    if (editDetectionData.Version >= 2)
                    {
                        // For example, a stored code of 120000 against a recomputed 119800 sets
                        // 0x0002.
                        if (editDetectionData.VerificationCodeV2 != jpegAppDataParser.ByteCountExcludingDataBeforeFirstSOS)
                        {
                            result |= EditDetectionResult.VerificationCodeDoesNotMatch;
                        }
                    }
                    else
                    {
                        if (editDetectionData.VerificationCodeV1 != jpegAppDataParser.ByteCountExcludingDataBeforeSOF)
                        {
                            result |= EditDetectionResult.VerificationCodeDoesNotMatch;
                        }
                    }

                    // Exif orientation has been changed?
                    if (editDetectionData.ExifOrientation != preExistingExifOrientation)
                    {
                        // For example, a stored orientation of 1 against a current 6 sets 0x0004.
                        result |= EditDetectionResult.ExifOrientationChanged;
                    }

                    // Action code set?
                    if (editDetectionData.ActionCode != ActionCodes.Created)
                    {
                        // Action bytes outside the enum set no flag. Reframed together with a
                        // changed orientation gives 0x0008 | 0x0004 = 0x000C.
                        if (editDetectionData.ActionCode == ActionCodes.Reframed)
                        {
                            result |= EditDetectionResult.Reframed;
                        }

                        if (editDetectionData.ActionCode == ActionCodes.Edited)
                        {
                            result |= EditDetectionResult.Edited;
                        }
                    }
                }
                catch
                {
                    // Any failure discards the flags gathered so far.
                    result = EditDetectionResult.EditDetectionMarkerNotFound;
                }
            }

            return result;
        }
    }
}
