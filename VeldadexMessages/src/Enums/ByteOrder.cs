/*
 * Names byte markers for big-endian (128) and little-endian (129) order, with 0 as undefined.
 */
namespace Veldadex.Messages.Enums
{
    public enum ByteOrder : byte
    {
        Undefined = 0,
        BigEndian = 128,
        LittleEndian = 129
    }
}
