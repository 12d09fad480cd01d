using Veldadex.Controller;

namespace Veldadex.Integration
{
    /// <summary>
    /// Builds the object ids that VeldadexExtensions takes apart: type in bits 24-31, group in
    /// 16-23, floor in 8-15 and id in 0-7.
    /// </summary>
    public static class Util
    {
        private static uint MakeKey(VeldadexStatusType type, int groupNo, int floorId = 0, int id = 0)
        {
            return ((uint)type << 24) | ((uint)(groupNo & 0xFF) << 16) | ((uint)(floorId & 0xFF) << 8) | (uint)(id & 0xFF);
        }

        public static uint MakeGroupKey(int groupNo) => MakeKey(VeldadexStatusType.Group, groupNo);

        public static uint MakeGroupFloorKey(int groupNo, int floorId) => MakeKey(VeldadexStatusType.Floor, groupNo, floorId);

        /// <summary>
        /// DOPs are keyed as terminals, the type the host uses for them.
        /// </summary>
        public static uint MakeDopKey(int groupNo, int floorId, int dopId) => MakeKey(VeldadexStatusType.Terminal, groupNo, floorId, dopId);

        /// <summary>
        /// The primary controller has id 0 and the backup id 1, as their controller numbers.
        /// </summary>
        public static uint MakeGroupCtrlKey(int groupNo, bool primary) => MakeKey(VeldadexStatusType.GroupController, groupNo, 0, primary ? 0 : 1);
    }
}
