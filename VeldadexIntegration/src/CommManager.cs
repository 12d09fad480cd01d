using Veldadex.Controller;
using Veldadex.Messages.Data;
using Veldadex.Messages.Headers;
using PrilaRio.Data;
using PrilaRio.DNAFusion;
using PrilaRio.Utility;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Veldadex.Messages.Enums;

namespace Veldadex.Integration
{
    /// <summary>
    /// Relays elevator group controller traffic to the access-control system over MSMQ and pushes
    /// floor access masks to destination panels. Groups is filled once by the constructor and then
    /// only grows through ReloadGroups.
    /// </summary>
    public class CommManager
    {
        /// <summary>
        /// These are used by the classes that integrat with the user interface
        /// </summary>
        public EventHandler<ControllerMessageArgs> CtrlMessageReceivedHandler;
        public EventHandler<ControllerMessageArgs> CtrlMessageSentHandler;
        public EventHandler<GroupCtrlConnectionChangedArgs> GrpCtrlConnectionChangedHandler;
        public EventHandler<GroupMessageQueueChangedArgs> GrpMessageQueueChangedHandler;

        /// <summary>
        /// Must be set before time zone changes, floor status or specific DOP masks are processed,
        /// because those paths read it without a null check.
        /// </summary>
        public DnaFloorAssignmentCache FloorCache;

        private DnaTimeZoneManager _dnaZoneManager;
        public DnaTimeZoneManager DnaZoneManager 
        { 
            get => _dnaZoneManager;
            set
            {
                // Assigning a new manager while one is already set does not unhook the old one, so
                // both would raise changes here. Assign null first when replacing it.
                if (value != null)
                    value.OnTimeZoneChange += TimeZoneChangeNotification;
                else if (_dnaZoneManager != null)
                    _dnaZoneManager.OnTimeZoneChange -= TimeZoneChangeNotification;

                _dnaZoneManager = value;
            }
        }

        /// <summary>
        /// externally accessable properties to change the just in time programing.
        /// </summary>
        #region Just in Time Programming Wrapper properties
        /// <summary>
        /// If true hearbeats are processed else they are drooped.
        /// </summary>
        public bool AutoHeartBeat
        {
            // These wrappers forward to static members of VeldadexGroup, so a change applies to
            // every group in the process, not only to this manager.
            get { return VeldadexGroup.AutoHeartBeat; }
            set { VeldadexGroup.AutoHeartBeat = value; }
        }

        public bool AllowDopEmptyFloors
        {
            get => VeldadexGroup.AllowDopEmptyFloors;
            set => VeldadexGroup.AllowDopEmptyFloors = value;
        }

        public bool HeartBeatWarnings
        {
            get => VeldadexGroup.HeartBeatWarnings;
            set => VeldadexGroup.HeartBeatWarnings = value;
        }

        /// <summary>
        /// This controls how fast we send out heartbeats (ms).
        /// </summary>
        public int HeartBeatFreqMs
        {
            get { return VeldadexGroup.HeartBeatFreqMs; }
            set { VeldadexGroup.HeartBeatFreqMs = value; }
        }

        public int KgcHeartBeatSeconds
        {
            get => VeldadexGroup.KgcHeartBeatSeconds;
            set => VeldadexGroup.KgcHeartBeatSeconds = value;
        }

        public int KgcHeartBeatDisconnectSeconds
        {
            get => VeldadexGroup.KgcHeartBeatDisconnectSeconds;
            set => VeldadexGroup.KgcHeartBeatDisconnectSeconds = value;
        }

        public int CallTypeOffset
        {
            get => VeldadexGroup.CallTypeOffset; 
            set => VeldadexGroup.CallTypeOffset = value;
        }

        public bool IgnoreHeartBeats
        {
            get => VeldadexGroup.IgnoreHeartBeats; 
            set => VeldadexGroup.IgnoreHeartBeats = value;
        }

        #endregion

        /// <summary>
        /// Keyed by the database group Id. The public methods match groups by GroupNo instead, so
        /// the two values are expected to be equal.
        /// </summary>
        public readonly Dictionary<int, VeldadexGroup> Groups = new();

