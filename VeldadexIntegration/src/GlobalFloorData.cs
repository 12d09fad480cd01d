/*
 * Plain settable record of one floor in a group: front and rear time zone numbers, their source
 * values and an override value.
 */
#nullable disable

namespace Veldadex.Integration
{
    public class GlobalFloorData
    {
        public int Floor { get; set; }
        public int FrontTZ { get; set; }
        public int RearTZ { get; set; }
        public int SrcFrontTZ { get; set; }
        public int SrcRearTZ { get; set; }
        public int Override { get; set; }
        public int GroupId { get; set; }
    }
}
