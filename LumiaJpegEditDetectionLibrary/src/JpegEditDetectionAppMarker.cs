/*
 * Holds the fields of the edit-detection segment and converts between them and its binary form.
 * That form is the identifier followed by big-endian fields: a 4-byte version, a 4-byte first
 * code, a 1-byte action and a 2-byte orientation. One zero padding byte and the 4-byte second code
 * come last.
 */
using System;
using System.Text;

namespace Lumia.JpegEditDetectionLibrary
{
    class JpegEditDetectionAppMarker
    {
        private static string MarkerSegmentIdentifierString = "EditDetection\0";
        /// <summary>
        /// The 14 UTF-8 bytes including the trailing zero. The parser uses them to find and delete
        /// the segment, and ConvertToBinary writes them first.
        /// </summary>
        public static byte[] MarkerSegmentIdentifier = Encoding.UTF8.GetBytes(MarkerSegmentIdentifierString);

        public UInt32 Version { get; private set; }
        public UInt32 VerificationCodeV1 { get; private set; }
        public UInt32 VerificationCodeV2 { get; private set; }
        public ActionCodes ActionCode { get; private set; }
        public UInt16 ExifOrientation { get; private set; }

        /// <summary>
        /// Needs at least the identifier plus 12 bytes, the version-1 layout up to the padding
        /// byte. Shorter or null data throws ArgumentException. The identifier bytes are skipped by
        /// offset.
        /// </summary>
        public JpegEditDetectionAppMarker(byte[] data)
        {
            if (data != null && data.Length >= (MarkerSegmentIdentifier.Length + 12))
            {
                int cursor = MarkerSegmentIdentifier.Length;

                // Big-endian: bytes 00 00 00 02 give version 2.
                Version = (UInt32)(data[cursor++] << 24 | data[cursor++] << 16 | data[cursor++] << 8 | data[cursor++]);
                VerificationCodeV1 = (UInt32)(data[cursor++] << 24 | data[cursor++] << 16 | data[cursor++] << 8 | data[cursor++]);
                VerificationCodeV2 = 0;
                ActionCode = (ActionCodes)data[cursor++];
                ExifOrientation = (UInt16)(data[cursor++] << 8 | data[cursor++]);

                // skip padding byte
                cursor++;

                // A version of 2 or more with fewer than 16 field bytes leaves VerificationCodeV2
                // at 0.
                if (Version >= 2 && data.Length >= MarkerSegmentIdentifier.Length + 16)
                {
                    VerificationCodeV2 = (UInt32)(data[cursor++] << 24 | data[cursor++] << 16 | data[cursor++] << 8 | data[cursor++]);
                }
            }
            else
            {
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Builds a marker for writing, always at version 2.
        /// </summary>
        public JpegEditDetectionAppMarker(UInt32 verificationCodeV1, UInt32 verificationCodeV2, ushort exifOrientation, ActionCodes actionCode)
        {
            Version = 2;
            VerificationCodeV1 = verificationCodeV1;
            VerificationCodeV2 = verificationCodeV2;
            ExifOrientation = exifOrientation;
            ActionCode = actionCode;
        }

        public byte[] ConvertToBinary()
        {
            int cursor;
            // Always the full version-2 layout: 14 + 16 = 30 bytes.
            byte[] binaryForm = new byte[MarkerSegmentIdentifier.Length + 16];

            Buffer.BlockCopy(MarkerSegmentIdentifier, 0, binaryForm, 0, MarkerSegmentIdentifier.Length);

            cursor = MarkerSegmentIdentifier.Length;

            binaryForm[cursor++] = (byte)((Version >> 24) & 0xFF);
            binaryForm[cursor++] = (byte)((Version >> 16) & 0xFF);
            binaryForm[cursor++] = (byte)((Version >> 8) & 0xFF);
            binaryForm[cursor++] = (byte)(Version & 0xFF);
            binaryForm[cursor++] = (byte)((VerificationCodeV1 >> 24) & 0xFF);
            binaryForm[cursor++] = (byte)((VerificationCodeV1 >> 16) & 0xFF);
            binaryForm[cursor++] = (byte)((VerificationCodeV1 >> 8) & 0xFF);
            binaryForm[cursor++] = (byte)(VerificationCodeV1 & 0xFF);
            binaryForm[cursor++] = (byte)ActionCode;
            binaryForm[cursor++] = (byte)((ExifOrientation >> 8) & 0xFF);
            binaryForm[cursor++] = (byte)(ExifOrientation & 0xFF);
            // Padding byte, skipped by the parsing constructor.
            binaryForm[cursor++] = 0x00;
            binaryForm[cursor++] = (byte)((VerificationCodeV2 >> 24) & 0xFF);
            binaryForm[cursor++] = (byte)((VerificationCodeV2 >> 16) & 0xFF);
            binaryForm[cursor++] = (byte)((VerificationCodeV2 >> 8) & 0xFF);
            binaryForm[cursor++] = (byte)(VerificationCodeV2 & 0xFF);

            return binaryForm;
        }
    }
}
