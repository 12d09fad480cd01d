/*
 * Builds host event records from controller messages and writes them as XML. The message
 * constructor picks an event index, floor and DOP address, description and user fields by the
 * message's data type, on top of the defaults from the parameterless constructor. AsXml writes one
 * DNAEvent element per call and can append it to a document shared across calls. DopClosedSides
 * turns a side bit mask into the short codes used in the DOP-closed description.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Veldadex.Messages.Data;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;
using Veldadex.Messages.Headers;

namespace Veldadex.Integration
{
    public class DnaEvent
    {
        /// <summary>
        /// Defaults every event starts with: Id "0", Source 12, SourceName "VELDADEX" and the local
        /// current time; the message constructor chains here first.
        /// </summary>
        public DnaEvent()
        {
            Id = "0";
            Source = 12;
            SourceName = "VELDADEX";
            EventTime = DateTime.Now;
        }

        /// <summary>
        /// The event for a controller message forwarded to the host: a DOP closed (KGCIF system
        /// state) or a your-transportation answer to a destination call (RCGIF DOP call). The user
        /// id and card number come from the message's 128-bit user id.
        /// </summary>
        public DnaEvent(VeldadexMessage msg) : this()
        {
            HardwareDescription = msg.AppMessageTypeName();
            // Any other data type leaves only HardwareDescription set; EventIndex stays 0, and
            // Address, Description and the user fields keep their defaults.
            switch (msg.DataMsg)
            {
                case DopClosed closed:
                    EventIndex = 1909;
                    Address = $"F{closed.DopFloorId}.D{closed.DopId}";
                    // PackedAddress comes from the same floor and DOP ids as the text Address,
                    // with 0 as the first argument.
                    PackedAddress = Util.MakeDopKey(0, closed.DopFloorId, closed.DopId);
                    Description = $"DOP Closed: Dest Floor {closed.DestinationFloor} ({DopClosedSides(closed.Sides)})";
                    UserId = closed.UserId.DNAUserId();
                    CardNumber = closed.UserId.CardNumber();
                    break;
                case YourTransportation transport:
                    EventIndex = 1910;
                    Address = $"F{transport.SourceFloor}.D{transport.TerminalId}";
                    PackedAddress = Util.MakeDopKey(0, transport.SourceFloor, transport.TerminalId);
                    Description = $"Destination Call: Floor {transport.SourceFloor} to {transport.DestFloor}, Elevator {transport.ServingElevatorId}, Estimate {transport.EstimatedTime}";
                    UserId = transport.UserId.DNAUserId();
                    CardNumber = transport.UserId.CardNumber();
                    break;
            }
        }

        public string Id { get; set; }
        public int Source { get; set; }
        public string SourceName { get; set; }
        public DateTime EventTime { get; set; }
        public string Address { get; set; }
        public string Description { get; set; }
        public int EventIndex { get; set; }
        public string HardwareDescription { get; set; }
        public uint CameraId { get; set; }
        public int HostMacro { get; set; }
        public uint PackedAddress { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public int UserId { get; set; }
        public long CardNumber { get; set; }

        /// <summary>
        /// With no document passed, a new one is created with a DNAEvents root. When a document is
        /// passed, the event is appended under its existing root element, so several events can be
        /// gathered in one document by passing it to each call.
        /// </summary>
        public string AsXml(XmlDocument doc = null)
        {
            XmlNode rootNode;
            if (doc == null)
            {
                doc = new XmlDocument();
                rootNode = doc.CreateElement("DNAEvents");
                doc.AppendChild(rootNode);
            } else
                rootNode = doc.DocumentElement;

            var eventNode = doc.CreateElement("DNAEvent");
            rootNode.AppendChild(eventNode);

            XmlUtil.AddSubElement(doc, eventNode, "ID", Id);
            XmlUtil.AddSubElement(doc, eventNode, "EventIndex", EventIndex);
            XmlUtil.AddSubElement(doc, eventNode, "Source", Source);
            XmlUtil.AddSubElement(doc, eventNode, "EventTime", EventTime);
            XmlUtil.AddSubElement(doc, eventNode, "Address", Address);
            XmlUtil.AddSubElement(doc, eventNode, "EventDescription", Description);
            XmlUtil.AddSubElement(doc, eventNode, "HardwareDescription", HardwareDescription);
            XmlUtil.AddSubElement(doc, eventNode, "HostMacro", HostMacro);
            XmlUtil.AddSubElement(doc, eventNode, "CameraID", CameraId);
            XmlUtil.AddSubElement(doc, eventNode, "Packed", PackedAddress);
            XmlUtil.AddSubElement(doc, eventNode, "LastName", LastName);
            XmlUtil.AddSubElement(doc, eventNode, "FirstName", FirstName);
            XmlUtil.AddSubElement(doc, eventNode, "UserID", UserId);
            XmlUtil.AddSubElement(doc, eventNode, "CardNumber", CardNumber);

            // Returns the whole document's XML, so with a shared document it includes every event
            // appended so far, not just this one.
            return doc.OuterXml;
        }

        /// <summary>
        /// Checks each flag against the mask in a fixed order (DF, DR, DU, SF, SR, SU), and a flag
        /// counts only when all of its bits are set. For example, a mask with DstFront and SrcRear
        /// set gives "DF,SR", and a mask with no known flags gives an empty string, so the
        /// description ends in "()".
        /// </summary>
        internal string DopClosedSides(byte sides)
        {
            var words = new List<string>();
            if ((sides & (byte)DopSides.DstFront) == (byte)DopSides.DstFront)
                words.Add("DF");
            if ((sides & (byte)DopSides.DstRear) == (byte)DopSides.DstRear)
                words.Add("DR");
            if ((sides & (byte)DopSides.DstUndefined) == (byte)DopSides.DstUndefined)
                words.Add("DU");

            if ((sides & (byte)DopSides.SrcFront) == (byte)DopSides.SrcFront)
                words.Add("SF");
            if ((sides & (byte)DopSides.SrcRear) == (byte)DopSides.SrcRear)
                words.Add("SR");

            if ((sides & (byte)DopSides.SrcUndefined) == (byte)DopSides.SrcUndefined)
                words.Add("SU");

            var txt = new StringBuilder();

            // A comma goes after every code except the last, so there is no trailing separator.
            for (var i = 0; i < words.Count; i++)
            {
                txt.Append(words[i]);
                if (i < words.Count - 1)
                    txt.Append(",");
            }

            return txt.ToString();
        }
    }
}
