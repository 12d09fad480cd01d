/*
 * Enumerates status categories such as group, elevator, floor, driver and terminal.
 */
namespace Veldadex.Integration
{
    public enum VeldadexStatusType
    {
        Group,
        Dop,
        Cop,
        Floor,
        Elevator,
        FloorGroup,
        GlobalFloor,
        DopFloor,
        Driver,
        GroupController,
        Terminal,
    }
}
