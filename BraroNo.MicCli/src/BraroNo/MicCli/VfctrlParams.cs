/*
 * Defines the named parameter table that the command-line tool resolves. Each name maps to a
 * resource id sent in wIndex, a register offset carried in wValue, whether the value uses the
 * float encoding, and which directions are allowed. NamedParam looks an entry up by its uppercased
 * name and checks CanRead or CanWrite before any transfer, while Dump walks the table sorted by
 * resource id and offset. Keys are set through the dictionary indexer, so a repeated name silently
 * keeps only its last entry, and only uppercase names can be found.
 */
using System.Collections.Generic;

namespace BraroNo.MicCli;

/// <summary>
/// A named vfctrl parameter: resource id, register offset, value encoding and access.
/// </summary>
internal readonly record struct Param(byte Resid, byte Offset, bool IsFloat, Access Access)
{
    /// <summary>
    /// False only for Access.Write; Dump and NamedParam use it so that no read is ever sent for a
    /// write-only entry.
    /// </summary>
    public bool CanRead => Access != Access.Write;
    /// <summary>
    /// False only for Access.Read; NamedParam refuses to write such entries and returns exit code
    /// 2.
    /// </summary>
    public bool CanWrite => Access != Access.Read;
}

/// <summary>
/// Every Param stores one of these; the code compares only against Read and Write, so ReadWrite
/// allows both directions.
/// </summary>
internal enum Access
{
    /// <summary>
    /// These entries can still be read by name and are included in Dump.
    /// </summary>
    Read = 0,       // read only
    /// <summary>
    /// Dump lists these as write-only instead of reading them.
    /// </summary>
    Write = 1,      // write only
    /// <summary>
    /// Most entries in the table use this value.
    /// </summary>
    ReadWrite = 2,  // read and write
}

/// <summary>
/// Named vfctrl tuning parameters, addressed by resource id and register offset.
/// </summary>
internal static class VfctrlParams
{
    /// <summary>
    /// This table mirrors the named tuning surface the firmware exposes.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Param> Table = new Dictionary<string, Param>
    {
        // ---- AEC params (interface config) -----------------------------------
        ["AECFREEZEONOFF"]              = new(0x12, 0x07, false, Access.ReadWrite),
        ["AECNORM"]                     = new(0x12, 0x15, true,  Access.ReadWrite),
        ["RT60"]                        = new(0x12, 0x1a, true,  Access.Read),
        ["HPFONOFF"]                    = new(0x12, 0x1b, false, Access.ReadWrite),
        ["RT60ONOFF"]                   = new(0x12, 0x1c, false, Access.ReadWrite),
        ["MAX_RT60"]                    = new(0x12, 0x24, true,  Access.Write),
        ["AECSILENCELEVEL"]             = new(0x12, 0x1e, true,  Access.ReadWrite),
        ["AECSILENCEMODE"]              = new(0x12, 0x1f, false, Access.Read),
        ["AECERLMAX"]                   = new(0x12, 0x20, true,  Access.Write),

        // ---- Other params preset for reference -------------------------------
        ["AGCONOFF"]                    = new(0x13, 0x00, false, Access.ReadWrite),
        ["AGCMAXGAIN"]                  = new(0x13, 0x01, true,  Access.ReadWrite),
        ["AGCDESIREDLEVEL"]             = new(0x13, 0x02, true,  Access.ReadWrite),
        ["AGCGAIN"]                     = new(0x13, 0x03, true,  Access.ReadWrite),
        ["AGCTIME"]                     = new(0x13, 0x04, true,  Access.ReadWrite),
        ["CNIONOFF"]                    = new(0x13, 0x05, false, Access.ReadWrite),
        ["FREEZEONOFF"]                 = new(0x13, 0x06, false, Access.ReadWrite),
        ["BEAMWIDTH"]                   = new(0x13, 0x08, true,  Access.ReadWrite),
        ["BEAMANGLE"]                   = new(0x13, 0x09, true,  Access.ReadWrite),
        ["STATNOISEONOFF"]              = new(0x13, 0x0a, false, Access.ReadWrite),
        ["GAMMA_NS"]                    = new(0x13, 0x0b, true,  Access.ReadWrite),
        ["MIN_NS"]                      = new(0x13, 0x0c, true,  Access.ReadWrite),
        ["NONSTATNOISEONOFF"]           = new(0x13, 0x0d, false, Access.ReadWrite),
        ["GAMMA_NN"]                    = new(0x13, 0x0e, true,  Access.ReadWrite),
        ["MIN_NN"]                      = new(0x13, 0x0f, true,  Access.ReadWrite),
        ["ECHOONOFF"]                   = new(0x13, 0x10, false, Access.ReadWrite),
        ["GAMMA_E"]                     = new(0x13, 0x11, true,  Access.ReadWrite),
        ["GAMMA_ETAIL"]                 = new(0x13, 0x12, true,  Access.ReadWrite),
        ["GAMMA_ENL"]                   = new(0x13, 0x13, true,  Access.ReadWrite),
        ["NLATTENONOFF"]                = new(0x13, 0x14, false, Access.ReadWrite),
        ["NLAEC_MODE"]                  = new(0x13, 0x16, false, Access.ReadWrite),
        ["FSBUPDATED"]                  = new(0x13, 0x18, false, Access.Read),
        ["FSBPATHCHANGE"]               = new(0x13, 0x19, false, Access.Read),
        ["TRANSIENTONOFF"]              = new(0x13, 0x1d, false, Access.ReadWrite),
        ["SPTHRESH"]                    = new(0x13, 0x21, true,  Access.ReadWrite),
        ["XNLTRAINONOFF"]               = new(0x13, 0x22, false, Access.ReadWrite),
        ["FSBFREEZEONOFF"]              = new(0x13, 0x23, false, Access.ReadWrite),
        ["VOICEACTIVITY"]               = new(0x13, 0x25, false, Access.Read),
        ["SR_STATNOISEONOFF"]           = new(0x13, 0x26, false, Access.ReadWrite),
        ["SR_NONSTATNOISEONOFF"]        = new(0x13, 0x27, false, Access.ReadWrite),
        ["SR_GAMMA_NS"]                 = new(0x13, 0x28, true,  Access.ReadWrite),
        ["SR_GAMMA_NN"]                 = new(0x13, 0x29, true,  Access.ReadWrite),
        ["SR_MIN_NS"]                   = new(0x13, 0x2a, true,  Access.ReadWrite),
        ["SR_MIN_NN"]                   = new(0x13, 0x2b, true,  Access.ReadWrite),
        ["SR_ABSQFLOOR"]                = new(0x13, 0x2c, true,  Access.ReadWrite),
        ["SR_GAMMA_VAD"]                = new(0x13, 0x2d, true,  Access.ReadWrite),
        ["MIC_ATTEN"]                   = new(0x20, 0x00, false, Access.ReadWrite),
        ["AEC_REF_ATTEN"]               = new(0x20, 0x01, false, Access.ReadWrite),
        ["DOAANGLE"]                    = new(0x15, 0x00, false, Access.Read),
        ["AEC_REF_DELAY"]               = new(0x21, 0x00, false, Access.ReadWrite),
    };
}
