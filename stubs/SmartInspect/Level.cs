// Stands in for Gurock SmartInspect's Level. SmartInspect isn't available here, so this small
// stand-in keeps only the levels, lowest first.
namespace Gurock.SmartInspect
{
    public enum Level
    {
        Debug,
        Verbose,
        Message,
        Warning,
        Error
    }
}