        /// <summary>
        /// Create the communication manager and load the groups from the database.
        /// </summary>
        public CommManager()
        {
            // Group load failures are logged and swallowed here, so a new manager can start with
            // an empty Groups map.
            LoadGroups();
        }

        /// <summary>
        /// Unhook from the time zone manager.
        /// </summary>
        ~CommManager()
        {
            // The finalizer only runs once nothing references this manager, and the zone manager's
            // event keeps a reference to it, so this unhook seldom runs while that manager is
            // alive.
            if (DnaZoneManager != null)
                DnaZoneManager.OnTimeZoneChange -= TimeZoneChangeNotification;
        }

        /// <summary>
        /// Register our internal event handlers into our communication groups.
        /// </summary>
        /// <param name="grp"></param>
        internal void WireUpGroupEventHandlers(VeldadexGroup grp)
        {
            // Handlers are added and never removed, so each group must be wired exactly once or
            // every message is relayed twice.
            grp.CtrlMessageReceivedHandler += ControllerMessageReceived;
            grp.CtrlMessageSentHandler += (sender, args) => CtrlMessageSentHandler?.Invoke(sender, args);
            grp.GrpCtrlConnectionChangedHandler += GroupControllerChanged;
            grp.GrpMessageQueueChangedHandler += (sender, args) => GrpMessageQueueChangedHandler?.Invoke(sender, args);
            grp.GrpStateChangeHandler += GroupStateChanged;
            grp.CtrlTypeChangedHandler += ControllerTypeChanged;
        }

        private void ControllerTypeChanged(object? sender, ControllerTypeChangedArgs args)
        {
            // The sender must be a VeldadexController; any other sender makes the cast throw here.
            var kc = (VeldadexController)sender;
            // The key is built from the controller's original role, so the event address stays the
            // same after a primary and backup swap.
            var ctrlKey = Util.MakeGroupCtrlKey((int)kc.GrpNo, kc.OriginalCtrlType == ControllerType.Primary);

            // Event 1907 means the controller became primary and 1908 means it became backup.
            Msmq.SendEvent(new DnaEvent
            {
                Address = ctrlKey.AsString(),
                Description = $"{kc.EndPointStr()} - {(kc.CtrlType == ControllerType.Primary ? "Primary" : "Backup")}",
                EventIndex = args.ctrlType == ControllerType.Primary ? 1907 : 1908,
                HardwareDescription = $"{ctrlKey.AsString()} - {(kc.OriginalCtrlType == ControllerType.Primary ? "Primary" : "Backup")}",
                PackedAddress = ctrlKey,
            });
        }

        private void GroupStateChanged(object? sender, GroupStateChangedArgs args)
        {
            var groupKey = Util.MakeGroupKey(args.GroupNo);

            Msmq.SendEvent(new DnaEvent
            {
                Address = groupKey.AsString(),
                Description = $"Group {args.GroupNo} changed from {args.LastState} to {args.State}",
                EventIndex = args.State == GroupState.Online ? 1905 : 1906,
                HardwareDescription = args.GroupName,
                PackedAddress = groupKey,
            });
        }

        internal void ControllerMessageReceived(object? sender, ControllerMessageArgs args)
        {
            var kc = (VeldadexController)sender;

            if (args.veldadexMsg != null)
            {
                switch (args.veldadexMsg.AppId())
                {
                    case Veldadex.Messages.Enums.VeldadexAppId.RCGIF:
                        {
                            // Only the primary controller's DOP calls and system states are
                            // forwarded, so a group with two controllers does not report the same
                            // event twice.
                            if (args.veldadexMsg.AppMessageType() == AppMsgType.RCGIFDopCall && kc.CtrlType == ControllerType.Primary)
                                Msmq.SendEvent(new DnaEvent(args.veldadexMsg));
                            break;
                        }

                    case Veldadex.Messages.Enums.VeldadexAppId.KGCIF:
                        {
                            if (args.veldadexMsg.AppMessageType() == AppMsgType.KGCIFSystemState && kc.CtrlType == ControllerType.Primary)
                                Msmq.SendEvent(new DnaEvent(args.veldadexMsg));
                            break;
                        }
                }
            }

            // The UI is notified for every message, including those that are not forwarded as
            // events.
            CtrlMessageReceivedHandler?.Invoke(sender, args);
        }

