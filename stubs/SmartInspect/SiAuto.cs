// Stands in for Gurock SmartInspect's SiAuto. SmartInspect isn't available here, so this small
// stand-in offers the one shared logger and its main session.
namespace Gurock.SmartInspect
{
    public static class SiAuto
    {
        public static SmartInspect Si { get; } = new SmartInspect();

        public static Session Main { get; } = new Session(Si);
    }
}
