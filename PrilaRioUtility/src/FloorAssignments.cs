using System;

namespace PrilaRio.Utility
{
    /// <summary>
    /// One row of the floor assignment queries in <see cref="DnaFloorAssignmentCache"/>: a floor
    /// opened at a DOP by an access level, or a floor of a group.
    /// </summary>
    public class FloorAssignments
    {
        public int GroupID { get; set; }
        public int State { get; set; }
        public uint DopId { get; set; }
        public int FloorId { get; set; }
        public int DoorId { get; set; }
        public uint SrcFrontTZ { get; set; }
        public uint SrcRearTZ { get; set; }
        public int DestFrontTz { get; set; }
        public int DestRearTz { get; set; }
        public int Override { get; set; }
        public DateTime? OverrideExpires { get; set; }

        /// <summary>
        /// No query sets a front or rear zone of its own: they are the destination zones.
        /// </summary>
        public uint FrontTZ => (uint)DestFrontTz;
        public uint RearTZ => (uint)DestRearTz;
    }
}
