namespace PrilaRio.Utility
{
    /// <summary>
    /// Identifies one DOP by its group, the floor it stands on and its id on that floor.
    /// </summary>
    public class DopKey
    {
        public DopKey(int groupId, int floorId, int dopId)
        {
            GroupId = groupId;
            FloorId = (ushort)floorId;
            DopId = (byte)dopId;
        }

        public int GroupId { get; }
        public ushort FloorId { get; }
        public byte DopId { get; }

        public override bool Equals(object obj)
        {
            return obj is DopKey other && other.GroupId == GroupId && other.FloorId == FloorId && other.DopId == DopId;
        }

        public override int GetHashCode()
        {
            return (GroupId << 24) ^ (FloorId << 8) ^ DopId;
        }

        public override string ToString()
        {
            return $"G{GroupId}.F{FloorId}.D{DopId}";
        }
    }
}
