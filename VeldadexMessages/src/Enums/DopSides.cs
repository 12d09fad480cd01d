using System;

namespace Veldadex.Messages.Enums
{
    /// <summary>
    /// Side bits of a DOP closed message and of the DOP masks: destination sides in bits 0 to 2,
    /// source sides in bits 3 to 5.
    /// </summary>
    [Flags]
    public enum DopSides : byte
    {
        DstFront = 1,
        DstRear = 2,
        DstUndefined = 4,
        SrcFront = 8,
        SrcRear = 16,
        SrcUndefined = 32
    }
}
