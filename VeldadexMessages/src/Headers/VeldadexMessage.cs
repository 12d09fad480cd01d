/*
 * Wraps one protocol message as envelope header, sub header and data object, either built for
 * sending from a data object and an id or decoded from a received envelope and the bytes after it.
 * Decoding picks the sub header class and the data class from the app id, the message type and,
 * for sub header 1, its application message type. The accessors combine the stored id, the headers
 * and the data object, each with its own order of preference, so they answer for built and decoded
 * messages alike. ToByteArray reassembles envelope, sub header and data, creating any missing
 * header part from the data object.
 */
using System;
using System.Collections.Generic;

using Veldadex.Messages.Data;
using Veldadex.Messages.Enums;


namespace Veldadex.Messages.Headers {
    public class VeldadexMessage {
        /// <summary>
        /// Stays 0 for decoded messages; MessageId then takes the id from the sub header.
        /// </summary>
        private readonly uint       _messageId;
        /// <summary>
        /// Taken in local time when the object is constructed; MessageAgeMs measures from it.
        /// </summary>
        private readonly DateTime   _createTime = DateTime.Now;
        
        /// <summary>
        /// Null for messages built from a data object; set only by the decoding constructor.
        /// </summary>
        public VeldadexMsgHeader     Header;
        public VeldadexHeaderBase    SubHeader;
        public VeldadexDataMessage   DataMsg;

        /// <summary>
        /// Leaves Header and SubHeader null, so ToByteArray later builds both from dataMsg and
        /// msgId.
        /// </summary>
        public VeldadexMessage(VeldadexDataMessage dataMsg, uint msgId) {
            DataMsg = dataMsg;

            _messageId = msgId;
        }