        internal void GroupControllerChanged(object sender, GroupCtrlConnectionChangedArgs args)
        {
            /// we alwasy send updated dna status so the gui can update.
            SendGroupStatus((int)args.Ctrl.GrpNo);

            if( args.Ctrl.IsConnected == true)
            {
                // A controller that has just connected may hold no masks, so the group defaults
                // and every DOP mask for its group are sent again.
                UpdateSpecificDopGlobalDefaultAccessMasks(args.Ctrl);
                // This pass broadcasts to the whole group, or to all groups for a shared DOP, not
                // only to the reconnected controller.
                UpdateAllDopMasks(args.Ctrl.GrpNo, Veldadex.Controller.VeldadexGroup.AllowDopEmptyFloors);
            }

            // Addressed by the controller's original role, like the type change events, so a
            // primary and backup swap does not move it to the other controller's address.
            var ctrlKey = Util.MakeGroupCtrlKey((int)args.Ctrl.GrpNo, args.Ctrl.OriginalCtrlType == ControllerType.Primary);
            var description = $"{ctrlKey.AsString()} - {(args.Ctrl.OriginalCtrlType == ControllerType.Primary ? "Primary" : "Backup")}";

            Msmq.SendEvent(new DnaEvent
            {
                Address = ctrlKey.AsString(),
                Description = args.Ctrl.CtrlType == ControllerType.Primary ? "Primary" : "Backup",
                EventIndex = args.Connected ? 1903 : 1904,
                HardwareDescription = description,
                PackedAddress = ctrlKey,
            });

            GrpCtrlConnectionChangedHandler?.Invoke(sender, args);
        }

        /// <summary>
        /// Load the groups from the database that are not already loaded
        /// </summary>
        /// <returns></returns>
        public bool ReloadGroups()
        {
            var status = true;

            try
            {
                using var context = Dna.DNAFusionDB();

                foreach (var grp in context.Veldadex_Groups)
                {
                    // Groups that are already loaded are kept as they are, so changes to an
                    // existing group in the database are not picked up here.
                    if (!Groups.ContainsKey(grp.Id))
                    {
                        var g = new VeldadexGroup(grp);
                        WireUpGroupEventHandlers(g);

                        Groups[grp.Id] = g;
                    }
                }
            }
            catch (Exception err)
            {
                SmartInspectLogging.SiLogger.LogException("Reloading Groups from Database", err);
                status = false;
            }


            return status;
        }

        /// <summary>
        /// Load the groups from the database
        /// </summary>
        /// <returns></returns>
        internal bool LoadGroups()
        {
            bool status = true;

            try
            {
                using var db = Dna.DNAFusionDB();

                // Groups[Id] is overwritten, so calling this again replaces the group objects. The
                // old ones stay wired to this manager and keep running.
                foreach (var grp in db.Veldadex_Groups)
                {
                    var g = new VeldadexGroup(grp);
                    WireUpGroupEventHandlers(g);

                    Groups[grp.Id] = g;
                }
            }
            catch (Exception err)
            {
                SmartInspectLogging.SiLogger.LogException("Loading Groups from Database", err);
                status = false;
            }

            return status;
        }

        /// <summary>
        /// return all the groups that can communicate with the elevators for general iteation
        /// </summary>
        /// <returns></returns>
        public List<VeldadexGroup> ActiveGroups() => Groups.Values.ToList();

        /// <summary>
        /// (Re) Start all the group connections
        /// </summary>
        public async void BeginCommunications()
        {
            foreach (var g in Groups.Values)
            {
                await g.StartCommunicating();
            }
        }

        /// <summary>
        /// Stop all the group connections
        /// </summary>
        public void EndCommunications()
        {
            foreach (var g in Groups.Values)
            {
                g.StopCommunicating();
            }
        }

