using System;
using System.Collections.Generic;
using System.Text;

namespace Veldadex.Messages
{
    /// <summary>
    /// Base class for all VeldadexPal message body
    /// </summary>
    public abstract class VeldadexDataMessage
    {
        // Message type of inheriting class
        public AppMsgType AppMsgType;

        /// <summary>
        /// Convert (overloaded) class to byte stream ready to send
        /// </summary>
        /// <returns>Overloaded class encoded as a byte array</returns>
        public abstract byte[] ToByteArray();

        /// <summary>
        /// Size of the payload (body) for the overloaded class
        /// </summary>
        public abstract uint Size();

        /// <summary>
        /// Construct a message body
        /// </summary>
        /// <param name="msgType">Message type for the message body</param>
        protected VeldadexDataMessage(AppMsgType msgType)
        {
            // Each subclass passes its fixed type, so the type always matches the body layout.
            AppMsgType = msgType;
        }

        /// <summary>
        /// Blank or whitespace entries are skipped and the rest joined with ", "; a list of only
        /// blanks gives an empty string.
        /// </summary>
        protected string ListToString(ICollection<string> list)
        {
            var sb = new StringBuilder();
            var count = 0;
            foreach (var str in list)
            {
                if (!string.IsNullOrWhiteSpace(str))
                {
                    if (count++ > 0)
                        sb.Append(", ");

                    sb.Append(str);
                }
            }

            return sb.ToString();
        }
    }
}
