using System;
using Veldadex.Messages.Enums;
using Veldadex.Messages;
using Veldadex.Integration;

namespace Veldadex.Controller
{
    /// <summary>
    /// ObjectId layout: bits 24-31 type, 16-23 group, 8-15 floor, 0-7 panel or id. For example,
    /// 0x0209030A gives type byte 0x02, group 9, floor 3, id 10.
    /// </summary>
    public static class VeldadexExtensions
    {
        /// <summary>
        /// Extracts the <see cref="VeldadexStatusType"/> object from an ObjectID property
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public static VeldadexStatusType ObjectType(this UInt32 objectId)
        {
            return (VeldadexStatusType)((objectId >> 24) & 0xFF);
        }
        /// <summary>
        /// Extracts the GroupNumber from a ObjectId property
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public static byte GroupNo(this UInt32 objectId)
        {
            return (byte)((objectId >> 16) & 0xFF);
        }
        /// <summary>
        /// Extracts the Floor ID from a ObjectId property
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public static byte FloorId(this UInt32 objectId)
        {
            return (byte)((objectId >> 8) & 0xFF);
        }
        /// <summary>
        /// Extracts the Dispatch Operating Panel (DOP) Id from an ObjectId property
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public static byte DopId(this UInt32 objectId)
        {
            // DopId, CopId and Id all read the same low byte; what it means depends on ObjectType.
            return (byte)((objectId >> 0) & 0xFF);
        }
        /// <summary>
        /// Extracts the Call Operating Panel (COP) Id from an ObjectId property
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public static byte CopId(this UInt32 objectId)
        {
            return (byte)((objectId >> 0) & 0xFF);
        }

        public static byte Id(this UInt32 objectId)
        {
            return (byte)((objectId >> 0) & 0xFF);
        }
        /// <summary>
        /// Returns a string depending on the context of the Object type.
        /// <example>G9.F3</example>
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public static string AsString(this UInt32 objectId)
        {
            switch(ObjectType(objectId))
            {
                case VeldadexStatusType.Group:
                    return ($"G{GroupNo(objectId)}");
                case VeldadexStatusType.Dop:
                    // The Dop form leaves out the group number.
                    return ($"F{FloorId(objectId)}.D{DopId(objectId)}");
                case VeldadexStatusType.Floor:
                    return ($"G{GroupNo(objectId)}.F{FloorId(objectId)}");
                case VeldadexStatusType.Cop:
                    return ($"G{GroupNo(objectId)}.E{CopId(objectId)}");
                case VeldadexStatusType.GroupController:
                    return ($"G{GroupNo(objectId)}.C{Id(objectId)}");
                case VeldadexStatusType.Elevator:
                    return ($"Elevator");
                // Any type byte not listed here, including undefined values, gives "Unknown".
                default:
                    return ("Unknown");
            }
        }
    }
}