        /// <summary>
        /// Broadcast a data message to all groups or a specific group
        /// </summary>
        /// <param name="dmsg">data message to send</param>
        /// <param name="grpNo">group number to send to. Code will send to all groups when this is 0</param>
        public void Broadcast(VeldadexDataMessage dmsg, int grpNo = 0)
        {
            foreach (var g in Groups.Values)
            {
                // 0 is send to all groups, otherwise check the group number
                if (grpNo == 0 || g.GroupNo == grpNo)
                {
                    var msg = new VeldadexMessage(dmsg, g.NextMessageId());
                    g.TransmitMsg(msg);
                }
            }
        }

        /// <summary>
        /// This will send a message to the specific controller of a specific group
        /// </summary>
        /// <param name="dmsg"></param>
        /// <param name="kc"></param>
        public void SendToSpecificController(VeldadexDataMessage dmsg, VeldadexController kc)
        {
            // Null controllers and controllers with group 0 are ignored silently.
            if (kc != null && kc.GrpNo > 0)
            {
                foreach (var grp in Groups.Values)
                {
                    if (grp.GroupNo == kc.GrpNo)
                    {
                        var msg = new VeldadexMessage(dmsg, grp.NextMessageId());
                        grp.TransmitMsg(msg, kc.ControllerNo);
                    }
                }
            }
        }


        /// <summary>
        /// Broadcast a data message to all groups or a specific group
        /// </summary>
        /// <param name="dmsg">data message to send</param>
        /// <param name="grpNo">group number to send to. Code will send to all groups when this is 0</param>
        public void BroadcastRcgif(VeldadexDataMessage dmsg, int grpNo = 0)
        {
            foreach (var g in Groups.Values)
            {
                // 0 is send to all groups, otherwise check the group number
                if (grpNo == 0 || g.GroupNo == grpNo)
                {
                    var msg = new VeldadexMessage(dmsg, g.NextRcgifMessageId());
                    g.TransmitRcgifMsg(msg);
                }
            }
        }

        /// <summary>
        /// Broadcast a data message to the listed groups
        /// </summary>
        /// <param name="dmsg">data message to send</param>
        /// <param name="groups">group numbers to send to</param>
        public void Broadcast(VeldadexDataMessage dmsg, List<uint> groups)
        {
            foreach (var g in Groups.Values)
            {
                if (groups.Contains(g.GroupNo))
                {
                    var msg = new VeldadexMessage(dmsg, g.NextMessageId());
                    g.TransmitMsg(msg);
                }
            }
        }


        public void UpdateDopGlobalDefaultAccessMasks(int groupNo, bool allowEmptyFloor = true)
        {
            if (DnaZoneManager != null)
            {
                // Masks are sent for both car call states, no car calls registered and car calls
                // registered, so the panel has a mask for each.
                foreach (var state in new VeldadexSystemState[] {VeldadexSystemState.NoCarCalls, VeldadexSystemState.CarCallsRegistered} )
                {
                    // generate the default access masks for global
                    var masks = VeldadexUtil.HasGlobalDops(groupNo)
                        ? VeldadexUtil.CreateDefaultAccessMasksGlobal(groupNo, state, DnaZoneManager)
                        : VeldadexUtil.CreateDefaultAccessMasks(groupNo, state, DnaZoneManager);

                    // When allowEmptyFloor is false, an empty or null mask list is not sent, so
                    // the panel keeps its last mask.
                    if (allowEmptyFloor || (masks != null && masks.Count > 0))
                    {
                        var msg = new DopGlobalDefaultAccessMask(state, masks);
                        Broadcast(msg, groupNo);
                    }
                }
            }
        }

        public void UpdateSpecificDopGlobalDefaultAccessMasks(VeldadexController ctrl, bool allowEmptyFloor = true)
        {
            if (DnaZoneManager != null)
            {
                foreach (var state in new VeldadexSystemState[] { VeldadexSystemState.NoCarCalls, VeldadexSystemState.CarCallsRegistered })
                {
                    // generate the default access masks for global
                    var masks = VeldadexUtil.HasGlobalDops((int)ctrl.GrpNo)
                        ? VeldadexUtil.CreateDefaultAccessMasksGlobal((int)ctrl.GrpNo, state, DnaZoneManager)
                        : VeldadexUtil.CreateDefaultAccessMasks((int)ctrl.GrpNo, state, DnaZoneManager);

                    if (allowEmptyFloor || (masks != null && masks.Count > 0))
                    {
                        var msg = new DopGlobalDefaultAccessMask(state, masks);
                        SmartInspectLogging.SiLogger.LogMessage($"CommManager: Sending Global Default Mask to Specific Controller: {ctrl.GrpNo}.{ctrl.ControllerNo} - {ctrl.IPAddress}");
                        SendToSpecificController(msg, ctrl);
                    }
                }
            }
        }

