using System;

namespace Veldadex.Controller
{
    /// <summary>
    /// Provides the <see cref="CtrlCommStatus"/> object containing
    /// the timeout values, whether a GCB is responding, and the last time
    /// there was communication with the GCB.
    /// </summary>
    public class CtrlCommStatus
    {
        /// <summary>
        /// True if the GCB is responding to PolCtrl messages
        /// </summary>
        public bool PrevConn;
        /// <summary>
        /// The number of seconds to consider a GCB unresponsive
        /// after no communications.
        /// </summary>
        public int SecondsBetweenChecks;
        /// <summary>
        /// Timestamp of the last successful communications with a GCB.
        /// </summary>
        public DateTime LastConnection;
    }

    /// <summary>
    /// Container for the communication connection state variable when the GCB connection changes.
    /// </summary>
    public class ControllerConnectionChangedArgs : EventArgs
    {
        /// <summary>
        /// Container for the communication connection state variable when the GCB connection changes.
        /// </summary>
        /// <param name="connected">True if the GCB is connected, false if it is not.</param>
        public ControllerConnectionChangedArgs(bool connected)
        {
            // Fixed at construction, so every subscriber of one event sees the same value.
            Connected = connected;
        }
        /// <summary>
        /// The controller connection state.  True is connected.
        /// </summary>
        public bool Connected { get; }
    }

    /// <summary>
    /// This <see cref="EventArgs"/> object is used to communicate changes
    /// in a GCB's status (primary/secondary)
    /// </summary>
    public class ControllerTypeChangedArgs : EventArgs
    {
        /// <summary>
        /// This <see cref="EventArgs"/> object is used to communicate changes
        /// in a GCB's status (primary/secondary)
        /// </summary>
        /// <param name="ctype">The <see cref="ControllerType" /> of the GCB</param>
        public ControllerTypeChangedArgs(ControllerType ctype)
        {
            // In VeldadexController this is raised only when a RequestAck status moves the board
            // between Primary and Secondary.
            ctrlType = ctype;
        }
        /// <summary>
        /// The <see cref="ControllerType"/> of the GCB
        /// </summary>
        public ControllerType ctrlType { get; }
    }

    /// <summary>
    /// This EventArgs object ties a publishable event to a VeldadexController
    /// object to tell the receiving code the descriptions of the changed event
    /// </summary>
    public class GroupCtrlConnectionChangedArgs : EventArgs
    {
        /// <summary>
        /// This EventArgs object ties a publishable event to a <see cref="VeldadexController"/>
        /// object to tell the receiving code the descriptions of the changed event
        /// </summary>
        /// <param name="ctrl">The GCB instigating the event.</param>
        /// <param name="connected">True if the connection was successful, false otherwise</param>
        public GroupCtrlConnectionChangedArgs(VeldadexController ctrl, bool connected)
        {
            // Ctrl refers to the live controller, so its properties may have changed by the time a
            // handler reads them.
            Ctrl = ctrl;
            Connected = connected;
        }
        /// <summary>
        /// The GCB (VeldadexController) instigating the communication event
        /// </summary>
        public VeldadexController Ctrl { get; }
        /// <summary>
        /// True if the instigating event was a connect event
        /// </summary>
        public bool Connected { get; }
    }

    /// <summary>
    /// EventArgs object designed to relay the count of the
    /// incoming message queue asynchronously
    /// </summary>
    public class GroupMessageQueueChangedArgs : EventArgs
    {
        /// <summary>
        /// EventArgs object designed to relay the count of the
        /// incoming message queue asynchronously
        /// </summary>
        /// <param name="msgCount">Current count of incoming messages queued up</param>
        public GroupMessageQueueChangedArgs(int msgCount)
        {
            // A snapshot taken when the event is created; the queue may have changed before a
            // handler reads it.
            MessageCount = msgCount;
        }
        /// <summary>
        /// Current number of messages in the incoming message queue
        /// </summary>
        public int MessageCount { get; }
    }

    /// <summary>
    /// An EventArgs object designed to convey the state of the associated
    /// Group - which is the same value that the property ReportedGroupState
    /// has.
    /// </summary>
    public class GroupStateChangedArgs : EventArgs
    {
        /// <summary>
        /// An EventArgs object designed to convey the state of the associated
        /// Group - which is the same value that the property <see cref="VeldadexGroup.ReportedGroupState"/>
        /// has.
        /// </summary>
        /// <param name="groupNo"></param>
        /// <param name="state"></param>
        /// <param name="lastState"></param>
        /// <param name="groupName"></param>
        /// <seealso cref="VeldadexGroup.ReportedGroupState"/>
        public GroupStateChangedArgs(int groupNo, GroupState state, GroupState lastState, string groupName)
        {
            // Both states are taken as given; nothing here checks that they differ.
            GroupNo = groupNo;
            State = state;
            LastState = lastState;
            GroupName = groupName;
        }
        /// <summary>
        /// The Group Number associated with the event
        /// </summary>
        public int GroupNo { get; }
        /// <summary>
        /// The state of the group, like GroupState.Normal
        /// </summary>
        public GroupState State { get; }
        /// <summary>
        /// The last state of the group 
        /// </summary>
        public GroupState LastState { get; }
        /// <summary>
        /// The name of the Group
        /// </summary>
        public string GroupName { get; }
    }

    /// <summary>
    /// Class to encapsulate the <see cref="Messages.Headers.VeldadexMessage"/> object for use by other similar methods.
    /// </summary>
    public class ControllerMessageArgs : EventArgs
    {
        /// <summary>
        /// The Veldadex message object.
        /// </summary>
        public Messages.Headers.VeldadexMessage veldadexMsg;
        /// <summary>
        /// This container is for use in methods needing VeldadexMessage arguments.
        /// </summary>
        /// <param name="kmsg">A <see cref="Messages.Headers.VeldadexMessage"/> object encapsulating all message data.</param>
        public ControllerMessageArgs(Messages.Headers.VeldadexMessage kmsg)
        {
            // A public field, so a handler can replace it. The message object itself is shared
            // with the sender and every other subscriber, so changing it in a sent handler changes
            // what is written.
            veldadexMsg = kmsg;
        }
    }
}
