using System;
using Veldadex.Messages;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Collections.Concurrent;
using System.Net.Sockets;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Headers;
using SmartInspectLogging;
using System.Collections.Generic;

namespace Veldadex.Controller
{
    /// <summary>
    /// Definition of a VELDADEX GCB.<p>The VeldadexController object encapsulates all the
    /// functionality of a VELDADEX Group Controller Board (GCB).  This includes
    /// being able to make and break TCP/IP communications, send and receive
    /// messages, and determine its state.</p>
    /// <p>An easier way to open a TCP communcations become a GCB is to use a
    /// VeldadexGroup object instead.  See the documentation for <see cref="Veldadex.Controller.VeldadexGroup"/>.</p>
    /// </summary>
    public class VeldadexController
    {
        #region Event Handlers
        /// <summary>
        /// Allows an event handler to be set to subscribe to controller received message events
        /// </summary>
        public EventHandler<ControllerMessageArgs> CtrlMsgReceivedHandler = null;
        /// Allows an event handler to be set to subscribe to controller sent message events
        public EventHandler<ControllerMessageArgs> CtrlMsgSentHandler = null;
        /// <summary>
        /// Event broadcaster for changes in the state of the connection to the
        /// controller.
        /// </summary>
        public EventHandler<ControllerConnectionChangedArgs> CtrlConnectionChangeHandler = null;
        /// <summary>
        /// Event broadcaster for notifications when a GCB's <see cref="ControllerType"></see>
        /// changed (this allows tracking a GCB's state from Primary to Secondary or vice versa)
        /// </summary>
        public EventHandler<ControllerTypeChangedArgs> CtrlTypeChangedHandler = null;
        #endregion

        #region Private Attributes
        /// <summary>
        /// signals a communications cancellation operation underway
        /// </summary>
        private volatile bool _cancellingComm = false;
        /// <summary>
        /// True if the GCB believes that it has a current communcations connection.<p>Use
        /// the <see cref="Connected"/> method to hardcheck the actual communcation state.</p>
        /// </summary>
        private volatile bool _isConnected = false;
        /// <summary>
        /// Communication cancellation token to signal from the GCB's containing group that
        /// all communications should be shutdown.
        /// </summary>
        private readonly CancellationToken _grpCancelToken;
        /// <summary>
        /// To cancel local GCB hard receive reads.
        /// </summary>
        private CancellationTokenSource _localCancelSrc;
        /// <summary>
        /// Restricted to the GCB's group <see cref="VeldadexAppId"/> this
        /// variable is used to allow/disallow certain communications to be
        /// processed from a GCB.  A GCB may not issue messages unless initiated
        /// from it's own <see cref="VeldadexAppId"/>. 
        /// </summary>
        private readonly VeldadexAppId _allowedAppId;

        private TcpClient _tcpClient;
        /// <summary>
        /// Thread handling GCB reads from the TCP connection to the GCB
        /// </summary>
        private Task _readTask;
        /// <summary>
        /// Thread handling GCB writes/outgoing messages to the controller.
        /// </summary>
        private Task _writeTask;
        /// <summary>
        /// Gets the amount of time since the last successful message read (all reads are characterized as	'heartbeats')
        /// </summary>
        public TimeSpan TimeSinceLastHeartBeat() => DateTime.Now - _lastHeartBeat;
        #endregion