        /// <summary>
        /// Send the masks that clear group default masks 
        /// </summary>
        /// <param name="groupNo"></param>
        public void SendGroupClearingMask(int groupNo)
        {
            foreach (var state in new VeldadexSystemState[] { VeldadexSystemState.NoCarCalls, VeldadexSystemState.CarCallsRegistered })
            {
                // clear: null for mask value 
                var msg = new DopGlobalDefaultAccessMask(state);

                Broadcast(msg, groupNo);
            }
        }

        /// <summary>
        /// Send the masks that clear the specific floor default masks 
        /// </summary>
        /// <param name="key"></param>
        public void SendDopClearingMasks(DopKey key)
        {
            // A shared DOP's masks went to every group (see UpdateDopDefaultMasks), so its clear
            // goes to every group too.
            using var context = Dna.DNAFusionDB();
            var grpNo = context.Veldadex_DOP.Any(r => r.GroupId == key.GroupId && r.FloorId == key.FloorId && r.Id == key.DopId && r.Shared == 1) ? 0 : key.GroupId;
            foreach (var state in new VeldadexSystemState[] { VeldadexSystemState.NoCarCalls, VeldadexSystemState.CarCallsRegistered })
            {
                // clear: null for mask value 
                var msg = new DopSpecificDefaultAccessMask(state, key.DopId, key.FloorId);

                Broadcast(msg, grpNo);
            }
        }


        public void UpdateAllDopGlobalDefaultAccessMasks(bool allowEmptyFloor = true)
        {
            try
            {
                using var db = Dna.DNAFusionDB();

                foreach (var grp in db.Veldadex_Groups)
                {
                    UpdateDopGlobalDefaultAccessMasks(grp.Id, allowEmptyFloor);
                }
            }
            catch (Exception e)
            {
                SmartInspectLogging.SiLogger.LogException("Updating All Global Masks", e);
            }
        }

        public void UpdateAllDopMasks( uint groupNo = 0, bool allowEmptyFloor = true)
        {
            try
            {
                using var db = Dna.DNAFusionDB();

                // ToList closes the reader before UpdateDopDefaultMasks opens its own contexts.
                foreach (var dop in db.Veldadex_DOP.ToList())
                {
                    if( groupNo == 0 || dop.GroupId == groupNo)
                    {
                        SmartInspectLogging.SiLogger.LogMessage($"UpdateAllDopMasks: {dop.GroupId}, {dop.FloorId} {dop.Id}");
                        UpdateDopDefaultMasks(new DopKey(dop.GroupId, dop.FloorId, dop.Id), allowEmptyFloor);
                    }
                }
            }
            catch (Exception e)
            {
                SmartInspectLogging.SiLogger.LogException("Updating All Global Masks", e);
            }
        }

        /// <summary>
        /// Sends one DOP's masks for both car call states. It opens a database context each time it
        /// sends.
        /// </summary>
        public void UpdateDopDefaultMasks(DopKey key, bool allowEmptyFloor = true)
        {
            if (DnaZoneManager != null)
            {
                foreach (var state in new VeldadexSystemState[] { VeldadexSystemState.NoCarCalls, VeldadexSystemState.CarCallsRegistered })
                {
                    // will create an empty list if there are no available floors
                    // any tz changes will detect if an empty list is a re-assignment
                    var masks = VeldadexUtil.CreateDopDefaultAccessMasks(key, state, FloorCache, DnaZoneManager);

                    if (allowEmptyFloor || (masks != null && masks.Count > 0))
                    {
                        var msg = new DopSpecificDefaultAccessMask(state, key.DopId, key.FloorId, masks);

                        // decide who to send it to by checking if "shared" or not
                        var grpNo = key.GroupId;

                        using var context = Dna.DNAFusionDB();
                        var dopInDb = context.Veldadex_DOP.FirstOrDefault(r => r.GroupId == key.GroupId && r.FloorId == key.FloorId && r.Id == key.DopId);
                        // Shared DOPs are sent with group 0, so every group receives them.
                        if (dopInDb != null && dopInDb.Shared == 1) grpNo = 0;

                        Broadcast(msg, grpNo);
                    }
                }
            }
        }

