/*
 * Error kinds for failures finding, reading or parsing an asar archive.
 */
namespace Xilium.CefGlue.Common.Asar;

public enum EAsarException
{
    ASAR_FILE_CANT_FIND,
    ASAR_FILE_CANT_READ,
    ASAR_INVALID_DESCRIPTOR,
    ASAR_INVALID_FILE_SIZE,
}
