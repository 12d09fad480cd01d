using System;
using System.Text;

namespace Veldadex.Messages
{
    /// <summary>
    /// Application response message sent in response to an application request
    /// </summary>
    public class StatusResponse : VeldadexDataMessage
    {
        /// <summary>
        /// Sent as a 2-byte unsigned value.
        /// </summary>
        public ResponseCode Code { get; }

        /// <summary>
        /// Construct a status response message
        /// </summary>
        /// <param name="code">Response code for message</param>
        public StatusResponse(ResponseCode code) : base(AppMsgType.StatusResponse)
        {
            Code = code;
        }

        /// <summary>
        /// Decode a response message from a buffer stream
        /// </summary>
        /// <param name="buffer">Refecived buffer</param>
        /// <param name="offset">Optional offset into buffer - default is offset into data of request header (20 bytes)</param>
        public StatusResponse(byte[] buffer, int offset = 20) : base(AppMsgType.StatusResponse)
        {
            // Any 16-bit value is accepted; a value not defined in ResponseCode is kept as a plain
            // number.
            Code = (ResponseCode)BitConverter.ToUInt16(buffer, offset);
        }

        /// <summary>
        /// Message size
        /// </summary>
        /// <returns>Message body size</returns>
        public override uint Size() => 2;

        /// <summary>
        /// Serialize into byte array
        /// </summary>
        /// <returns>Byte serialized object</returns>
        public override byte[] ToByteArray()
        {
            // Two bytes in machine byte order, matching the decoder and Size.
            return BitConverter.GetBytes((UInt16)Code);
        }

        /// <summary>
        ///     Convert to string
        /// </summary>
        /// <returns>Status response as string</returns>
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append("Response Code: " + Code.ToString() + "\r\n");
            return sb.ToString();
        }
    }
}
