/*
 * Represents one Veldadex access-control message and writes it back to bytes. A message can be
 * decoded from received bytes or built around an outgoing data body. The parsing constructor takes
 * a VeldadexMsgHeader that was already read. It picks the sub-header class from the header's
 * message type and the body class from the sub-header's AppMsgType. The outgoing constructor keeps
 * only the body and a message id, and Header and SubHeader stay null until ToByteArray creates
 * fresh ones at send time. The accessors prefer whatever was parsed and fall back to the body or
 * to fixed defaults when a part is missing.
 */
using System;
using System.Collections.Generic;
using Veldadex.Messages.Data;

namespace Veldadex.Messages
{
    public class VeldadexMessage
    {
        /// <summary>
        /// Zero means no id was given. Parsed messages keep it at zero, and MessageId then reads
        /// the id from the sub-header instead.
        /// </summary>
        private uint _messageId = 0;

        /// <summary>
        /// Null for messages built with the outgoing constructor until it is assigned. For parsed
        /// messages it holds the header that was read before the buffer.
        /// </summary>
        public VeldadexMsgHeader Header;

        /// <summary>
        /// After parsing this is a VeldadexMsgSubHeader1 or a VeldadexMsgSubHeader3. The accessors
        /// below test its runtime type to decide which fields exist.
        /// </summary>
        public VeldadexHeaderBase SubHeader;

        /// <summary>
        /// Stays null after parsing in three cases: the app id is not AccessControl, the message
        /// type is neither HeartBeat nor AccessControl, or the AppMsgType has no case below.
        /// </summary>
        public VeldadexDataMessage DataMsg;

        /// <summary>
        /// Used for sending. msgId becomes the MsgId of the VeldadexMsgSubHeader1 that ToByteArray
        /// creates, with response id 0.
        /// </summary>
        public VeldadexMessage(VeldadexDataMessage dataMsg, uint msgId)
        {
            DataMsg = dataMsg;
            _messageId = msgId;
        }