        #region Public Member Data
        /// <summary>
        /// IPV4 TCP Address of the GCB in dotted-triplet/quad format.
        /// <example>203.0.113.2</example>
        /// </summary>
        public string IPAddress { get; set; }
        /// <summary>
        /// The TCP port for the GCB.
        /// </summary>
        public int IPPort { get; set; }
        /// <summary>
        /// The VELDADEX Group of which this GCB is a member.
        /// </summary>
        public uint GrpNo { get; }
        /// <summary>
        /// A string noting a name for the VELDADEX GCB - P or S for <see cref="ControllerType.Primary"/> or <see cref="ControllerType.Secondary"/>
        /// </summary>
        public string ControllerName { get; set; }
        /// <summary>
        /// A unique (within a given group) ID number of 0 or 1 usually indicating
        /// a position within the <see cref="VeldadexGroup"/> container.
        /// </summary>
        public int ControllerNo { get; set; } = 0;
        /// <summary>
        /// True if the controller TCP connection status is connected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // Reports false while a cancellation is running even though _isConnected is still
                // true. This stops new messages from being queued during shutdown.
                return _isConnected && !_cancellingComm;
            }
            set
            {
                // The event fires only on a real transition. Setting false on an already
                // disconnected controller raises nothing.
                if (value != _isConnected)
                {
                    _isConnected = value;
                    CtrlConnectionChangeHandler?.Invoke(this, new ControllerConnectionChangedArgs(_isConnected));
                }
            }
        }
        /// <summary>
        /// This string is used for debug message descriptions, it is a combination
        /// of the GCB Group Number and the <see cref="ControllerName"/>
        /// </summary>
        public string LogPrefix => $"{GrpNo}:{ControllerName}";
        /// <summary>
        /// The <see cref="ControllerType"/> that the GCB started out as.
        /// </summary>
        public ControllerType OriginalCtrlType { get; set; }
        /// <summary>
        /// The current <see cref="ControllerType"/> of the GCB.
        /// </summary>
        public ControllerType CtrlType { get; set; }
        /// <summary>
        /// The maximum amount of time in seconds to wait for a GCB acknowledgment
        /// </summary>
        public int MaxAckWaitSeconds { get; set; } = 2;
        /// <summary>
        /// True to write the messages passed to LogVerbose to the log.
        /// </summary>
        public bool VerboseLogging { get; set; }
        #endregion

        #region Private Methods
        /// <summary>
        /// True if a GCB is waiting for any acknowledgment message from
        /// the GCB
        /// </summary>
        private volatile bool _pendingAck = false;
        /// <summary>
        /// The time of the last transmitted message.
        /// </summary>
        private DateTime _lastTransmit = DateTime.MinValue;
        /// <summary>
        /// The time of the last message received from the GCB.
        /// </summary>
        private DateTime _lastHeartBeat = DateTime.MinValue;
        /// <summary>
        /// The queue of outbound messages waiting to be sent to the GCB.
        /// </summary>
        private readonly ConcurrentQueue<VeldadexMessage> _outbound =
            new ConcurrentQueue<VeldadexMessage>();
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor - Generally this is handled by the <see cref="VeldadexGroup"/>
        /// container and not used traditionally by other callers.
        /// </summary>
        /// <param name="idNo"></param>
        /// <param name="groupNo"></param>
        /// <param name="ctrlType"></param>
        /// <param name="endPoint"></param>
        /// <param name="allowedAppId"></param>
        /// <param name="grpCancelToken"></param>
        public VeldadexController(int idNo, uint groupNo, ControllerType ctrlType, IPEndPoint endPoint, VeldadexAppId allowedAppId, CancellationToken grpCancelToken)
        {
            _allowedAppId = allowedAppId;
            ControllerNo = idNo;
            // The field already holds false, so this raises no event.
            IsConnected = false;
            GrpNo = groupNo;
            IPAddress = endPoint.Address.ToString();
            IPPort = endPoint.Port;
            _grpCancelToken = grpCancelToken;
            OriginalCtrlType = ctrlType;
            CtrlType = ctrlType;
            ControllerName = (ctrlType == ControllerType.Primary) ? "P" : "S";
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Sets the GCB's <see cref="ControllerName"/> property
        /// </summary>
        /// <param name="name">The new name for the GCB</param>
        public void SetControllerName(string name)
        {
            ControllerName = name;
        }
        /// <summary>
        /// a string containing the IP address and port of the
        /// VELDADEX GCB (for ex:  203.0.113.2:31000)
        /// </summary>
        /// <returns></returns>
        public string EndPointStr() { return $"{IPAddress}:{IPPort}"; }
        /// <summary>
        /// Internal method for logging message
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="logtype"></param>
        internal void Log(string msg, LogType logtype = LogType.Verbose)
        {
            SiLogger.LogMessage($"{LogPrefix} - {msg}", logtype);
        }
        /// <summary>
        /// Internal method for logging a message only when <see cref="VerboseLogging"/> is on
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="logtype"></param>
        internal void LogVerbose(string msg, LogType logtype = LogType.Verbose)
        {
            if (VerboseLogging)
                SiLogger.LogMessage($"{LogPrefix} - {msg}", logtype);
        }
        /// <summary>
        /// Adds a message to the outbound queue if the GCB is connected.
        /// </summary>
        /// <param name="msg">The message to send to the GCB</param>
        public void QueueMsg(VeldadexMessage msg)
        {
            // Messages offered while disconnected or shutting down are dropped without any error.
            if (IsConnected && !_cancellingComm)
                _outbound.Enqueue(msg);
        }
        /// <summary>
        /// True if the outbound message queue holds any messages.
        /// </summary>
        /// <returns></returns>
        public bool QueueHasData()
        {
            return _outbound.Count > 0;
        }
        /// <summary>
        /// A test for successful TCP connection to a GCB
        /// </summary>
        /// <param name="hardCheck">set to true to execute a TCP connection test,
        /// side effect is that though the TCP client object may be null
        /// the test will return false.</param>
        /// <returns>
        /// True if the GCB believes it is connected (or connected is set to true
        /// and connection testing is asked for
        /// </returns>
        public bool Connected(bool hardCheck=false)
        {
            if (hardCheck)
                return (_tcpClient?.Connected ?? false);
            else
                return IsConnected;
        }
        /// <summary>
        /// Removes all entries from the outbound message queue, including any
        /// canceled messages.
        /// </summary>
        public void ClearOutboundQueue()
        {
            Log($"Clearing Outbound queue ({IPAddress}). Size={_outbound.Count}", LogType.Verbose);
            while (_outbound.TryDequeue(out _));
            Log($"Outbound queue cleared ({IPAddress})", LogType.Verbose);
        }
        /// <summary>
        /// Asynchronous form of Connect. The read and send loops start only after the socket
        /// reports connected, and the result is the socket's state.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            string err = "";
            // The client is reused across attempts until CancelCommunication discards it.
            if (_tcpClient == null)
            {
                _tcpClient = new TcpClient();
            }
            if (!_tcpClient.Connected)
            {
                try
                {
                    // A fresh token source for each attempt, because the previous one may already
                    // be cancelled and the loops link to this one.
                    _localCancelSrc = new CancellationTokenSource();
                    await _tcpClient.ConnectAsync(IPAddress, IPPort);
                }
                catch (Exception e)
                {
                    // Connection failures are not thrown; the message is kept for the log and the
                    // method returns false.
                    err = e.Message;
                }

                if (_tcpClient.Connected)
                {
                    Log($"Connected successfully to: {IPAddress}:{IPPort}");
                    try
                    {
                        // The heartbeat grace starts here too: the check loop may look at a
                        // connected link before the read loop has started.
                        _lastHeartBeat = DateTime.Now + TimeSpan.FromSeconds(VeldadexGroup.KgcHeartBeatSeconds);
                        _readTask = Task.Run(() => ReadLoop());
                        _writeTask = Task.Run(() => SendLoop());
                        // Set once the loops are on their way, so the masks that subscribers queue
                        // when they hear of the connection are not stale when the send loop starts.
                        IsConnected = true;
                    }
                    catch (Exception e)
                    {
                        SiLogger.LogException($"Error in connection process to: {IPAddress}:{IPPort}", e);
                    }
                }
                else
                    Log($"{ControllerName}: Connection to {IPAddress}:{IPPort} failed: {err}");
            }
            return _tcpClient.Connected;
        }
        /// <summary>
        /// Connects a GCB to a TCP Connection at the current IP:TCP endpoint - these
        /// properties must be set FIRST before using this method.
        /// It also starts up the receive and send tasks needed to communicate with the GCB in
        /// synchronous mode.
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            string err = "";
            if (_tcpClient == null)
            {
                _tcpClient = new TcpClient();
            }
            if (!_tcpClient.Connected)
            {
                try
                {
                    _localCancelSrc = new CancellationTokenSource();
                    _tcpClient.Connect(IPAddress, IPPort);
                }
                catch (Exception e)
                {
                    err = e.Message;
                }
                if (_tcpClient.Connected)
                {
                    Log($"Connected successfully to: {IPAddress}:{IPPort}");
                    try
                    {
                        _lastHeartBeat = DateTime.Now + TimeSpan.FromSeconds(VeldadexGroup.KgcHeartBeatSeconds);
                        _readTask = Task.Run(() => ReadLoop());
                        _writeTask = Task.Run(() => SendLoop());
                        IsConnected = true;
                    }
                    catch (Exception e)
                    {
                        SiLogger.LogException($"Error in connection process to: {IPAddress}:{IPPort}", e);
                    }
                }
                else
                    Log($"Connection to {IPAddress}:{IPPort} failed: {err}");
            }
            return _tcpClient.Connected;
        }
        /// <summary>
        /// Cancels ongoing communication operations in the send and receive Tasks.
        /// </summary>
        /// <returns>an awaitable Task object</returns>
        public async Task CancelCommunication()
        {
            // Guards against re-entry: both loops' finally blocks and a received Disconnect can
            // all call this. The flag also makes IsConnected report false and QueueMsg refuse
            // messages while shutdown runs.
            if (_cancellingComm)
                return; // don't run when already running.
            _cancellingComm = true;
            try { 
                // The local source is linked into both loops' tokens, so cancelling it ends their
                // pending reads and writes.
                _localCancelSrc.Cancel();
                Log("Cancelling Tasks...");
                var alltasks = new List<Task>();
                if (_readTask != null)
                    alltasks.Add(_readTask);
                if (_writeTask != null)
                    alltasks.Add(_writeTask);
                if (alltasks.Count > 0)
                {
                    // Both loops must finish before the client is closed. Their finally blocks see
                    // _cancellingComm set and do not start another shutdown.
                    await Task.WhenAll(alltasks.ToArray());
                    Log("Tasks Cancelled.");
                }
                _tcpClient?.Close();
                // A closed TcpClient cannot connect again. Nulling it makes the next Connect or
                // ConnectAsync build a new one.
                _tcpClient = null;
                _readTask = null;
                _writeTask = null;
                IsConnected = false;
                Log("TCP Communication is now shutdown.");
            }
            finally
            {
                // Reset in finally so a failure part-way through does not leave IsConnected stuck
                // at false and further cancellation ignored.
                _cancellingComm = false;
            }
        }
        #endregion

        #region Async Send Loop
        /// <summary>
        /// Methods and functions for a Task launched when the GCB communications
        /// are enabled by requesting a connection to the GCB.  The SendLoop will transmit,
        /// outbound messages to the GCB and wait for acknowledgement messages from the GCB that it
        /// has been received by it.  Not every message will require an acknowledgment message.
        /// </summary>
        /// <returns>An awaitable Task object</returns>
        public async Task SendLoop()
        {
            var ns = _tcpClient.GetStream();
            try
            {
                Log("SendLoop being created");
                using (var linkedSrc = CancellationTokenSource.CreateLinkedTokenSource(_grpCancelToken, _localCancelSrc.Token))
                {
                    // On start-up, stale messages at the head of the queue are thrown away.
                    // Removal stops at the first message no older than 1000 ms. For example, ages
                    // 3000, 1500 and 400 ms leave only the 400 ms one.
                    if ((_outbound.Count > 0)){
                            Log($"Sendloop starting up and outbound queue has {_outbound.Count} entries in it",LogType.Warning);
                            if (_outbound.TryPeek(out var msg))
                            {
                                Log($"Oldest message is: {msg.MessageAgeMs()}ms old.",LogType.Warning);
                                while (msg.MessageAgeMs() > 1000)
                                {
                                    if (_outbound.TryDequeue(out msg))
                                    {
                                        Log($"Removed Message: {msg.MessageId()}/{msg.AppMessageTypeName()}",LogType.Warning);
                                        // Re-peek so the age test applies to the new head. Stop
                                        // when the queue is empty.
                                        if (!_outbound.TryPeek(out msg))
                                            break;
                                    }
                                    else
                                        break;
                                }
                            }
                        }
                    while ((_tcpClient?.Connected ?? false) && (!linkedSrc.IsCancellationRequested))
                    {
                        // Only one acknowledged message is in flight at a time. The next one is
                        // not taken from the queue until the read loop clears _pendingAck or the
                        // wait below expires.
                        if (!_pendingAck)
                        {
                            if (_outbound.TryDequeue(out VeldadexMessage msg))
                            {
                                msg.SetTimeStamp(null);
                                // Fires before the write, so it also reports messages whose write
                                // then fails. The handler gets the same object that is serialised
                                // for sending.
                                CtrlMsgSentHandler?.Invoke(this, new ControllerMessageArgs(msg));
                                Log($"> ({msg.MessageId()}) {IPAddress}:{IPPort} [{msg.AppMessageTypeName()}] {BitConverter.ToString(msg.ToByteArray())}");

                                try
                                {
                                    // Unreliable messages and Disconnect get no acknowledgement,
                                    // so they never hold up the queue. Every other message blocks
                                    // further sends until it is acknowledged or times out.
                                    if (!((msg.MessageType() == VeldadexMessageType.Unreliable) || (msg.AppMessageType() == AppMsgType.Disconnect)))
                                    {
                                        // The flag is set before the write, not after it. That way
                                        // an acknowledgement the read loop handles while the write
                                        // is still completing cannot be overwritten by a late set.
                                        _pendingAck = true;
                                        _lastTransmit = DateTime.Now;
                                    }
                                    var bytes = msg.ToByteArray();
                                    await ns.WriteAsync(bytes, 0, bytes.Length,linkedSrc.Token);
                                    await ns.FlushAsync(linkedSrc.Token);
                                }
                                catch (System.Threading.Tasks.TaskCanceledException)
                                {
                                    Log($"Send Task Cancelled");
                                    ns.Close();
                                    ns.Dispose();
                                    break;
                                }
                                catch (Exception e)
                                {
                                    Log("Exception in Send Task: " + e.Message, LogType.Error);
                                    ns.Close();
                                    ns.Dispose();
                                    break;
                                }
                            }
                        }
                        else if ((DateTime.Now - _lastTransmit).TotalSeconds > MaxAckWaitSeconds)
                        {
                            Log($"Warning: Acknowledgment not received past the maximum wait time of {MaxAckWaitSeconds} seconds.", LogType.Warning);
                            _pendingAck = false;
                        }
                        // The pause uses only the group token, so a local cancel is noticed at the
                        // next loop test, at most 100 ms later. It also runs while an ack is
                        // awaited, so the loop does not spin and hold a pool thread.
                        if (_outbound.IsEmpty || _pendingAck)
                            await Task.Delay(TimeSpan.FromMilliseconds(100), _grpCancelToken);
                    }
                }
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                Log($"Send Thread cancelled");
            }
            finally
            {
                ns.Close();
                ns.Dispose();
                Log("Exiting Send Thread");
                // If the loop ended by itself (socket closed, write error), this starts the full
                // shutdown. It goes through Task.Run because CancelCommunication awaits this very
                // task, so calling and awaiting it here would wait on itself.
                if (!_cancellingComm) Task.Run(() => CancelCommunication());
                // Anything still queued when the loop exits is discarded.
                ClearOutboundQueue();
            }
        }
        #endregion

        #region Async Receive Loop
        /// <summary>
        /// Reads until count bytes are in the buffer, as TCP may deliver a message in several
        /// segments. Fewer come back only when the board closed the connection.
        /// </summary>
        private static async Task<int> ReadFullAsync(NetworkStream ns, byte[] buffer, int count, CancellationToken token)
        {
            int total = 0;
            while (total < count)
            {
                int read = await ns.ReadAsync(buffer, total, count - total, token);
                if (read == 0)
                    break;
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Methods and functions for a Task launched when the GCB communications
        /// are enabled by requesting a connection to the GCB.  The ReadLoop will
        /// receive inbound messages from the GCB and process them from there.
        /// </summary>
        /// <returns></returns>
        public async Task ReadLoop()
        {
            // Bodies larger than this buffer are rejected below.
            byte[] buffer = new byte[4096];
            var ns = _tcpClient.GetStream();
            
            try
            {
                using (var linkedSrc = CancellationTokenSource.CreateLinkedTokenSource(_grpCancelToken, _localCancelSrc.Token))
                {
                    // The first heartbeat is placed KgcHeartBeatSeconds in the future.
                    // TimeSinceLastHeartBeat is therefore negative at first, which gives the board
                    // a grace period before any heartbeat check can fail.
                    _lastHeartBeat = DateTime.Now + TimeSpan.FromSeconds(VeldadexGroup.KgcHeartBeatSeconds);
                    while ((_tcpClient?.Connected ?? false) && ((!linkedSrc.IsCancellationRequested)))
                    {
                        try
                        {
                            // Every message starts with a 9-byte header. A zero-byte read means
                            // the board closed the connection.
                            var bytesRead = await ReadFullAsync(ns, buffer, (int)VeldadexHeaderBase.MessageHeaderSize, linkedSrc.Token);
                            if (bytesRead == 0)
                            {
                                Log($"ReadLoop - reading header bytesRead is 0 - exiting loop");
                                ns.Close();
                                ns.Dispose();
                                break;
                            }
                            var msgHeader = new VeldadexMsgHeader(buffer, 0);
                            // MsgSize counts the header too; for example, MsgSize 25 leaves 16
                            // body bytes to read.
                            int expectedBytes = (int)msgHeader.MsgSize - (int)VeldadexHeaderBase.MessageHeaderSize;
                            // A size below the header length or above the 4096-byte buffer
                            // ends the connection rather than reading past the buffer.
                            if (expectedBytes < 0 || expectedBytes > buffer.Length)
                            {
                                Log($"Error: Message size ({msgHeader.MsgSize}) out of range - exiting loop", LogType.Error);
                                ns.Close();
                                ns.Dispose();
                                break;
                            }
                            // read message body, whatever its application id, so the next read
                            // starts at a header
                            bytesRead = await ReadFullAsync(ns, buffer, expectedBytes, linkedSrc.Token);
                            // Messages carrying any other application id are logged and ignored.
                            if (msgHeader.MsgAppId == _allowedAppId)
                            {
                                if (bytesRead == expectedBytes)
                                {
                                    // Process the message!
                                    var kmsg = new VeldadexMessage(msgHeader, buffer);
                                    string rspStr = (kmsg.AppMessageType() == AppMsgType.RequestAck) ? $"/{kmsg.StatusCode().ToString()}" : "";
                                    LogType logtype = LogType.Verbose;
                                    // Only a RequestAck with a status other than OK or OKSecondary
                                    // is logged as an error.
                                    if ((kmsg.AppMessageType() == AppMsgType.RequestAck) && (kmsg.StatusCode() != ResponseCode.OK) && (kmsg.StatusCode() != ResponseCode.OKSecondary))
                                        logtype = (LogType.Error);
                                    Log($"< ({kmsg.MessageId()}/{kmsg.ResponseId}) {IPAddress}:{IPPort} [{kmsg.AppMessageTypeName()}{rspStr}] {BitConverter.ToString(kmsg.ToByteArray())}", logtype);
                                    // Handlers run on the read task, so a slow handler delays
                                    // every following read.
                                    CtrlMsgReceivedHandler?.Invoke(this, new ControllerMessageArgs(kmsg));
                                    // successful messages or heartbeations count as a 
                                    // heartbeat
                                    _lastHeartBeat = DateTime.Now;
                                    // handle the message internally
                                    switch (kmsg.MessageType())
                                    {
                                        case VeldadexMessageType.Unreliable:
                                        case VeldadexMessageType.ReliableResponse:
                                            break;  // nothing to do
                                        case VeldadexMessageType.ReliableRequest:
                                        case VeldadexMessageType.ReliableNotification:
                                            bool isRequest = kmsg.MessageType() == VeldadexMessageType.ReliableRequest;
                                            switch(kmsg.AppMessageType())
                                            {
                                                // disconnect message from the GCB
                                                case AppMsgType.Disconnect:
                                                    Log("Received Disconnect in Readloop");
                                                    // Runs separately because CancelCommunication awaits
                                                    // this read task.
                                                    Task.Run(() => CancelCommunication());
                                                    break;
                                                case AppMsgType.RequestAck:
                                                    // Any RequestAck releases the send loop, whatever
                                                    // its status code.
                                                    _pendingAck = false;    // clear it!
                                                    if ((kmsg.StatusCode() == ResponseCode.OK) || (kmsg.StatusCode() == ResponseCode.OKSecondary))
                                                    {
                                                        // OK means this board is Primary and OKSecondary
                                                        // means Secondary. Any other status leaves CtrlType
                                                        // unchanged, and the event fires only on an actual
                                                        // change.
                                                        var newCtrlType = kmsg.StatusCode() == ResponseCode.OK ? ControllerType.Primary : ControllerType.Secondary;
                                                        if (CtrlType != newCtrlType)
                                                        {
                                                            CtrlType = newCtrlType;
                                                            CtrlTypeChangedHandler?.Invoke(this, new ControllerTypeChangedArgs(newCtrlType));
                                                        }
                                                    }
                                                    break;
                                                case AppMsgType.YourTransportation:
                                                    if (isRequest)
                                                        Log($"< YourTransportation: RespId: {kmsg.ResponseId}", LogType.Verbose);
                                                    break;
                                                default:
                                                    if (isRequest)
                                                        Log("What the heck");
                                                    break;
                                            }
                                            break;
                                    }
                                }
                                else
                                {
                                    Log($"Error: Expected bytes ({expectedBytes}) <> bytes read ({bytesRead}).  Data discarded",LogType.Error);
                                }
                            }
                            else
                                Log($"Error: UnKnown Message App ID: 0x{(ushort)msgHeader.MsgAppId:x4}",LogType.Error);
                        }
                        catch (System.Threading.Tasks.TaskCanceledException)
                        {
                            Log($"Read Task is canceled.");
                            ns.Close();
                            ns.Dispose();
                            break;
                        }
                        catch (Exception e)
                        {
                            Log("Exception in Read Task: " + e.Message);
                            ns.Close();
                            ns.Dispose();
                            break;
                        }
                    }
                }
            }
            finally
            {
                ns.Close();
                ns.Dispose();
                // If the read loop ended by itself, this starts the full shutdown. It goes through
                // Task.Run because CancelCommunication awaits this read task, so it cannot be
                // awaited from inside it.
                if (!_cancellingComm) Task.Run(() => CancelCommunication());
                Log("Exiting Read Loop");
            }
        }
        #endregion
    }
}
