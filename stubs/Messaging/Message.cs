// Stands in for System.Messaging's Message. MSMQ isn't available here, so this small stand-in
// only carries the body.
using System.IO;

namespace System.Messaging
{
    public class Message
    {
        public Stream BodyStream { get; set; } = new MemoryStream();
    }
}
