/*
 * Lists group states, where Offline, SingleComm and Recovery are aliases sharing the values of
 * OffLine, PrimaryOnly and BackupOnly.
 */
namespace Veldadex.Controller
{
    public enum GroupState
    {
        OffLine,
        Online,
        PrimaryOnly,
        BackupOnly,
        Unknown,
        Offline = OffLine,
        SingleComm = PrimaryOnly,
        Recovery = BackupOnly,
    }
}
