using System;
using System.Text;

namespace Veldadex.Messages
{
    /// <summary>
    /// A message sent by the KC-II core to indicate the termination of the current application connection
    /// </summary>
    public class Disconnect : VeldadexDataMessage
    {
        /// <summary>
        /// Sent as a 2-byte unsigned value, so the reason values must fit in 16 bits.
        /// </summary>
        public DisconnectReason Reason { get; set; }

        /// <summary>
        /// Construct message data for disconnect
        /// </summary>
        /// <param name="reason">Disconnect reason</param>
        public Disconnect(DisconnectReason reason) : base(AppMsgType.Disconnect)
        {
            Reason = reason;
        }

        /// <summary>
        /// Decode a disconnect message from a received buffer
        /// </summary>
        /// <param name="buffer">Refecived buffer</param>
        /// <param name="offset">Optional offset into buffer - default is offset into data of request header (20 bytes)</param>
        public Disconnect(byte[] buffer, int offset = 20) : base(AppMsgType.Disconnect)
        {
            // Any 16-bit value is accepted; a value not defined in DisconnectReason is kept as a
            // plain number.
            Reason = (DisconnectReason)BitConverter.ToUInt16(buffer, offset);
        }

        /// <summary>
        /// Message size
        /// </summary>
        /// <returns>Message body size</returns>
        public override uint Size() => 2;

        /// <summary>
        /// Convert to byte array
        /// </summary>
        /// <returns>Byte serialized object</returns>
        public override byte[] ToByteArray()
        {
            // Two bytes in machine byte order, matching the decoder and Size.
            return BitConverter.GetBytes((UInt16)Reason);
        }

        /// <summary>
        ///     Convert to string
        /// </summary>
        /// <returns>Disconnect message as string</returns>
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append("Reason: " + Reason.ToString() + "\r\n");
            return sb.ToString();
        }
    }
}
