/*
 * Wraps one response code as a 2-byte message. The decoding constructor reads a ushort at the
 * offset and casts it to the code, and ToByteArray writes it back with BitConverter, so both use
 * the machine's byte order. Code can be set only through a constructor.
 */
using Veldadex.Messages.Enums;
using System.Text;

namespace Veldadex.Messages.Data
{
    /// <summary>
    /// Status message: RC-GIF AMQ Rev 1.26 13.2.50 Status
    /// Used to response back to the system if there is a status message to be sent
    /// </summary>
    public class StatusResponse : VeldadexDataMessage
    {
        #region param data accessors/mutators

        //ResponseCode
        public ResponseCode Code { get; }

        #endregion param data accessors/mutators

        public StatusResponse(ResponseCode code)
         : base(AppMsgType.StatusResponse, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
        {
            Code = code;
        }

        public StatusResponse(byte[] buffer, int offset = 20)
            : base(AppMsgType.StatusResponse, VeldadexAppId.AccessControl, VeldadexMessageType.AccessControl)
        {
            #region decode from bytes

            //ResponseCode
            Code = (ResponseCode)System.BitConverter.ToUInt16(buffer, offset);

            #endregion decode from bytes
        }

        public override uint Size()
        {
            return 2;
        }

        public override byte[] ToByteArray()
        {
            // The ushort cast writes NotApplicable (-1) as 65535, and decoding 65535 gives 65535,
            // not -1.
            return System.BitConverter.GetBytes((ushort)Code);
        }

        public override string ToString()
        {
            var ret = new StringBuilder();
            ret.Append("Response Code: " + Code.ToString() + "\r\n");
            return ret.ToString();
        }
    }
}
