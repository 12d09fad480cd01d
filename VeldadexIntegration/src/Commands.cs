/*
 * Parameter types for the host's commands, one class per command, each holding only settable
 * properties with no logic or validation. Most name their target by a single packed ObjectId,
 * while UpdateTimeZone, RemoveFloorGroup and UpdateGroupFloors carry plain numbers instead.
 */
using System;

namespace Veldadex.Integration.Commands
{
    /// <summary>
    /// The parameters of the host's commands, as they arrive in CmdMessage.Params. ObjectId packs
    /// type, group, floor and id (see VeldadexExtensions).
    /// </summary>
    public class UpdateTimeZone
    {
        public int SetNo { get; set; }
        public int TimeZone { get; set; }
    }

    public class SendStatus
    {
        /// <summary>
        /// Packed as Util.MakeKey does. For group 3, floor 12 and DOP 2, the low three bytes are
        /// 0x03, 0x0C and 0x02 under the type byte. Only the low 8 bits of each part survive, so
        /// group 300 packs as 44.
        /// </summary>
        public uint ObjectId { get; set; }
    }

    public class RemoveFloorGroup
    {
        public int FloorGroupNo { get; set; }
    }

    public class RemoveDop
    {
        public uint ObjectId { get; set; }
    }

    public class RemoveFloor
    {
        public uint ObjectId { get; set; }
    }

    public class AddFloor
    {
        public uint ObjectId { get; set; }
    }

    public class ChangeFloor
    {
        public uint ObjectId { get; set; }
    }

    public class UpdateFloorGroup
    {
        public uint ObjectId { get; set; }
    }

    public class UpdateGroupFloors
    {
        public int GroupNo { get; set; }
    }

    public class CardSwipe
    {
        public uint ObjectId { get; set; }
        public uint CardId { get; set; }
        public long CardNumber { get; set; }
        public uint UserId { get; set; }
        public bool Granted { get; set; }
    }

    public class UnlockFloor
    {
        public uint ObjectId { get; set; }
        public DateTime? Expires { get; set; }
    }

    public class LockFloor
    {
        public uint ObjectId { get; set; }
        public DateTime? Expires { get; set; }
    }

    public class ResumeNormalState
    {
        public uint ObjectId { get; set; }
    }

    public class UpdateDop
    {
        public uint ObjectId { get; set; }
    }

    public class SendClearingMask
    {
        public uint ObjectId { get; set; }
    }

    public class DestinationCallCmd
    {
        public uint ObjectId { get; set; }
        public uint CardId { get; set; }
        public long CardNumber { get; set; }
        public uint UserId { get; set; }
        public bool Granted { get; set; }
        public int DoorId { get; set; }
        public byte CallState { get; set; }
    }
}
