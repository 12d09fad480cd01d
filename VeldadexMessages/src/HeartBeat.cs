using System;

namespace Veldadex.Messages
{
    /// <summary>
    /// A message sent between server and pal to indicate connection remains active 
    /// </summary>
    public class HeartBeat : VeldadexDataMessage
    {
        /// <summary>
        /// Create message data for heartbeat request
        /// </summary>
        public HeartBeat() : base(AppMsgType.HeartBeat)
        {
        }

        /// <summary>
        /// Message size
        /// </summary>
        /// <returns>Message body size</returns>
        public override uint Size() => 0;

        /// <summary>
        /// Convert to byte array
        /// </summary>
        /// <returns>Byte serialized object</returns>
        public override byte[] ToByteArray()
        {
            // Null rather than an empty array, matching a body size of 0; callers must handle
            // null.
            return null;
        }

        /// <summary>
        ///     Convert to string
        /// </summary>
        /// <returns>Empty string</returns>
        public override string ToString()
        {
            // Holds only a line break, so log lines stay aligned with other messages.
            return "\r\n";
        }
    }
}
