/*
 * Tracks one message from queueing to response, recording when it was queued and sent, along with
 * its type and timestamp, and holding primary and secondary response codes that start as
 * NotApplicable.
 */
using System;
using Veldadex.Messages;
using Veldadex.Messages.Headers;
using Veldadex.Messages.Enums;

namespace Veldadex.Controller
{
    public class PendingMessage
    {
        public DateTime QueuedTime;
        public DateTime TransmitTime;
        public AppMsgType MsgType { get; }
        public DateTime MsgTimeStamp { get; }

        public ResponseCode PrimaryResponse { get; set; }
        public ResponseCode SecondaryResponse { get; set; }

        /// <summary>
        /// Gives elapsed milliseconds since queueing, and the uint cast drops fractions, so 1500.7
        /// ms becomes 1500.
        /// </summary>
        public uint QueuedMs => (uint)(DateTime.Now - QueuedTime).TotalMilliseconds;
        public uint XmitMs => (uint)(DateTime.Now - TransmitTime).TotalMilliseconds;
        /// <summary>
        /// Restarts the XmitMs clock; until it is called, XmitMs counts from construction.
        /// </summary>
        public void SetTransmitTime()
        {
            TransmitTime = DateTime.Now;
        }
        public PendingMessage(VeldadexMessage msg )
        {
            QueuedTime = DateTime.Now;
            TransmitTime = DateTime.Now;
            MsgType = msg.AppMessageType();
            MsgTimeStamp = msg.TimeStamp();
            PrimaryResponse = ResponseCode.NotApplicable;
            SecondaryResponse = ResponseCode.NotApplicable;
        }
    }
}