        /// <summary>
        /// This is a handler for the DNA Time Zone Manager detecting a change in a time zone state
        /// 
        /// We need to update:
        ///     Update all DOPs using the time zone
        ///     Update all groups containing floors with the time zone
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void TimeZoneChangeNotification(object sender, DnaTimeZoneChangeArgs args)
        {
            SmartInspectLogging.SiLogger.LogMessage("CommMgr - Time Zone change Detected: {0}-{1} ({2})",
                args.TimeSet, args.TimeZone, args.IsActive ? "Active" : "Inactive");


            try
            {
                /// update all dops using the time zone
                /// some could have been assigned to floors that belong to other groups

                foreach (var dop in FloorCache.DopsUsingTimeZone((uint)args.TimeZone))
                {
                    UpdateDopDefaultMasks(dop, VeldadexGroup.AllowDopEmptyFloors);
                }

                /// next push out the cars to all groups floors

                using var db = Dna.DNAFusionDB();

                foreach (var grp in db.Veldadex_Groups)
                {
                    /// check if the group is using any time zones
                    /// and if so search for the one that changed
                    /// and update the DOPs and send status change

                    /// JIT programing for the global dops for the group

                    var grpTzs = FloorCache.UsedTimeZones(grp.Id);
                    // Groups keep time zones as keys combining time set and zone, so the zone
                    // number alone would not match.
                    var key = DnaTimeZone.MakeKey(args.TimeSet, args.TimeZone);

                    if (grpTzs.Contains(key))
                    {
                        // This call passes no flag, so allowEmptyFloor takes its default of true
                        // and empty masks are still sent, whatever AllowDopEmptyFloors says.
                        UpdateDopGlobalDefaultAccessMasks(grp.Id);
                    }

                    /// now send out the floor status updates as well

                    foreach (var floorNo in FloorCache.GroupFloorsWithZone(grp.Id, key))
                    {
                        SendFloorStatus(grp.Id, floorNo);
                    }
                }
            }
            catch (Exception e)
            {
                SmartInspectLogging.SiLogger.LogException("Handling TZ Notification", e);
            }
        }

        public void SendDnaStatusMessage(ParamClass parms = null)
        {
            DnaStatusMsg statusMsg = new DnaStatusMsg();

            if (parms != null)
            {
                statusMsg.Params.Add(parms);
            }

            Msmq.SendStatus(statusMsg);
        }


        public void SendDnaStatusMessage(List<ParamClass> parms)
        {
            DnaStatusMsg statusMsg = new DnaStatusMsg();

            if (parms != null)
            {
                statusMsg.Params.AddRange(parms);
            }

            Msmq.SendStatus(statusMsg);
        }


        public void SendGroupStatus(int groupNo = 0, List<ParamClass> lstParms = null)
        {
            // don't lock long term, just as many Groups as we can
            var grpList = ActiveGroups();

            using var db = Dna.DNAFusionDB();

            try
            {
                // Group 0 selects every group in the database, including groups not loaded into
                // Groups.
                foreach (var group in db.Veldadex_Groups.Where(g => g.Id == groupNo || groupNo == 0))
                {
                    var veldadexGrp = grpList.Find(g => g.GroupNo == group.Id) ;

                    // SingleComm and Recovery count as online, so the group is shown online while
                    // only one controller is talking.
                    bool online = IsOnline(veldadexGrp);

                    GroupParamClass param = new GroupParamClass
                    {
                        Id = group.Id,
                        ObjectId = Util.MakeGroupKey(group.Id),
                        Online = online,
                        GroupState = (veldadexGrp?.State() ?? GroupState.Offline).ToString(),
                    };

                    // When a list is passed, each parameter is added to it and nothing is sent;
                    // otherwise one status message is sent per group.
                    if( lstParms != null)
                    {
                        lstParms.Add(param);
                    }
                    else
                    {
                        SendDnaStatusMessage(param);
                    }
                }
            }
            catch( Exception e )
            {
                SmartInspectLogging.SiLogger.LogException("Error sending Group Status", e);
            }
        }