        /// <summary>
        /// The buffer must begin just after the 9-byte main header: the sub-header is read from
        /// offset 0 and the body from offset 20, which equals VeldadexMsgSubHeader1.Size.
        /// </summary>
        public VeldadexMessage(VeldadexMsgHeader header, byte[] buffer)
        {
            Header = header;

            // Messages for any other application id are left with only Header set.
            if (Header.MsgAppId == VeldadexAppId.AccessControl)
            {
                switch (Header.MsgType)
                {
                    case VeldadexMessageType.HeartBeat:
                        {
                            DataMsg = new HeartBeat();
                            // A heartbeat carries only the 8-byte timestamp sub-header and no
                            // body, so nothing more is read from the buffer.
                            SubHeader = new VeldadexMsgSubHeader3(buffer);
                            break;
                        }
                    case VeldadexMessageType.AccessControl:
                        {
                            // The sub-header must be decoded first because its AppMsgType selects
                            // the body class.
                            SubHeader = new VeldadexMsgSubHeader1(buffer);
                            // AppMsgType values without a case here, such as CopGlobalDefaultMask
                            // or DopDefaultMaskWithCallTypes, keep SubHeader set but leave DataMsg
                            // null.
                            switch (((VeldadexMsgSubHeader1)SubHeader).AppMsgType)
                            {
                                case AppMsgType.Disconnect:
                                    {
                                        // Offset 20 skips the VeldadexMsgSubHeader1 that was just
                                        // read from the start of the same buffer.
                                        DataMsg = new Disconnect(buffer, 20);
                                        break;
                                    }
                                case AppMsgType.CopClosed:
                                    {
                                        DataMsg = new CopClosed(buffer, 20);
                                        break;
                                    }
                                case AppMsgType.DopClosed:
                                    {
                                        DataMsg = new DopClosed(buffer, 20);
                                        break;
                                    }
                                case AppMsgType.StatusResponse:
                                    {
                                        DataMsg = new StatusResponse(buffer, 20);
                                        break;
                                    }
                                case AppMsgType.DopGlobalDefaultMask:
                                    {
                                        DataMsg = new DopGlobalDefaultAccessMask(buffer, 20);
                                        break;
                                    }
                                case AppMsgType.DopDefaultMask:
                                    {
                                        DataMsg = new DopSpecificDefaultAccessMask(buffer, 20);
                                        break;
                                    }
                                case AppMsgType.DopMessage:
                                    {
                                        DataMsg = new DopAccessDenied(buffer, 20);
                                        break;
                                    }
                                case AppMsgType.OpenCop:
                                    {
                                        DataMsg = new OpenCop(buffer, 20);
                                        break;
                                    }
                                case AppMsgType.OpenDopWithCallTypes:
                                    {
                                        DataMsg = new OpenDopWithCallType(buffer, 20);
                                        break;
                                    }
                                case AppMsgType.OpenDop:
                                    {
                                        DataMsg = new OpenDop(buffer, 20);
                                        break;
                                    }
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// An id given to the outgoing constructor wins. Otherwise the MsgId of a
        /// VeldadexMsgSubHeader1 is used, so a parsed message whose sub-header has MsgId 42 returns
        /// 42. When neither exists the result is 0, as for a parsed heartbeat.
        /// </summary>
        public uint MessageId()
        {
            uint msgId = _messageId;
            if (msgId == 0 && SubHeader is VeldadexMsgSubHeader1)
            {
                msgId = ((VeldadexMsgSubHeader1)SubHeader).MsgId;
            }
            return msgId;
        }

        /// <summary>
        /// Reports Undefined for outgoing messages whose Header is still null, rather than deriving
        /// a type from the body.
        /// </summary>
        public VeldadexMessageType MessageType()
        {
            VeldadexMessageType type = VeldadexMessageType.Undefined;
            if (Header != null)
            {
                type = Header.MsgType;
            }
            return type;
        }

        /// <summary>
        /// A parsed sub-header takes precedence over the body. SubHeader1 gives its own AppMsgType
        /// and SubHeader3 gives HeartBeat. Only when there is no sub-header, as for outgoing
        /// messages, is the body's AppMsgType used. The result is Undefined when both are null.
        /// </summary>
        public AppMsgType AppMessageType()
        {
            AppMsgType type = AppMsgType.Undefined;
            if (SubHeader != null)
            {
                if (SubHeader is VeldadexMsgSubHeader1)
                {
                    type = (SubHeader as VeldadexMsgSubHeader1).AppMsgType;
                }
                else if (SubHeader is VeldadexMsgSubHeader3)
                {
                    type = AppMsgType.HeartBeat;
                }
            }
            else if (DataMsg != null)
            {
                type = DataMsg.AppMsgType;
            }
            return type;
        }

        /// <summary>
        /// Returns 0 when there is no VeldadexMsgSubHeader1, including for heartbeats and for
        /// outgoing messages.
        /// </summary>
        public uint ResponseId
        {
            get
            {
                uint respId = 0u;
                if (SubHeader != null && SubHeader is VeldadexMsgSubHeader1)
                {
                    respId = (SubHeader as VeldadexMsgSubHeader1).RespId;
                }
                return respId;
            }
        }

        /// <summary>
        /// Both sub-header types store a Windows file time in UTC, so a parsed stamp comes back
        /// with DateTimeKind.Utc. Without a sub-header the fixed value 1900-01-01 is returned, with
        /// unspecified kind.
        /// </summary>
        public DateTime TimeStamp()
        {
            DateTime time = new DateTime(1900, 1, 1, 0, 0, 0);
            if (SubHeader != null)
            {
                if (SubHeader is VeldadexMsgSubHeader1)
                {
                    time = DateTime.FromFileTimeUtc((SubHeader as VeldadexMsgSubHeader1).TimeStamp);
                }
                else if (SubHeader is VeldadexMsgSubHeader3)
                {
                    time = DateTime.FromFileTimeUtc((SubHeader as VeldadexMsgSubHeader3).TimeStamp);
                }
            }
            return time;
        }

        /// <summary>
        /// Omitting the argument stamps the current local time, which ToFileTimeUtc converts to
        /// UTC. Without a sub-header, as for outgoing messages before serialization, the call
        /// changes nothing. ToByteArray then takes the current time when it creates the sub-header.
        /// </summary>
        public void SetTimeStamp(DateTime? dtStamp = null)
        {
            DateTime time = dtStamp ?? DateTime.Now;
            if (SubHeader != null)
            {
                if (SubHeader is VeldadexMsgSubHeader1)
                {
                    (SubHeader as VeldadexMsgSubHeader1).TimeStamp = time.ToFileTimeUtc();
                }
                else if (SubHeader is VeldadexMsgSubHeader3)
                {
                    (SubHeader as VeldadexMsgSubHeader3).TimeStamp = time.ToFileTimeUtc();
                }
            }
        }

        /// <summary>
        /// Returns Unknown unless the body is a Disconnect. By this value alone, a Disconnect
        /// without a reason looks the same as a message of another kind.
        /// </summary>
        public DisconnectReason DisconnectCode()
        {
            DisconnectReason disconnectCode = DisconnectReason.Unknown;
            if (DataMsg != null)
            {
                if (DataMsg is Disconnect disconnectMsg)
                {
                    disconnectCode = disconnectMsg.Reason;
                }
            }
            return disconnectCode;
        }

        /// <summary>
        /// Unknown here is the value 999, distinct from Ok (0). It is returned whenever the body is
        /// not a StatusResponse.
        /// </summary>
        public ResponseCode StatusCode()
        {
            ResponseCode statuscode = ResponseCode.Unknown;
            if (DataMsg != null)
            {
                if (DataMsg is StatusResponse statusResponse)
                {
                    statuscode = statusResponse.Code;
                }
            }
            return statuscode;
        }

        /// <summary>
        /// Typed view of the body: null when the body is absent or of another class.
        /// </summary>
        public CopClosed CopClosed
        {
            get
            {
                if (DataMsg is CopClosed msg)
                {
                    return msg;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Writes the main header, the sub-header and the body in that order. A missing DataMsg
        /// gives an empty array even if the headers are set.
        /// </summary>
        public byte[] ToByteArray()
        {
            List<byte> response = new List<byte>();
            if (DataMsg != null)
            {
                // A parsed Header is written back as stored, including its MsgSize. When there is
                // no Header, CreateMsgHeader sizes a new one from the body.
                response.AddRange(Header == null ? VeldadexMsgHeader.CreateMsgHeader(DataMsg) : Header.ToByteArray());

                // The branch follows the body's AppMsgType, not Header.MsgType, and heartbeats are
                // written without a body.
                if (DataMsg.AppMsgType == AppMsgType.HeartBeat)
                {
                    response.AddRange(SubHeader == null ? VeldadexMsgSubHeader3.CreateSubHeader3() : SubHeader.ToByteArray());
                }
                else
                {
                    // A newly created sub-header carries _messageId and response id 0. Within this
                    // method, a nonzero response id comes only from an assigned SubHeader.
                    response.AddRange(SubHeader == null ? VeldadexMsgSubHeader1.CreateSubHeader1(DataMsg.AppMsgType, _messageId) : SubHeader.ToByteArray());
                    response.AddRange(DataMsg.ToByteArray());
                }
            }
            return response.ToArray();
        }

        /// <summary>
        /// Builds a log entry from the AppMsgType left-aligned in 21 characters, the ids in
        /// parentheses and the body's own ToString. The result is an empty string when Header or
        /// DataMsg is null, or when the AppMsgType has no case below.
        /// </summary>
        public override string ToString()
        {
            string strLog = "";
            if (Header != null && DataMsg != null)
            {
                switch (Header.MsgType)
                {
                    case VeldadexMessageType.HeartBeat:
                        {
                            // The heartbeat entry is the only one that ends with a line break.
                            strLog = $"[{"Heartbeat",-21}]\r\n";
                            break;
                        }
                    case VeldadexMessageType.AccessControl:
                        {
                            // The MessageType AccessControl is assumed to come with a
                            // VeldadexMsgSubHeader1, as the parsing constructor guarantees.
                            VeldadexMsgSubHeader1 subHeader = SubHeader as VeldadexMsgSubHeader1;
                            switch (((VeldadexMsgSubHeader1)SubHeader).AppMsgType)
                            {
                                case AppMsgType.Disconnect:
                                    {
                                        // These cases print (RespId/MsgId), so response id 7 and
                                        // message id 42 give (7/42).
                                        strLog = $"[{subHeader.AppMsgType,-21}] ({subHeader.RespId}/{subHeader.MsgId}) {DataMsg}";
                                        break;
                                    }
                                case AppMsgType.CopClosed:
                                    {
                                        strLog = $"[{subHeader.AppMsgType,-21}] ({subHeader.RespId}/{subHeader.MsgId}) {DataMsg}";
                                        break;
                                    }
                                case AppMsgType.DopClosed:
                                    {
                                        strLog = $"[{subHeader.AppMsgType,-21}] ({subHeader.RespId}/{subHeader.MsgId}) {DataMsg}";
                                        break;
                                    }
                                case AppMsgType.StatusResponse:
                                    {
                                        strLog = $"[{subHeader.AppMsgType,-21}] ({subHeader.RespId}/{subHeader.MsgId}) {DataMsg}";
                                        break;
                                    }
                                case AppMsgType.DopGlobalDefaultMask:
                                    {
                                        // Here the message id comes first and a literal 0 follows,
                                        // so message id 42 gives (42/0).
                                        strLog = $"[{subHeader.AppMsgType,-21}] ({subHeader.MsgId}/0) {DataMsg}";
                                        break;
                                    }
                                case AppMsgType.DopDefaultMask:
                                    {
                                        strLog = $"[{subHeader.AppMsgType,-21}] ({subHeader.MsgId}/0) {DataMsg}";
                                        break;
                                    }
                                case AppMsgType.DopDefaultMaskWithCallTypes:
                                    {
                                        strLog = $"[{subHeader.AppMsgType,-21}] ({subHeader.MsgId}/0) {DataMsg}";
                                        break;
                                    }
                                case AppMsgType.DopMessage:
                                    {
                                        strLog = $"[{subHeader.AppMsgType,-21}] ({subHeader.RespId}/{subHeader.MsgId}) {DataMsg}";
                                        break;
                                    }
                                case AppMsgType.OpenCop:
                                    {
                                        strLog = $"[{subHeader.AppMsgType,-21}] ({subHeader.RespId}/{subHeader.MsgId}) {DataMsg}";
                                        break;
                                    }
                                case AppMsgType.OpenDopWithCallTypes:
                                    {
                                        strLog = $"[{subHeader.AppMsgType,-21}] ({subHeader.MsgId}/0) {DataMsg}";
                                        break;
                                    }
                                case AppMsgType.OpenDop:
                                    {
                                        strLog = $"[{subHeader.AppMsgType,-21}] ({subHeader.MsgId}/0) {DataMsg}";
                                        break;
                                    }
                            }
                            break;
                        }
                }
            }
            return strLog;
        }
    }
}
