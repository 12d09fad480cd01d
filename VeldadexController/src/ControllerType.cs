/*
 * Names the controller roles, where Secondary is an alias sharing Backup's value.
 */
namespace Veldadex.Controller
{
    public enum ControllerType
    {
        Primary,
        Backup,
        Secondary = Backup,
    }
}