        private static bool IsOnline(VeldadexGroup veldadexGrp)
        {
            return (veldadexGrp != null) && (veldadexGrp.State() == GroupState.SingleComm || veldadexGrp.State() == GroupState.Recovery || veldadexGrp.State() == GroupState.Online);
        }

        public void SendDopStatus(uint objectId, List<ParamClass> lstParms = null)
        {
            var grpList = ActiveGroups();

            using var db = Dna.DNAFusionDB();

            try
            {
                // 0 picks every DOP, a group key that group's DOPs and a terminal key one DOP.
                var isDop = objectId.ObjectType() == VeldadexStatusType.Terminal;
                foreach (var dop in db.Veldadex_DOP.Where(d => objectId == 0 || (d.GroupId == objectId.GroupNo() &&
                             (!isDop || (d.FloorId == objectId.FloorId() && d.Id == objectId.DopId())))))
                {
                    // A DOP is online as its group is.
                    bool online = IsOnline(grpList.Find(g => g.GroupNo == dop.GroupId));

                    var param = new ParamClass
                    {
                        Type = VeldadexStatusType.Terminal.ToString(),
                        Id = dop.Id,
                        ObjectId = Util.MakeDopKey(dop.GroupId, dop.FloorId, dop.Id),
                        Online = online,
                    };

                    if (lstParms != null)
                    {
                        lstParms.Add(param);
                    }
                    else
                    {
                        SendDnaStatusMessage(param);
                    }
                }
            }
            catch (Exception e)
            {
                SmartInspectLogging.SiLogger.LogException("Error sending DOP Status", e);
            }
        }

        public void SendFloorStatus(int groupNo = 0, int floorNo = 0, List<ParamClass> lstParms = null)
        {
            // Override expiry and time zone checks both compare against the local time.
            var now = DateTime.Now;

            var sendMsg = lstParms is null;

            using var db = Dna.DNAFusionDB();
            try
            {
                if( sendMsg == true)
                {
                    lstParms = new List<ParamClass>();
                }

                /// This is required as a service as the DNA interface seems to
                /// override the front and rear access status whenever we get a 
                /// timeout communications
                ///
                /// So essentially we have to poll for status to make sure
                /// we stay in the correct state


                foreach (var grp in db.Veldadex_Groups.Where(g => g.Id == groupNo || groupNo == 0))
                {

                    // Only HoldOpen floor assignments are reported. Floor 0 means every floor.
                    foreach (var fa in FloorCache.GroupFloors(grp.Id).Where(fa => (fa.FloorId == floorNo || floorNo == 0) && fa.State == (int)VeldadexSystemState.HoldOpen))
                    {
                        int overridden = 0;
                        // An override without an expiry lasts until cleared. Its sign sets access:
                        // above 0 both sides are open, below 0 both are closed.
                        if (fa.Override != 0 && (fa.OverrideExpires == null || fa.OverrideExpires > now))
                        {
                            overridden = fa.Override;
                        }

                        var front = overridden == 0 ?DnaZoneManager.IsTimeZoneActive(fa.FrontTZ, now) : overridden > 0;
                        var rear = overridden == 0 ? DnaZoneManager.IsTimeZoneActive(fa.RearTZ, now) : overridden > 0;

                        var param = new FloorParamClass()
                        {
                            Type = "Floor",
                            Id = fa.FloorId,
                            ObjectId = Util.MakeGroupFloorKey(grp.Id, fa.FloorId),
                            Online = front,
                            RearOnline = rear,
                            Overriden = overridden,
                            OverrideExpires = fa.OverrideExpires ?? new DateTime(1900,1,1)
                        };

                        lstParms.Add(param);
                    }
                }

                if (sendMsg == true)
                {
                    SendDnaStatusMessage(lstParms);
                }
            }
            catch( Exception e )
            {
                SmartInspectLogging.SiLogger.LogException("Error sending floor status", e);
            }
        }
    }
}
