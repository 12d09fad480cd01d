/*
 * Manages one controller group: a primary and up to four backup links on the main channel, plus
 * optional Rcgif links on separate ports, all built from a group record in the constructor.
 * StartCommunicating connects the links and starts the heartbeat and polling loops, and
 * StopCommunicating sends disconnects and cancels them. Outbound messages take ids from a
 * per-channel counter and, unless unreliable, are held in a pending dictionary until
 * StatusResponse replies from the primary and backup sides settle them. Controller events come
 * back through private handlers, which update that dictionary and the group state before passing
 * the events on to subscribers. The main and Rcgif channels each keep their own lock, counter,
 * pending dictionary and last state.
 */
using Veldadex.Messages.Data;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Headers;
using PrilaRio.Data;
using SmartInspectLogging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Veldadex.Controller
{
    public class VeldadexGroup
    {
        #region GlobalParameters
        /// <summary>
        /// These settings are static, so a change applies to every group at once.
        /// ShowOnlineForPrimaryOnly lets State report Online when only controller 0 is connected.
        /// </summary>
        public static bool ShowOnlineForPrimaryOnly { get; set; } = false;
        public static bool HeartBeatWarnings { get; set; } = true;
        public static bool AutoHeartBeat { get; set; } = true;
        public static bool AllowDopEmptyFloors { get; set; } = false;

        /// <summary>
        /// Period of both heartbeat loops in milliseconds; 6000 means one heartbeat every six
        /// seconds per channel. It is read again on each pass, so a change takes effect after the
        /// current delay.
        /// </summary>
        public static int HeartBeatFreqMs { get; set; } = 6000;
        /// <summary>
        /// Seconds of heartbeat silence before the polling loops log a warning; checked only when
        /// IgnoreHeartBeats is false.
        /// </summary>
        public static int KgcHeartBeatSeconds { get; set; } = 8;
        /// <summary>
        /// Seconds of silence after which the polling loops queue a HeartBeatMissed disconnect on
        /// that link. With the defaults, a link silent for 10 s gets only a warning, and one silent
        /// for 17 s also gets a disconnect.
        /// </summary>
        public static int KgcHeartBeatDisconnectSeconds { get; set; } = 16;
        public static int CallTypeOffset { get; set; } = 20;
        /// <summary>
        /// Defaults to true, so the heartbeat timeout checks in both polling loops are skipped
        /// until this is cleared.
        /// </summary>
        public static bool IgnoreHeartBeats { get; set; } = true;
        #endregion

        /// <summary>
        /// Public delegate fields that pass on controller events. Received and sent messages and
        /// type changes keep the controller as sender, while connection, queue and state changes
        /// use the group itself as sender.
        /// </summary>
        public EventHandler<ControllerMessageArgs> CtrlMessageReceivedHandler;
        public EventHandler<ControllerMessageArgs> CtrlMessageSentHandler;
        public EventHandler<GroupCtrlConnectionChangedArgs> GrpCtrlConnectionChangedHandler;
        public EventHandler<GroupMessageQueueChangedArgs> GrpMessageQueueChangedHandler;
        public EventHandler<GroupStateChangedArgs> GrpStateChangeHandler;
        public EventHandler<ControllerTypeChangedArgs> CtrlTypeChangedHandler;
        /// <summary>
        /// Set in the constructor when any Rcgif port is configured. StopCommunicating uses it to
        /// decide whether to send an Rcgif disconnect, wait for the Rcgif links and cancel them.
        /// </summary>
        private readonly bool _usingRcgif;

        /// <summary>
        /// Handles to the loops started by StartCommunicating; a heartbeat handle is not assigned
        /// when no link of its channel connected at start.
        /// </summary>
        public Task HeartBeatTask { get; set; }
        public Task RcgifHeartBeatTask { get; set; }
        
        public Task CheckCommTask { get; set; }
        public Task RcgifCheckCommTask { get; set; }

        public uint GroupNo { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Main-channel links. ControllerNo 0 is the primary and 1 to 4 are the backup slots, and
        /// State relies on that numbering.
        /// </summary>
        protected List<VeldadexController> Controllers = new List<VeldadexController>();
        
        /// <summary>
        /// Rcgif links, numbered by the slot their address came from, the same way as Controllers.
        /// </summary>
        protected List<VeldadexController> RcgifControllers = new List<VeldadexController>();

        //MessageID keeps track of the next message ID for Outbound Messages.
        readonly ConcurrentDictionary<uint, PendingMessage> _msgResponse = new ConcurrentDictionary<uint, PendingMessage>();
        /// <summary>
        /// Serializes main id generation together with the check-then-add and check-then-remove
        /// steps on _msgResponse.
        /// </summary>
        readonly object _msgQueueLock = new object();
        /// <summary>
        /// Starts at 1 because TransmitMsg does not track a message whose id is 0, and the receive
        /// handlers do not match it.
        /// </summary>
        uint _nextMessageId = 1;
        /// <summary>
        /// Last state computed by GroupControllerConnectionChanged, compared on the next connection
        /// change to detect entering or leaving Online.
        /// </summary>
        GroupState _lastGrpState = GroupState.Unknown;
        
        /// <summary>
        /// Rcgif counterparts of the main pending dictionary, lock, counter and state, so Rcgif ids
        /// and replies are kept apart from the main channel's.
        /// </summary>
        readonly ConcurrentDictionary<uint, PendingMessage> _msgRespRcgif = new ConcurrentDictionary<uint, PendingMessage>();
        readonly object _msgQueueLockRcgif = new object();
        uint _nextMessageIdRcgif = 1;
        GroupState _lastGrpStateRcgif = GroupState.Unknown;

        /// <summary>
        /// _cts is handed to every controller at construction and also gates TransmitMsg and
        /// TransmitRcgifMsg. _heartBeatCts stops the heartbeat loops and _checkComCts stops the
        /// main polling loop, so StopCommunicating can end those before the controllers themselves.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private CancellationTokenSource _heartBeatCts = new CancellationTokenSource();

        private CancellationTokenSource _checkComCts = new CancellationTokenSource();

        /// <summary>
        /// Builds the links from the record. The primary address gives controller 0 on PortPrimary
        /// and, when RcgifPortPrimary is positive, an Rcgif link on the same address. Links are
        /// only created here; StartCommunicating connects them.
        /// </summary>
        public VeldadexGroup(Veldadex_Groups grpRecord)
        {
            GroupNo = (uint)grpRecord.Id;
            Name = grpRecord.Description;

            // Slot number. It is 0 for the primary and is incremented once per backup slot whether
            // or not the slot is filled. For example, if only IPBackup3 is set, its link is
            // controller 3.
            int controllerNo = 0;
            if (IPAddress.TryParse(grpRecord.IPPrimary, out var primaryAddress))
            {
                var ep = new IPEndPoint(primaryAddress, grpRecord.PortPrimary);
                Controllers.Add(InitializeController(controllerNo, GroupNo, ep, ControllerType.Primary, _cts.Token));
                if (grpRecord.RcgifPortPrimary > 0)
                {
                    ep = new IPEndPoint(primaryAddress, grpRecord.RcgifPortPrimary);
                    RcgifControllers.Add(InitializeRcgifController(controllerNo, GroupNo, ep, ControllerType.Primary, _cts.Token));
                    _usingRcgif = true;
                }
            }
            else
            {
                // An unparsable primary address leaves no controller 0, yet construction carries
                // on with the backups, so State can then only report BackupOnly or OffLine.
                SiLogger.LogWarning("Group {0} has an invalid primary IP Address ({1}) and will not be created.", GroupNo, grpRecord.IPPrimary);
            }

            // The four backup slots in order; each may carry a main port, an Rcgif port, both or
            // neither.
            List<ControllerIpInfo> secondary = new List<ControllerIpInfo>()
            {
                new ControllerIpInfo{IPAddress = grpRecord.IPBackup, Port = grpRecord.PortBackup, RcgifPort = grpRecord.RcgifPortBackup},
                new ControllerIpInfo{IPAddress = grpRecord.IPBackup2, Port = grpRecord.PortBackup2, RcgifPort = grpRecord.RcgifPortBackup2},
                new ControllerIpInfo{IPAddress = grpRecord.IPBackup3, Port = grpRecord.PortBackup3, RcgifPort = grpRecord.RcgifPortBackup3},
                new ControllerIpInfo{IPAddress = grpRecord.IPBackup4, Port = grpRecord.PortBackup4, RcgifPort = grpRecord.RcgifPortBackup4},
            };
            
            foreach (var item in secondary)
            {
                controllerNo++;
                // An empty address is skipped silently, while a non-empty one that fails to parse
                // is logged.
                if (!string.IsNullOrEmpty(item.IPAddress))
                {
                    if (IPAddress.TryParse(item.IPAddress, out var backupAddress))
                    {
                        // A zero port means that channel is not configured for this slot; the main
                        // and Rcgif ports are checked independently.
                        if (item.Port != 0)
                        {
                            var ep = new IPEndPoint(backupAddress, item.Port);
                            Controllers.Add(InitializeController(controllerNo, GroupNo, ep, ControllerType.Backup, _cts.Token));
                        }
                        if (item.RcgifPort != 0)
                        {
                            var ep = new IPEndPoint(backupAddress, item.RcgifPort);
                            Log($"Rcgif - Connecting to {ep}");
                            RcgifControllers.Add(InitializeRcgifController(controllerNo, GroupNo, ep, ControllerType.Primary, _cts.Token));
                            _usingRcgif = true;
                        }
                    }
                    else
                    {
                        SiLogger.LogWarning("Group {0} has an invalid backup IP Address ({1}) and will not be created.", GroupNo, item.IPAddress);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a main-channel link and wires its four events to the main handlers, so its
        /// replies land in _msgResponse and its connection changes drive State.
        /// </summary>
        private VeldadexController InitializeController(int IdNo, uint groupNo, IPEndPoint endPoint, ControllerType ctype, CancellationToken cToken)
        {
            VeldadexController ctrl = new VeldadexController( IdNo, groupNo, ctype, endPoint, VeldadexAppId.KGCFloorTerminalCom, cToken);
            ctrl.CtrlMsgSentHandler += ControllerMessageSent;
            ctrl.CtrlMsgReceivedHandler += ControllerMessageReceived;
            ctrl.CtrlConnectionChangeHandler += GroupControllerConnectionChanged;
            ctrl.CtrlTypeChangedHandler += ControllerTypeChanged;

            return ctrl;
        }
        /// <summary>
        /// Same as InitializeController but with the Rcgif application id. Received messages,
        /// connection changes and type changes go to the Rcgif handlers, while sent messages share
        /// ControllerMessageSent.
        /// </summary>
        private VeldadexController InitializeRcgifController(int IdNo, uint groupNo, IPEndPoint endPoint, ControllerType ctype, CancellationToken cToken)
        {
            VeldadexController ctrl = new VeldadexController(IdNo, groupNo, ctype, endPoint, VeldadexAppId.ControllerGroupInterfaceCom, cToken);
            ctrl.CtrlMsgSentHandler += ControllerMessageSent;
            ctrl.CtrlMsgReceivedHandler += RcgifMessageReceived;
            ctrl.CtrlConnectionChangeHandler += GroupRcgifControllerConnectionChanged;
            ctrl.CtrlTypeChangedHandler += RcgifControllerTypeChanged;

            return ctrl;
        }

        /// <summary>
        /// Short prefix for group log lines, for example "7:G" for group 7.
        /// </summary>
        public string LogPrefix
        {
            get { return $"{GroupNo}:G"; }
        }

        #region Communications Status Event handlers
        /// <summary>
        /// Runs when a main link reports a new role; it logs the change and forwards the controller
        /// and arguments unchanged.
        /// </summary>
        private void ControllerTypeChanged(object sender, ControllerTypeChangedArgs args)
        {
            var ctrl = (VeldadexController)sender;
            var ctrlType = args.ctrlType == ControllerType.Primary ? "Primary" : "Backup";
            Log($"{ctrl.LogPrefix} - Controller {ctrl.IPAddress}:{ctrl.IPPort} switched to {ctrlType}", LogType.LogWarning);
            CtrlTypeChangedHandler?.Invoke(sender, args);  //Notify subscribers that controller types have changed (updates an event array.
        }
        /// <summary>
        /// Only logs; Rcgif role changes are not forwarded to CtrlTypeChangedHandler.
        /// </summary>
        private void RcgifControllerTypeChanged(object sender, ControllerTypeChangedArgs args)
        {
            var ctrl = (VeldadexController)sender;
            var ctrlType = args.ctrlType == ControllerType.Primary ? "Primary" : "Backup";
            Log($"{ctrl.LogPrefix} - Rcgif Controller {ctrl.IPAddress}:{ctrl.IPPort} switched to {ctrlType}", LogType.LogWarning);
        }




        /// <summary>
        /// Settles pending replies, then forwards every received message, matched or not, to
        /// CtrlMessageReceivedHandler. A reply's ResponseId is the key into _msgResponse, and its
        /// status is stored on the side of the controller that sent it. Example: id 42 is queued
        /// with the primary and one backup connected. The primary's reply sets PrimaryResponse, and
        /// the entry stays while SecondaryResponse is ResponsePending. The backup's reply then
        /// removes it and raises the queue-changed event with the new count.
        /// </summary>
        private void ControllerMessageReceived(object sender, ControllerMessageArgs args)
        {
            VeldadexController source = (VeldadexController)sender;
            VeldadexMessage msg = args.veldadexMsg;
            uint msgId = msg.MessageId();
            
            if (msgId > 0)  //Check for response to an outstanding command, and update pending message queue
            {
                // Only StatusResponse replies are matched against the pending queue. All other
                // messages skip the queue and go straight to subscribers.
                if (msg.AppMessageType() == AppMsgType.StatusResponse)
                {
                    // The lock makes the ContainsKey check, the read and the TryRemove one step
                    // relative to TransmitMsg adding entries on another thread.
                    lock (_msgQueueLock)
                    {
                        // The role is read when the reply arrives, so a link that switched roles
                        // after the send fills the side of its current role.
                        ControllerType cType = source?.CtrlType ?? ControllerType.Primary;
                        Log($"{source.LogPrefix} - Status Received: Response Id:{msg.ResponseId}, Msg Id:{msgId}, Status: {msg.StatusCode()} Thread: {Thread.CurrentThread.ManagedThreadId}");
                        if (_msgResponse.ContainsKey(msg.ResponseId))
                        {
                            PendingMessage response = _msgResponse[msg.ResponseId];
                            Log($"{source.LogPrefix} - Matching Message found ({msg.ResponseId}): {response.MsgType}. Elapsed time {response.XmitMs}ms");
                            //Update the status of the pending message based on response from controller.
                            if (cType == ControllerType.Primary)
                            {
                                response.PrimaryResponse = msg.StatusCode();
                            }
                            else
                            {
                                response.SecondaryResponse = msg.StatusCode();
                            }

                            // The pending entry is removed once the reply from the other
                            // controller type is no longer ResponsePending, or no controller of
                            // that type is connected to send one. So if the primary answers first,
                            // the entry stays queued until a connected backup replies, and the
                            // reverse also holds.
                            if ((cType == ControllerType.Backup && response.PrimaryResponse != StatusCodes.ResponsePending) || 
                                (cType == ControllerType.Primary && response.SecondaryResponse != StatusCodes.ResponsePending) ||
                                !Controllers.Any(c => c.CtrlType != cType && c.Connected()))
                            {
                                // The removal runs under the same lock, so the count passed to
                                // subscribers matches the dictionary after this reply.
                                if (_msgResponse.TryRemove(msg.ResponseId, out PendingMessage pm))
                                {
                                    GrpMessageQueueChangedHandler?.Invoke(this, new GroupMessageQueueChangedArgs(_msgResponse.Count));
                                    Log($"{source.LogPrefix} - Removed message: {msg.ResponseId} of type {pm.MsgType}, total elapsed time {pm.QueuedMs}");
                                }
                                else
                                {
                                    Log($"{source.LogPrefix} - Error removing pending message from queue: {msg.ResponseId}", LogType.LogError);
                                }
                            }
                        }
                        else
                        {
                            // A StatusResponse whose ResponseId is not pending, such as a second
                            // reply after the entry was removed, is only logged and is still
                            // forwarded below.
                            Log($"{source.LogPrefix} - Received response {msg.ResponseId} that wasn't queued for message type: {msg.AppMessageType()}", LogType.LogWarning);
                        }
                    }
                }
            }

            CtrlMessageReceivedHandler?.Invoke(sender, args);  //Message was already parsed and should be placed in an event queue.
        }
        /// <summary>
        /// Mirrors ControllerMessageReceived for the Rcgif channel, using _msgRespRcgif and its
        /// lock and checking the other side's connectivity among RcgifControllers. Received
        /// messages go to the same CtrlMessageReceivedHandler as the main channel, so subscribers
        /// see both streams through one handler.
        /// </summary>
        private void RcgifMessageReceived(object sender, ControllerMessageArgs args)
        {
            VeldadexController source = (VeldadexController)sender;
            VeldadexMessage msg = args.veldadexMsg;
            uint msgId = msg.MessageId();

            if (msgId > 0)  //Check for response to an outstanding command, and update pending message queue
            {
                // Only StatusResponse replies are matched against the Rcgif pending queue, which
                // is kept apart from the main queue.
                if (msg.AppMessageType() == AppMsgType.StatusResponse)
                {
                    lock (_msgQueueLockRcgif)
                    {
                        ControllerType cType = source?.CtrlType ?? ControllerType.Primary;
                        Log($"{source.LogPrefix} - Rcgif Status Received: Response Id:{msg.ResponseId}, Msg Id:{msgId}, Status: {msg.StatusCode()} Thread: {Thread.CurrentThread.ManagedThreadId}");
                        if (_msgRespRcgif.ContainsKey(msg.ResponseId))
                        {
                            PendingMessage response = _msgRespRcgif[msg.ResponseId];
                            Log($"{source.LogPrefix} - Matching Message found ({msg.ResponseId}): {response.MsgType}. Elapsed time {response.XmitMs}ms");
                            //Update the status of the pending message based on response from controller.
                            if (cType == ControllerType.Primary)
                            {
                                response.PrimaryResponse = msg.StatusCode();
                            }
                            else
                            {
                                response.SecondaryResponse = msg.StatusCode();
                            }

                            // The Rcgif entry is dropped once both the primary and a backup side
                            // have answered, or the other side has no connected link.
                            if ((cType == ControllerType.Backup && response.PrimaryResponse != StatusCodes.ResponsePending) ||
                                (cType == ControllerType.Primary && response.SecondaryResponse != StatusCodes.ResponsePending) ||
                                !RcgifControllers.Any(c => c.CtrlType != cType && c.Connected()))
                            {
                                if (_msgRespRcgif.TryRemove(msg.ResponseId, out PendingMessage pm))
                                {
                                    // The queue-changed event carries the Rcgif dictionary count
                                    // through the same handler that reports the main queue count.
                                    GrpMessageQueueChangedHandler?.Invoke(this, new GroupMessageQueueChangedArgs(_msgRespRcgif.Count));
                                    Log($"{source.LogPrefix} - Removed Rcgif message: {msg.ResponseId} of type {pm.MsgType}, total elapsed time {pm.QueuedMs}");
                                }
                                else
                                {
                                    Log($"{source.LogPrefix} - Error removing pending Rcgif message from queue: {msg.ResponseId}", LogType.LogError);
                                }
                            }
                        }
                        else
                        {
                            Log($"{source.LogPrefix} - Received response {msg.ResponseId} that wasn't queued for message type: {msg.AppMessageType()}", LogType.LogWarning);
                        }
                    }
                }
            }

            CtrlMessageReceivedHandler?.Invoke(sender, args);  //Message was already parsed and should be placed in an event queue.
        }

        /// <summary>
        /// Sent messages from both channels pass through here unchanged.
        /// </summary>
        private void ControllerMessageSent(object sender, ControllerMessageArgs args)
        {
            CtrlMessageSentHandler?.Invoke(sender, args);   //Message was already transmitted.
        }
        /// <summary>
        /// Reports every main link change to subscribers, then recomputes State and raises
        /// GrpStateChangeHandler only when the group enters or leaves Online. Example: PrimaryOnly
        /// to OffLine updates _lastGrpState but raises nothing, while Online to BackupOnly raises
        /// an event with BackupOnly as the new state.
        /// </summary>
        private void GroupControllerConnectionChanged(object sender, ControllerConnectionChangedArgs args)
        {
            VeldadexController s = (VeldadexController)sender;
            Log($"{s.LogPrefix} - Connection Changed({args.Connected})");
            GrpCtrlConnectionChangedHandler?.Invoke(this, new GroupCtrlConnectionChangedArgs(s, args.Connected));

            //Check if we have a different group status
            var grpState = State();
            if (_lastGrpState != grpState)
            {
                //Group changed state
                if (grpState == GroupState.Online || _lastGrpState == GroupState.Online)
                {
                    // State() is evaluated again here, so the new state reported is read at this
                    // moment rather than reusing grpState.
                    GrpStateChangeHandler?.Invoke(this, new GroupStateChangedArgs((int)GroupNo, State(), _lastGrpState, Name));
                }
            }
            // Updated on every call, even when no event was raised, so the next comparison starts
            // from the latest state.
            _lastGrpState = grpState;
        }
        /// <summary>
        /// Only logs and records RcgifState; no subscriber event is raised for Rcgif links.
        /// </summary>
        private void GroupRcgifControllerConnectionChanged(object sender, ControllerConnectionChangedArgs args)
        {
            VeldadexController s = (VeldadexController)sender;
            Log($"{s.LogPrefix} - Rcgif Connection Changed({args.Connected})");

            _lastGrpStateRcgif = RcgifState();
        }

        #endregion

        /// <summary>
        /// Connects every main link and then every Rcgif link, awaiting each one in turn, then
        /// starts the background loops. Returns true only when every main link connected. Rcgif
        /// results do not affect it, and an empty Controllers list gives true because 0 equals 0.
        /// </summary>
        public async Task<bool> StartCommunicating()
        {
            //Reset the CancellationTokens, which a previous StopCommunicating cancelled
            _cts = new CancellationTokenSource();
            _heartBeatCts = new CancellationTokenSource();
            _checkComCts = new CancellationTokenSource();

            int connectCount = 0;
            int rcgifConnectCount = 0;

            foreach (var item in Controllers)
            {
                if (await item.ConnectAsync())
                {
                    connectCount++;
                }
            }

            foreach (var item in RcgifControllers)
            {
                if (await item.ConnectAsync())
                {
                    rcgifConnectCount++;
                }
            }

            // Heartbeats start only when at least one main link is up. The polling loop starts
            // regardless, because it is the part that retries links that failed here.
            if (connectCount > 0)
            {
                HeartBeatTask = Task.Run(SendHeartBeat);
            }

            // LongRunning hints that the blocking poll, which sleeps its thread between passes,
            // should get a dedicated thread instead of a pool thread.
            CheckCommTask = Task.Factory.StartNew(() => { CheckCommunicationStatus(); }, TaskCreationOptions.LongRunning);

            if (rcgifConnectCount > 0)
            {
                RcgifHeartBeatTask = Task.Run(SendRcgifHeartBeat);
            }

            // The Rcgif polling loop starts even when there are no Rcgif links; it then just
            // sleeps in one-second passes until _cts is cancelled.
            RcgifCheckCommTask = Task.Factory.StartNew(() => { CheckRcgifCommunicationStatus(); }, TaskCreationOptions.LongRunning);

            return (connectCount == Controllers.Count);
        }

        /// <summary>
        /// Polls each main link about once a second until _checkComCts is cancelled.
        /// CheckControllerComm tracks connectivity and reconnects with back-off, and the optional
        /// heartbeat check can queue a disconnect. Per-link state lives in cState keyed by
        /// ControllerNo, and any exception ends the loop after one log line.
        /// </summary>
        public void CheckCommunicationStatus()
        {
            Dictionary<int, CtrlCommStatus> cState = new Dictionary<int, CtrlCommStatus>();
            try
            {
                foreach (var item in Controllers)
                {
                    // Seeded once at start with the current connectivity, the current time as
                    // reference and a 5 s retry interval.
                    cState[item.ControllerNo] = new CtrlCommStatus { PrevConn = item.Connected(), LastConnection = DateTime.Now, SecondsBetweenChecks = 5 };
                }

                while (!_checkComCts.Token.IsCancellationRequested)
                {
                    foreach (var item in Controllers)
                    {
                        if (cState.TryGetValue(item.ControllerNo, out var status))
                        {
                            // Checked for each link, so a cancellation during a pass stops the
                            // loop before the next link is handled.
                            if (_checkComCts.IsCancellationRequested) break;

                            CheckControllerComm(item, ref status.PrevConn, ref status.LastConnection,
                                ref status.SecondsBetweenChecks);
                            // The heartbeat check is skipped entirely while IgnoreHeartBeats is
                            // set. Otherwise it warns after KgcHeartBeatSeconds (8) and queues a
                            // disconnect after KgcHeartBeatDisconnectSeconds (16).
                            if (!IgnoreHeartBeats && item.Connected() &&
                                item.TimeSinceLastHeartBeat() > TimeSpan.FromSeconds(KgcHeartBeatSeconds))
                            {
                                if (HeartBeatWarnings)
                                {
                                    Log($"{item.LogPrefix} {item.IPAddress}:{item.IPPort} - Warning: Exceeded Heartbeat Threshold limit ({item.TimeSinceLastHeartBeat()})", LogType.LogWarning);
                                }

                                if (item.TimeSinceLastHeartBeat() >
                                    TimeSpan.FromSeconds(KgcHeartBeatDisconnectSeconds))
                                {
                                    //Haven't heard anything for many seconds, so it isn't doing Heartbeats and should be handled as a disconnect.
                                    Disconnect msgData = new Disconnect(DisconnectReason.HeartBeatMissed,
                                        VeldadexAppId.KGCFloorTerminalCom, VeldadexMessageType.KGCFloorTerminalCom);
                                    // The disconnect takes a fresh main id and is queued straight
                                    // on this link, bypassing TransmitMsg. It is therefore neither
                                    // added to the pending dictionary nor sent to other links.
                                    VeldadexMessage msg = new VeldadexMessage(msgData, NextMessageId());
                                    item.QueueMsg(msg);
                                }
                            }
                        }
                        else
                        {
                            Log($"{LogPrefix} Error checking controller status for {item.IPAddress}/{item.IPPort} - Not in dictionary",
                                LogType.LogError);
                        }
                    }

                    // Skipping the sleep after cancellation lets the loop exit without a final
                    // one-second wait.
                    if (!_checkComCts.IsCancellationRequested)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                    }
                }
            }
            catch (Exception e)
            {
                Log($"{LogPrefix} - Exception in CheckCommunications Thread: {e.Message}");
            }

            Log($"{LogPrefix} - Exiting Communications Check Thread");
        }
        /// <summary>
        /// Rcgif version of CheckCommunicationStatus. Its loop ends on _cts, which
        /// StopCommunicating cancels only after the shutdown waits, and it sleeps after every pass
        /// without a cancellation check.
        /// </summary>
        public void CheckRcgifCommunicationStatus()
        {
            Dictionary<int, CtrlCommStatus> cState = new Dictionary<int, CtrlCommStatus>();
            try
            {
                foreach (var item in RcgifControllers)
                {
                    cState[item.ControllerNo] = new CtrlCommStatus { PrevConn = item.Connected(), LastConnection = DateTime.Now, SecondsBetweenChecks = 5 };
                }

                while (!_cts.Token.IsCancellationRequested)
                {
                    foreach (var item in RcgifControllers)
                    {
                        if (cState.TryGetValue(item.ControllerNo, out var status))
                        {
                            CheckControllerComm(item, ref status.PrevConn, ref status.LastConnection,
                                ref status.SecondsBetweenChecks);
                            if (!IgnoreHeartBeats && item.Connected() &&
                                item.TimeSinceLastHeartBeat() > TimeSpan.FromSeconds(KgcHeartBeatSeconds))
                            {
                                if (HeartBeatWarnings)
                                {
                                    Log($"{item.LogPrefix} - Warning: Rcgif Exceeded Heartbeat Threshold limit.", LogType.LogWarning);
                                }

                                if (item.TimeSinceLastHeartBeat() >
                                    TimeSpan.FromSeconds(KgcHeartBeatDisconnectSeconds))
                                {
                                    //Haven't heard anything for many seconds, so it isn't doing Heartbeats and should be handled as a disconnect.
                                    Disconnect msgData = new Disconnect(DisconnectReason.HeartBeatMissed,
                                        VeldadexAppId.ControllerGroupInterfaceCom, VeldadexMessageType.ControllerGroupInterfaceCom);
                                    // Uses the Rcgif id counter and queues the disconnect only on
                                    // this Rcgif link.
                                    VeldadexMessage msg = new VeldadexMessage(msgData, NextRcgifMessageId());
                                    item.QueueMsg(msg);
                                }
                            }
                        }
                        else
                        {
                            Log($"{LogPrefix} Error checking controller status for Rcgif {item.IPAddress}/{item.IPPort} - Not in dictionary",
                                LogType.LogError);
                        }
                    }

                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }
            }
            catch (Exception e)
            {
                Log($"{LogPrefix} - Exception in Rcgif CheckCommunications Thread: {e.Message}");
            }

            Log($"{LogPrefix} - Exiting Rcgif Communications Check Thread");
        }

        /// <summary>
        /// Called once per link per poll pass, with the caller's state passed by ref so it carries
        /// over between passes. A drop from connected to disconnected restarts the retry timer at 5
        /// s. While the link is disconnected, a reconnect is tried once the interval has elapsed,
        /// and each failure doubles the interval. Example: 5 fails to 10, 10 to 20, and 20 to 40,
        /// which exceeds 20 and resets to 5, so retries come after 5, 10, 20, 5 and so on seconds.
        /// </summary>
        public void CheckControllerComm(VeldadexController ctrl, ref bool previousState, ref DateTime lastConnectionCheck, ref int secondsBetweenChecks)
        {
            //Check if the communications to a controller has changed state.
            if (previousState != ctrl.Connected())  
            {
                //We have a new connectivity state
                if (previousState == true)
                {
                    //We just lost connectivity, so reset the reconnect duration.
                    lastConnectionCheck = DateTime.Now;
                    secondsBetweenChecks = 5;  //Reset duration between checks.
                    Log($"{ctrl.LogPrefix} - Resetting COM Check duration");
                }
                // Connected() is read again rather than negating the old value, so the stored
                // state is what the link reports now.
                previousState = ctrl.Connected();
            }

            //Check controller communications
            if (previousState == false)  //Controller Disconnected
            {
                if (DateTime.Now > lastConnectionCheck + TimeSpan.FromSeconds(secondsBetweenChecks))
                {
                    Log($"{ctrl.LogPrefix} - Exceeded threshold - Attempting connection to controller - {secondsBetweenChecks}s", LogType.LogWarning);
                    // A successful Connect leaves the interval and timer unchanged; on the next
                    // pass the link shows as connected and previousState becomes true.
                    if (ctrl.Connect() == false)
                    {
                        //Failed to connect, so up the seconds between attempts
                        secondsBetweenChecks = secondsBetweenChecks * 2;
                        if (secondsBetweenChecks > 20)
                        {
                            secondsBetweenChecks = 5;  //Reset before trying again.
                        }
                        lastConnectionCheck = DateTime.Now;
                    }
                }
            }
        }

        //Group State
        public GroupState State()
        {
            //Check primary and secondary controller status to determine group status.
            bool primaryCom = false;
            bool secondaryCom = false;
            // Every path below replaces Unknown, so it is never returned.
            GroupState grpState = GroupState.Unknown;

            // Controller 0 decides primary connectivity, and any other connected link counts as
            // backup, so the result depends on slot numbers rather than on each link's current
            // CtrlType. Example: primary and backup 2 connected gives Online. The primary alone
            // gives PrimaryOnly unless ShowOnlineForPrimaryOnly is set. Backup 2 alone gives
            // BackupOnly, and none gives OffLine.
            foreach (var ctrlr in Controllers)
            {
                if (ctrlr.ControllerNo == 0)
                {
                    primaryCom = ctrlr.Connected();
                }
                else
                {
                    if (ctrlr.Connected()) secondaryCom = true;
                }
            }

            //Examine the status and return the proper value.
            if (primaryCom)
            {
                if (secondaryCom || ShowOnlineForPrimaryOnly)
                {
                    grpState = GroupState.Online;
                }
            }
            
            if (grpState != GroupState.Online)  //Checking if need to assess non-online state.
            {
                if (primaryCom)
                {
                    grpState = GroupState.PrimaryOnly;
                }
                else if (secondaryCom)
                {
                    grpState = GroupState.BackupOnly;
                }
                else
                {
                    grpState = GroupState.OffLine;
                }
            }

            return grpState;
        }
        /// <summary>
        /// Applies the same rule as State to RcgifControllers; its result is only stored in
        /// _lastGrpStateRcgif by the Rcgif connection handler.
        /// </summary>
        public GroupState RcgifState()
        {
            //Check primary and secondary controller status to determine group status.
            bool primaryCom = false;
            bool secondaryCom = false;
            GroupState grpState = GroupState.Unknown;

            foreach (var ctrlr in RcgifControllers)
            {
                if (ctrlr.ControllerNo == 0)
                {
                    primaryCom = ctrlr.Connected();
                }
                else
                {
                    if (ctrlr.Connected()) secondaryCom = true;
                }
            }

            //Examine the status and return the proper value.
            if (primaryCom)
            {
                if (secondaryCom || ShowOnlineForPrimaryOnly)
                {
                    grpState = GroupState.Online;
                }
            }

            if (grpState != GroupState.Online)  //Checking if need to assess non-online state.
            {
                if (primaryCom)
                {
                    grpState = GroupState.PrimaryOnly;
                }
                else if (secondaryCom)
                {
                    grpState = GroupState.BackupOnly;
                }
                else
                {
                    grpState = GroupState.OffLine;
                }
            }

            return grpState;
        }


        /// <summary>
        /// Sends every group log line to SiLogger, at info level unless another level is given.
        /// </summary>
        internal void Log(string msg, LogType logtype = LogType.LogInfo)
        {
            SiLogger.LogMessage(msg, logtype);
        }

        //Outbound messages
        public uint NextMessageId()
        {
            //Generate the ControllerMessageId for the next message
            lock (_msgQueueLock) return _nextMessageId++;
        }
        /// <summary>
        /// Increments under the Rcgif lock, separately from the main counter, so the two channels
        /// can hand out the same numbers. In the default unchecked context a counter wraps to 0
        /// after 4294967295, and an id of 0 is not tracked as pending.
        /// </summary>
        public uint NextRcgifMessageId()
        {
            //Generate the ControllerMessageId for the next message
            lock (_msgQueueLockRcgif) return _nextMessageIdRcgif++;
        }

        //Transmit VeldadexMessage
        public void TransmitMsg(VeldadexMessage msg, int controllerId = 99)
        {
            // Once _cts is cancelled nothing more is queued or sent, so StopCommunicating must
            // send its disconnects before it cancels _cts.
            if (_cts.IsCancellationRequested) { return; }

            //Capture if queued to send.
            uint msgId = msg.MessageId();
            // A controllerId of 99 (the default) sends to every main link; any other value sends
            // only to the link with that ControllerNo. A number with no matching link sends
            // nothing, although a trackable message is still added as pending.
            if (msgId > 0)
            {
                // Unreliable messages (heartbeats) are sent without being tracked for a reply.
                if (msg.MessageType() != VeldadexMessageType.Unreliable)  //Remove from List for now.
                {
                    string log = "";
                    int cnt = -1;
                    LogType logType = LogType.LogInfo;
                    // The log text and count are captured inside the lock and used after it, so
                    // logging and subscriber callbacks run without holding _msgQueueLock.
                    lock (_msgQueueLock)
                    {
                        // A duplicate id is logged as an error and its existing entry is kept, yet
                        // the message is still sent below.
                        if (_msgResponse.ContainsKey(msgId))
                        {
                            log = $"{LogPrefix} - Message Id {msgId} already in queue: {msg.AppMessageTypeName()}";
                            logType = LogType.LogError;
                        }
                        else
                        {
                            log = $"{LogPrefix} - Adding message ID {msgId} of type {msg.AppMessageTypeName()} to queue.";
                            if (_msgResponse.TryAdd(msgId, new PendingMessage(msg)))
                            {
                                cnt = _msgResponse.Count;
                            }
                            else
                            {
                                log = LogPrefix + " - Error adding outbound package to message response queue.";
                                logType = LogType.LogError;
                            }
                        }
                    }
                    Log(log, logType);
                    // cnt stays -1 unless an entry was added, so the event fires only when one
                    // really was.
                    if (cnt >= 0)
                    {
                        GrpMessageQueueChangedHandler?.Invoke(this, new GroupMessageQueueChangedArgs(cnt));  //New item added to Queue.
                    }
                }
            }

            //Transmit to the selected controller.
            foreach (var ctrl in Controllers)
            {
                if (controllerId == 99 || ctrl.ControllerNo == controllerId)
                {
                    Log($"{LogPrefix} - Group Transmit {msg.AppMessageTypeName()} to controller: {ctrl.IPAddress}.{ctrl.IPPort}");
                    ctrl?.QueueMsg(msg);
                }
            }
        }
        /// <summary>
        /// Rcgif counterpart of TransmitMsg, tracked in _msgRespRcgif. It has no controller filter
        /// and queues the message on every Rcgif link.
        /// </summary>
        public void TransmitRcgifMsg(VeldadexMessage msg)
        {
            if (_cts.IsCancellationRequested) { return; }

            //Capture if queued to send.
            uint msgId = msg.MessageId();
            if (msgId > 0)
            {
                if (msg.MessageType() != VeldadexMessageType.Unreliable)  //Remove from List for now.
                {
                    string log = "";
                    int cnt = -1;
                    LogType logType = LogType.LogInfo;
                    lock (_msgQueueLockRcgif)
                    {
                        if (_msgRespRcgif.ContainsKey(msgId))
                        {
                            log = $"{LogPrefix} - Rcgif Message Id {msgId} already in queue: {msg.AppMessageTypeName()}";
                            logType = LogType.LogError;
                        }
                        else
                        {
                            log = $"{LogPrefix} - Adding Rcgif message ID {msgId} of type {msg.AppMessageTypeName()} to queue.";
                            if (_msgRespRcgif.TryAdd(msgId, new PendingMessage(msg)))
                            {
                                cnt = _msgRespRcgif.Count;
                            }
                            else
                            {
                                log = LogPrefix + " - Error adding outbound Rcgif package to message response queue.";
                                logType = LogType.LogError;
                            }
                        }
                    }
                    Log(log, logType);
                    if (cnt >= 0)
                    {
                        GrpMessageQueueChangedHandler?.Invoke(this, new GroupMessageQueueChangedArgs(cnt));  //New item added to Queue.
                    }
                }
            }

            //Transmit to the selected controller.
            foreach (var ctrl in RcgifControllers)
            {
                Log($"{LogPrefix} - Group Transmit {msg.AppMessageTypeName()} to Rcgif controller: {ctrl.IPAddress}.{ctrl.IPPort}");
                ctrl?.QueueMsg(msg);
            }
        }
        #region HeartBeat
        /// <summary>
        /// Loops until _heartBeatCts is cancelled, sending a heartbeat with a new main id to all
        /// main links every HeartBeatFreqMs. With AutoHeartBeat off it keeps looping without
        /// sending, so turning the setting back on resumes heartbeats.
        /// </summary>
        public async Task SendHeartBeat()
        {
            while (!_heartBeatCts.Token.IsCancellationRequested)
            {
                if (AutoHeartBeat)
                {
                    //Create Message
                    HeartBeat hmsg = new HeartBeat(VeldadexAppId.KGCFloorTerminalCom);
                    VeldadexMessage msg = new VeldadexMessage(hmsg, NextMessageId());
                    //Transmit
                    TransmitMsg(msg);   //For all controllers
                }

                //Wait 
                try
                {
                    // Cancelling _heartBeatCts during the delay throws TaskCanceledException,
                    // which ends the loop; any other exception is logged and the loop continues.
                    await Task.Delay(TimeSpan.FromMilliseconds(HeartBeatFreqMs), _heartBeatCts.Token);
                }
                catch (TaskCanceledException)
                {
                    Log(LogPrefix + " - Cancelled SendHeartBeat");
                    return;
                }
                catch (Exception e)
                {
                    Log(LogPrefix + " - Exception in Heartbeat Thread: " + e.Message);
                }
            }
        }
        /// <summary>
        /// Rcgif heartbeat loop. Its while condition reads _heartBeatCts but its delay waits on
        /// _cts, so after _heartBeatCts is cancelled it exits once the current delay finishes, or
        /// sooner when _cts is cancelled.
        /// </summary>
        public async Task SendRcgifHeartBeat()
        {
            while (!_heartBeatCts.Token.IsCancellationRequested)
            {
                if (AutoHeartBeat)
                {
                    //Create Message
                    HeartBeat hmsg = new HeartBeat(VeldadexAppId.ControllerGroupInterfaceCom);
                    VeldadexMessage msg = new VeldadexMessage(hmsg, NextRcgifMessageId());
                    //Transmit
                    TransmitRcgifMsg(msg);   //For all controllers
                }

                //Wait 
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(HeartBeatFreqMs), _cts.Token);
                }
                catch (TaskCanceledException)
                {
                    Log(LogPrefix + " - Cancelled Rcgif SendHeartBeat");
                    return;
                }
                catch (Exception e)
                {
                    Log(LogPrefix + " - Exception in Rcgif Heartbeat Thread: " + e.Message);
                }
            }
        }
        #endregion
        /// <summary>
        /// Shuts the group down in a fixed order. Disconnect messages are queued while _cts is
        /// still live, then the polling and heartbeat loops are cancelled. The thread then spins
        /// for about 1.2 s per channel while awaiting controller shutdown, and finally _cts and
        /// each controller are cancelled.
        /// </summary>
        public void StopCommunicating()
        {
            //Cancel the token.                   
            if (_cts != null)
            {
                Log($"{LogPrefix} - Group {GroupNo} Cancelling Communications");
                VeldadexMessage msg = new VeldadexMessage(new Disconnect(DisconnectReason.NormalShutDown, VeldadexAppId.KGCFloorTerminalCom, VeldadexMessageType.KGCFloorTerminalCom), NextMessageId());
                // Goes to every main link, because TransmitMsg is called with the default
                // controllerId of 99.
                TransmitMsg(msg);

                if (_usingRcgif)
                {
                    VeldadexMessage msg2 = new VeldadexMessage(new Disconnect(DisconnectReason.NormalShutDown, VeldadexAppId.ControllerGroupInterfaceCom, VeldadexMessageType.ControllerGroupInterfaceCom), NextRcgifMessageId());
                    TransmitRcgifMsg(msg2);
                }

                Log($"{LogPrefix} - Group {GroupNo} Cancelling CheckCom Task");
                // _checkComCts stops only the main polling loop; the Rcgif polling loop keeps
                // running until _cts is cancelled below.
                _checkComCts.Cancel();
                Log($"{LogPrefix} - Group {GroupNo} Cancelling Heartbeat Task");
                _heartBeatCts.Cancel();

                var xmitTime = new Stopwatch();
                xmitTime.Start();
                long nextDelayMs = 0;
                // Spins without sleeping for 1200 ms, logging a warning at roughly 0, 250, 500,
                // 750 and 1000 ms, which gives five lines per wait.
                while (xmitTime.ElapsedMilliseconds < 1200)
                {
                    if (xmitTime.ElapsedMilliseconds > nextDelayMs)
                    {
                        SiLogger.LogWarning($"{LogPrefix} - Awaiting Group {GroupNo} Controller Shutdown...{xmitTime.ElapsedMilliseconds}ms");
                        nextDelayMs += 250;
                    }
                }
                Log($"Group {GroupNo} Controllers Shutdown - Elapsed time was {(xmitTime.ElapsedMilliseconds)}ms");


                // Restarted so the Rcgif wait is timed on its own; the wait is skipped when no
                // Rcgif port was configured.
                xmitTime.Restart();
                nextDelayMs = 0;
                if (_usingRcgif)
                {
                    while (xmitTime.ElapsedMilliseconds < 1200)
                    {
                        if (xmitTime.ElapsedMilliseconds > nextDelayMs)
                        {
                            SiLogger.LogWarning($"{LogPrefix} - Awaiting Group {GroupNo} RCGIF Shutdown...{xmitTime.ElapsedMilliseconds}");
                            nextDelayMs += 250;
                        }
                    }
                    Log($"RCGIF {GroupNo} Controllers Shutdown - Elapsed time was {(xmitTime.ElapsedMilliseconds)}ms");
                }

                // Cancelling _cts makes later TransmitMsg and TransmitRcgifMsg calls return at
                // once, and it also ends the Rcgif polling loop and any pending Rcgif heartbeat
                // delay.
                _cts.Cancel();
                Log($"{LogPrefix} - Group {GroupNo} Communication Cancelled");

                foreach (var item in Controllers)
                {
                    // Each controller is told to cancel its own communication only after the
                    // group's loops have been signalled.
                    item.CancelCommunication();
                }

                if (_usingRcgif)
                {
                    foreach (var item in RcgifControllers)  
                    {
                        item.CancelCommunication();
                    }
                    Log($"{LogPrefix} - RCGIF {GroupNo} Communication Cancelled");
                }
            }
        }
    }
}