        /// <summary>
        /// buffer starts right after the 9-byte envelope: the sub header is read at offset 0 and
        /// the data at the data class's default offset. An app id or message type not matched below
        /// leaves SubHeader and DataMsg null.
        /// </summary>
        public VeldadexMessage(VeldadexMsgHeader header, byte[] buffer) {
            Header = header;

            switch (Header.MsgAppId) {
                case VeldadexAppId.DestinationCall:
                    switch (Header.MsgType) {
                        case VeldadexMessageType.DestinationCall:
                            SubHeader = new VeldadexMsgSubHeader1(buffer);
                            // Only YourTransportation and the controller's acks get a data
                            // object here; any other app type leaves DataMsg null.
                            switch ((SubHeader as VeldadexMsgSubHeader1).AppMsgType) {
                                case AppMsgType.YourTransportation:
                                    DataMsg = new YourTransportation(buffer);
                                    break;

                                case AppMsgType.StatusResponse:
                                    DataMsg = new StatusResponse(buffer);
                                    break;
                            }
                            break;

                        case VeldadexMessageType.HeartBeat:
                            // Heartbeats carry no data fields: the HeartBeat object is created
                            // rather than read, and the 8-byte sub header 3 holds only a
                            // timestamp.
                            DataMsg = new HeartBeat(VeldadexAppId.AccessControl);
                            SubHeader = new VeldadexMsgSubHeader3(buffer);
                            break;
                    }
                    break;

                case VeldadexAppId.AccessControl:
                    switch (Header.MsgType) {
                        case VeldadexMessageType.AccessControl:
                            SubHeader = new VeldadexMsgSubHeader1(buffer);
                            switch ((SubHeader as VeldadexMsgSubHeader1).AppMsgType) {
                                case AppMsgType.DopMessage:
                                    DataMsg = new DopAccessDenied(buffer);
                                    break;

                                case AppMsgType.CopClosed:
                                    DataMsg = new CopClosed(buffer);
                                    break;

                                case AppMsgType.DopClosed:
                                    DataMsg = new DopClosed(buffer);
                                    break;

                                case AppMsgType.StatusResponse:
                                    DataMsg = new StatusResponse(buffer);
                                    break;

                                case AppMsgType.Disconnect:
                                    DataMsg = new Disconnect(buffer);
                                    break;

                                // DataMsg stays null for these three, so ToByteArray returns an
                                // empty array and ToString an empty string for such a message.
                                case AppMsgType.CopGlobalDefaultMask:
                                case AppMsgType.CopDefaultMask:
                                case AppMsgType.DopDefaultMaskWithCallTypes:
                                    // For incomeing messages we should not have any data available
                                    break;

                                case AppMsgType.DopGlobalDefaultMask:
                                    DataMsg = new DopGlobalDefaultAccessMask(buffer);
                                    break;

                                case AppMsgType.DopDefaultMask:
                                    DataMsg = new DopSpecificDefaultAccessMask(buffer);
                                    break;

                                case AppMsgType.OpenCop:
                                    DataMsg = new OpenCop(buffer);
                                    break;

                                case AppMsgType.OpenDopWithCallTypes:
                                    DataMsg = new OpenDopWithCallType(buffer);
                                    break;

                                case AppMsgType.OpenDop:
                                    DataMsg = new OpenDop(buffer);
                                    break;
                            }
                            break;

                        case VeldadexMessageType.HeartBeat:
                            DataMsg = new HeartBeat(VeldadexAppId.AccessControl);
                            SubHeader = new VeldadexMsgSubHeader3(buffer);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// A nonzero constructor id wins; with 0, a decoded sub header 1 or 4 supplies the id, and
        /// a sub header 3 or no sub header gives 0.
        /// </summary>
        public uint MessageId() {
            var result = _messageId;
            if (result == 0) {
                if (SubHeader is VeldadexMsgSubHeader1 s1) result = s1.MsgId;
                else if (SubHeader is VeldadexMsgSubHeader4 s4) result = s4.MsgId;
            }
            return result;
        } 

        /// <summary>
        /// Decoded messages answer from the envelope and built ones from the data object; Undefined
        /// when neither exists.
        /// </summary>
        public VeldadexMessageType MessageType() {
            
            VeldadexMessageType result = VeldadexMessageType.Undefined;
            
            if (Header != null) result = Header.MsgType;
            else if (DataMsg != null) result = DataMsg.MessageType;

            return result;
        }

        /// <summary>
        /// Same order as MessageType: envelope first, then the data object, else Undefined.
        /// </summary>
        public VeldadexAppId AppId() {
            var result = VeldadexAppId.Undefined;
            if (Header != null) result = Header.MsgAppId;
            else if (DataMsg != null) result = DataMsg.AppId;
            return result;
        }

        /// <summary>
        /// Only sub header 1 carries an application type; a decoded heartbeat with sub header 3
        /// returns Undefined without consulting DataMsg.
        /// </summary>
        public AppMsgType AppMessageType() {
            var result = AppMsgType.Undefined;
            if (SubHeader != null) {
                if (SubHeader is VeldadexMsgSubHeader1 s1) result = s1.AppMsgType;
            }
            else if (DataMsg != null) result = DataMsg.AppMsgType;
            return result;
        }

        /// <summary>
        /// Heartbeats get a fixed name marked with their app id, and other messages take the enum
        /// name of AppMessageType; "n/a" is returned when AppId is neither AccessControl nor
        /// DestinationCall.
        /// </summary>
        public string AppMessageTypeName() {
            string result = "n/a";

            switch (AppId()) {
                case VeldadexAppId.AccessControl:
                    switch (MessageType()) {
                        case VeldadexMessageType.HeartBeat:
                            result = "HeartBeat-AC";
                            break;

                        default:
                            switch (AppMessageType()) {
                                case AppMsgType.DopGlobalDefaultMask:
                                    result = "DopGlobalDefaultMask";
                                    break;

                                case AppMsgType.CopGlobalDefaultMask:
                                    result = "CopGlobalDefaultMask";
                                    break;

                                default:
                                    result = AppMessageType().ToString();
                                    break;
                            }
                            break;
                    }
                    break;

                case VeldadexAppId.DestinationCall:
                    switch (MessageType()) {
                        case VeldadexMessageType.HeartBeat:
                            result = "HeartBeat-RC";
                            break;

                        default:
                            switch (AppMessageType()) {
                                case AppMsgType.DestinationCall:
                                    result = "DestinationCall";
                                    break;

                                case AppMsgType.YourTransportation:
                                    result = "YourTransportation";
                                    break;

                                default:
                                    result = AppMessageType().ToString();
                                    break;
                            }
                            break;
                    }
                    break;

            }
            return result;
        }

        /// <summary>
        /// 0 unless a sub header 1 is present, so built messages, which have no SubHeader, report
        /// 0.
        /// </summary>
        public uint ResponseId {
            get {
                var result = (uint)0;
                if (SubHeader != null) {
                    if (SubHeader is VeldadexMsgSubHeader1 s1) result = s1.RespId;
                }
                return result;
            }
        }

        /// <summary>
        /// Sub header 1 and 3 timestamps are UTC FILETIME ticks; 1 January 1900 marks a message
        /// with neither.
        /// </summary>
        public DateTime TimeStamp() {
            var result = new DateTime(1900, 1, 1);
            if (SubHeader != null) {
                if (SubHeader is VeldadexMsgSubHeader1 s1) result = DateTime.FromFileTimeUtc(s1.TimeStamp);
                else if (SubHeader is VeldadexMsgSubHeader3 s3) result = DateTime.FromFileTimeUtc(s3.TimeStamp);
            }
            return result;
        }

        /// <summary>
        /// Defaults to the current local time, stored as UTC FILETIME ticks; with no SubHeader or a
        /// sub header 4 the call changes nothing, and ToByteArray stamps built messages itself.
        /// </summary>
        public void SetTimeStamp(DateTime? dtStamp = null) {
            var stamp = dtStamp.GetValueOrDefault(DateTime.Now);
            if (SubHeader != null) {
                if (SubHeader is VeldadexMsgSubHeader1 s1) s1.TimeStamp = stamp.ToFileTimeUtc();
                else if (SubHeader is VeldadexMsgSubHeader3 s3) s3.TimeStamp = stamp.ToFileTimeUtc();
            }
        }

        /// <summary>
        /// Unknown when DataMsg is null or of another class.
        /// </summary>
        public DisconnectReason DisconnectCode() {
            var result = DisconnectReason.Unknown;
            if (DataMsg is Disconnect disConnect) result = disConnect.Reason;
            return result;
        }
        
        /// <summary>
        /// Unknown when DataMsg is null or not a StatusResponse.
        /// </summary>
        public ResponseCode StatusCode() {
            var result = ResponseCode.Unknown;
            if (DataMsg is StatusResponse statusResponse) result = statusResponse.Code;
            return result;
        }

        /// <summary>
        /// Null unless the data object is a CopClosed.
        /// </summary>
        public CopClosed CopClosed => DataMsg is CopClosed msg ? msg : null;

        /// <summary>
        /// Message processing latency 
        /// </summary>
        public DateTime CreateTime => _createTime;
        /// <summary>
        /// Elapsed milliseconds since construction, truncated to uint.
        /// </summary>
        public uint MessageAgeMs() => (uint)(DateTime.Now - _createTime).TotalMilliseconds;

        /// <summary>
        /// Returns an empty array when DataMsg is null. A missing Header or SubHeader is created
        /// from DataMsg and _messageId with the current time, while a decoded message writes back
        /// its stored parts.
        /// </summary>
        public byte[] ToByteArray() {
            var result = new List<byte>();

            if (DataMsg != null) {
                result.AddRange(Header == null ? VeldadexMsgHeader.CreateMsgHeader(DataMsg) : Header.ToByteArray());
                // Heartbeats write only the envelope and sub header 3; no DataMsg bytes are
                // appended.
                if (DataMsg.MessageType == VeldadexMessageType.HeartBeat) {
                    result.AddRange(SubHeader == null ? VeldadexMsgSubHeader3.CreateSubHeader3() : SubHeader.ToByteArray());
                }
                else if (DataMsg.MessageType == VeldadexMessageType.DestinationCall && DataMsg.AppMsgType == AppMsgType.DestinationCall) {
                    result.AddRange(SubHeader == null ? 
                        VeldadexMsgSubHeader1.CreateSubHeader1(DataMsg.AppMsgType, _messageId, minorVersion: 0) : 
                        SubHeader.ToByteArray());
                    result.AddRange(DataMsg.ToByteArray()); 
                }
                else {
                    // Every other message uses sub header 1 with the default versions 1.1 and
                    // response id 0 when it has to be created.
                    result.AddRange(SubHeader == null ? 
                        VeldadexMsgSubHeader1.CreateSubHeader1(DataMsg.AppMsgType, _messageId) : 
                        SubHeader.ToByteArray());
                    result.AddRange(DataMsg.ToByteArray());
                }
            }
            
            return result.ToArray();
        }

        /// <summary>
        /// Only messages with both a Header and data are formatted, so built messages, unlisted app
        /// types and unlisted application types give an empty string; heartbeats give a fixed
        /// padded tag line.
        /// </summary>
        public override string ToString() {
            var result = "";
            if (Header != null && DataMsg != null) {
                switch (Header.MsgAppId) {
                    case VeldadexAppId.DestinationCall:
                        if (Header.MsgType == VeldadexMessageType.HeartBeat) result = $"[{"Heartbeat-RC",-21}]\r\n";
                        else {
                            var subHeader = SubHeader as VeldadexMsgSubHeader1;
                            var appMsgType = subHeader.AppMsgType;
                            switch (appMsgType) {
                                case AppMsgType.DestinationCall:
                                case AppMsgType.YourTransportation:
                                    // The name comes from RcgifAppMsgType and is padded to 21
                                    // characters, followed by response id/message id.
                                    result = $"[{((RcgifAppMsgType)appMsgType).ToString(),-21}] ({subHeader.RespId}/{subHeader.MsgId}) {DataMsg.ToString()}";
                                    break;
                            }
                        }
                        break;

                    case VeldadexAppId.AccessControl:
                        if (Header.MsgType == VeldadexMessageType.HeartBeat) result = $"[{"Heartbeat-AC",-21}]\r\n";
                        else {
                            var subHeader = SubHeader as VeldadexMsgSubHeader1;
                            var appMsgType = subHeader.AppMsgType;
                            switch (appMsgType) {
                                case AppMsgType.DopClosed:
                                case AppMsgType.DopMessage:
                                case AppMsgType.CopClosed:
                                case AppMsgType.OpenCop:
                                case AppMsgType.Disconnect:
                                case AppMsgType.StatusResponse:
                                    result = $"[{appMsgType.ToString(),-21}] ({subHeader.RespId}/{subHeader.MsgId}) {DataMsg.ToString()}";
                                    break;

                                case AppMsgType.DopGlobalDefaultMask:
                                case AppMsgType.DopDefaultMask:
                                case AppMsgType.DopDefaultMaskWithCallTypes:
                                case AppMsgType.OpenDopWithCallTypes:
                                case AppMsgType.OpenDop:
                                    // Masks and open requests show their own message id first and
                                    // 0 where the others show the response id.
                                    result = $"[{appMsgType.ToString(),-21}] ({subHeader.MsgId}/0) {DataMsg.ToString()}";
                                    break;
                            }
                        }
                        break;
                }
            }
            
            return result;
        }
    }
}
