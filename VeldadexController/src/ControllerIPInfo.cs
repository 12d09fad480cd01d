/*
 * Plain mutable holder pairing an address string with two integer port numbers.
 */
namespace Veldadex.Controller
{
    class ControllerIpInfo
    {
        public string IPAddress { get; set; }
        public int Port { get; set; }
        public int RcgifPort { get; set; }
    }
}
