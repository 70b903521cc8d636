/*
 * Action recorded in the edit-detection marker, stored as one byte.
 */
using Lumia.JpegApplicationDataParserLibrary;

namespace Lumia.JpegEditDetectionLibrary
{
    public enum ActionCodes
    {
        Created,
        Reframed,
        Edited
    }
}
