/*
 * Connects host commands to elevator group controllers. The constructor gives one time zone
 * manager to the floor assignment cache and to CommManager, re-raises the manager's four events
 * through this class's handler properties, and registers a handler for each command name. Start
 * brings up the message queues, then a background task that holds a machine-wide named mutex, then
 * controller communications; Stop cancels and waits for that task before ending communications and
 * the queues. Each handler decodes ObjectId into group, floor and terminal numbers, reads the
 * database or floor cache, and asks the manager to broadcast messages or refresh masks and status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Veldadex.Controller;
using Veldadex.Integration.Commands;
using Veldadex.Messages.Data;
using PrilaRio.Data;
using PrilaRio.DNAFusion;
using PrilaRio.Utility;
using SmartInspectLogging;

namespace Veldadex.Integration
{
	public class VeldadexIntegration
	{
		/// <summary>
		///     CommManager provides communications management and logic for the server.
		/// </summary>
		public readonly CommManager Manager = new CommManager();
		/// <summary>
		/// Built on the same time zone manager instance that is handed to Manager, so the cache and
		/// the manager share one time zone state.
		/// </summary>
		public readonly DnaFloorAssignmentCache FlrCache;
		public DnaTimeZoneManager Tzmgr = new DnaTimeZoneManager(0);
		/// <summary>
		/// Re-raised from the CommManager event of the same name by the lambdas in the constructor;
		/// leaving the property unassigned makes the forwarding a no-op.
		/// </summary>
		public EventHandler<ControllerMessageArgs> CtrlMessageReceivedHandler { get; set; }
		public EventHandler<ControllerMessageArgs> CtrlMessageSentHandler { get; set; }
		public EventHandler<GroupCtrlConnectionChangedArgs> GrpCtrlConnectionChangedHandler { get; set; }
		public EventHandler<GroupMessageQueueChangedArgs> GrpMessageQueueChangedHandler { get; set; }
		public bool IsRunning { get; set; }
		/// <summary>
		/// The mutex is created and released inside the task started by CreateDriverMutex, and the
		/// token source is what ends that task's wait loop.
		/// </summary>
		private Mutex _mutex;
		private CancellationTokenSource _cancelMutex;
		private Task _mutexTask;

		public VeldadexIntegration()
		{
			Tzmgr.OnTimeZoneChange += TimeZoneChanged;
			FlrCache = new DnaFloorAssignmentCache(Tzmgr);
			Manager.FloorCache = FlrCache;
			Manager.DnaZoneManager = Tzmgr;

			// Each lambda reads the property when the event fires, so handlers assigned after
			// construction still receive events.
			Manager.CtrlMessageReceivedHandler += (sender, args) => CtrlMessageReceivedHandler?.Invoke(sender, args);
			Manager.CtrlMessageSentHandler += (sender, args) => CtrlMessageSentHandler?.Invoke(sender, args);
			Manager.GrpCtrlConnectionChangedHandler += (sender, args) => GrpCtrlConnectionChangedHandler?.Invoke(sender, args);
			Manager.GrpMessageQueueChangedHandler += (sender, args) => GrpMessageQueueChangedHandler?.Invoke(sender, args);

			RegisterCommands();
		}

		~VeldadexIntegration()
		{
			Tzmgr.OnTimeZoneChange -= TimeZoneChanged;
		}

		public void Start()
		{
			Msmq.StartQueues();
			// The mutex is acquired on a background task, so Start can return and set IsRunning
			// before the mutex exists.
			CreateDriverMutex();
			Manager.BeginCommunications();
			IsRunning = true;
		}

		public void Stop()
		{
			// Cancel followed by Wait blocks until the task's loop notices cancellation (within
			// about 50 ms) and has released the mutex; the null-conditionals let these two lines
			// run even if Start never did.
			_cancelMutex?.Cancel();
			_mutexTask?.Wait();
			Manager.EndCommunications();
			Msmq.Shutdown();
			IsRunning = false;
		}


		/// <summary>
		///     Registers all of the commands that can be handled by the integration
		/// </summary>
		private void RegisterCommands()
		{
			// Each registration ties a command name to its payload type and handler; note that
			// "UpdateDOP" is spelled differently from the UpdateDop type.
			CommandDispatcher.RegisterType<UpdateTimeZone>("UpdateTimeZone", HandleUpdateTimeZone);
			CommandDispatcher.RegisterType<SendStatus>("SendStatus", HandleSendStatus);
			CommandDispatcher.RegisterType<RemoveFloorGroup>("RemoveFloorGroup", HandleRemoveFloorGroup);
			CommandDispatcher.RegisterType<RemoveDop>("RemoveDop", HandleRemoveDop);
			CommandDispatcher.RegisterType<RemoveFloor>("RemoveFloor", HandleRemoveFloor);
			CommandDispatcher.RegisterType<AddFloor>("AddFloor", HandleAddFloor);
			CommandDispatcher.RegisterType<ChangeFloor>("ChangeFloor", HandleChangeFloor);
			CommandDispatcher.RegisterType<UpdateFloorGroup>("UpdateFloorGroup", HandleUpdateFloorGroup);
			CommandDispatcher.RegisterType<UpdateGroupFloors>("UpdateGroupFloors", HandleUpdateGroupFloors);
			CommandDispatcher.RegisterType<CardSwipe>("CardSwipe", HandleCardSwipe);
			CommandDispatcher.RegisterType<UnlockFloor>("UnlockFloor", HandleUnlockFloor);
			CommandDispatcher.RegisterType<LockFloor>("LockFloor", HandleLockFloor);
			CommandDispatcher.RegisterType<ResumeNormalState>("ResumeNormalState", HandleResumeNormalState);
			CommandDispatcher.RegisterType<UpdateDop>("UpdateDOP", HandleUpdateDop);
			CommandDispatcher.RegisterType<SendClearingMask>("SendClearingMask", HandleSendClearingMask);
			CommandDispatcher.RegisterType<DestinationCallCmd>("DestinationCall", HandleDestinationCall);
		}


		private void HandleDestinationCall(DestinationCallCmd val)
		{
			var floorId = val.ObjectId.FloorId();
			var grpNo = val.ObjectId.GroupNo();
			var termId = val.ObjectId.DopId();
			SiLogger.LogMessage($"Destination Call: {val.CardId}-{val.CardNumber} ({val.Granted}) From {floorId}.{termId}.{grpNo}");

			using (var ctx = Dna.DNAFusionDB())
			{
				// Only granted calls from a nonzero terminal go further; denied calls and terminal
				// 0 produce just the log line above.
				if (val.Granted && termId > 0)
				{
					var callType = (byte)0;
					var destFlr = (byte)0;
					var destSide = (byte)0;
					var group = 0;
					// The group is resolved in order: turnstile row for the door, then the DOP row
					// for floor and terminal, else it stays 0 and a warning is logged. Example:
					// DoorId 7 with no turnstile row falls through to the DOP lookup.
					if (val.DoorId > 0)
					{
						var turn = ctx.Veldadex_Turnstiles.FirstOrDefault(tu => tu.DoorId == val.DoorId);
						if (turn != null)
						{
							group = turn.GroupId;
						}
					}

					if (group == 0)
					{
						group = ctx.Veldadex_DOP.FirstOrDefault(d => d.FloorId == floorId && d.Id == termId)?.GroupId ?? 0;
					}

					if (group == 0)
						SiLogger.LogWarning($"Destination Call: Unable to determine group from Context - DoorID={val.DoorId}, Flr.Trm={floorId}.{termId}");
					var ct = ctx.Veldadex_CardCallTypes.FirstOrDefault(c => c.KeyCardId == val.CardId);
					if (ct != null)
					{
						// The stored call type is shifted by CallTypeOffset for destination calls,
						// unlike HandleCardSwipe, which sends it raw. With no card row, callType
						// and destFlr stay 0 and nothing is sent.
						callType = (byte)(ct.CallType + VeldadexGroup.CallTypeOffset);
						destFlr = (byte)ct.DestFloor;
						destSide = (byte)ct.DestSide;

						if (group > 0)
						{
							// A per-group home floor replaces the card's default destination only
							// when it is above 0. Example: group 2 with Group2HomeFloor 5 and side
							// 1 sends floor 5, side 1 instead of DestFloor. Groups outside 1 to 4
							// keep the default and log an error.
							switch (group)
							{
								case 1:
									if (ct.Group1HomeFloor > 0)
									{
										destFlr = (byte)ct.Group1HomeFloor;
										destSide = (byte)ct.Group1HomeSide;
									}

									break;
								case 2:
									if (ct.Group2HomeFloor > 0)
									{
										destFlr = (byte)ct.Group2HomeFloor;
										destSide = (byte)ct.Group2HomeSide;
									}

									break;
								case 3:
									if (ct.Group3HomeFloor > 0)
									{
										destFlr = (byte)ct.Group3HomeFloor;
										destSide = (byte)ct.Group3HomeSide;
									}

									break;
								case 4:
									if (ct.Group4HomeFloor > 0)
									{
										destFlr = (byte)ct.Group4HomeFloor;
										destSide = (byte)ct.Group4HomeSide;
									}

									break;
								default:
									SiLogger.LogError($"Destination Call: Invalid Group: {group} ");
									break;
							}
						}
					}

					SiLogger.LogMessage($"Handled Destination Call: Group: {group}, Card: {val.CardId}-{val.CardNumber} CallType: {callType} to DestFloor: {destFlr}/{destSide}");
					// A destination floor of 0 means no destination was found, so no call is
					// broadcast.
					if (destFlr > 0)
					{
						// unchecked((byte)-1) yields 255.
						var dcMsg = new DestinationCall(termId, callType, val.CallState, val.UserId, val.CardNumber, floorId, unchecked((byte)-1),
							destFlr, destSide, 1, unchecked((byte)-1));
						Manager.BroadcastRcgif(dcMsg, group);
					}
				}
			}
		}


		/// <summary>
		///     Handles the SendClearingMask command
		/// </summary>
		/// <param name="val"></param>
		private void HandleSendClearingMask(SendClearingMask val)
		{
			// Terminal objects clear one DOP and Group objects clear the whole group; any other
			// object type is ignored without a log entry.
			if (val.ObjectId.ObjectType() == VeldadexStatusType.Terminal)
			{
				var key = new DopKey(val.ObjectId.GroupNo(), val.ObjectId.FloorId(), val.ObjectId.DopId());
				SiLogger.LogMessage("Handled SendClearingMask to DOP " + key);
				Manager.SendDopClearingMasks(key);
			}
			else if (val.ObjectId.ObjectType() == VeldadexStatusType.Group)
			{
				SiLogger.LogMessage("Handled SendClearingMask: Group " + val.ObjectId);
				Manager.SendGroupClearingMask(val.ObjectId.GroupNo());
			}
		}

		/// <summary>
		///     Handles the UpdateDOP command which in this case, sets the DOP floor masks
		///     to their default state based on the user and floor access. This is called when
		///     a user's access ranges have been updated on the host.
		/// </summary>
		/// <param name="val"></param>
		private void HandleUpdateDop(UpdateDop val)
		{
			// Assignments are reloaded first so that the recomputed default masks use the host's
			// latest access data.
			FlrCache.ReloadAssignments();
			SiLogger.LogMessage($"Handled UpdateDOP: {val.ObjectId.GroupNo()}.{val.ObjectId.FloorId()}-{val.ObjectId.DopId()}");
			Manager.UpdateDopDefaultMasks(new DopKey(val.ObjectId.GroupNo(), val.ObjectId.FloorId(), val.ObjectId.DopId()));
		}

		/// <summary>
		///     Handles a both valid and invalid card swipe
		/// </summary>
		/// <param name="val"></param>
		private void HandleCardSwipe(CardSwipe val)
		{
			SiLogger.LogMessage($"Handled CardSwipe: {val.CardId}-{val.CardNumber} ({val.Granted})");
			using (var ctx = Dna.DNAFusionDB())
			{
				var grpNo = val.ObjectId.GroupNo();
				var flrId = val.ObjectId.FloorId();
				var dopId = val.ObjectId.DopId();
				var dop = ctx.Veldadex_DOP.FirstOrDefault(r => r.GroupId == grpNo && r.FloorId == flrId && r.Id == dopId);
				// For a shared DOP the broadcast target becomes group 0, while the floor openings
				// below are still keyed by the DOP's own group number from ObjectId.
				if (dop != null && dop.Shared == 1)
				{
					grpNo = 0;
				}

				// Denied swipes send only an access-denied message and skip the call type and
				// floor lookups.
				if (!val.Granted)
				{
					Manager.Broadcast(new DopAccessDenied(val.ObjectId.DopId(), val.ObjectId.FloorId(), 1), grpNo);
					return;
				}

				var callType = (byte)0;
				var ct = ctx.Veldadex_CardCallTypes.FirstOrDefault(c => c.KeyCardId == val.CardId);
				if (ct != null)
				{
					callType = (byte)ct.CallType;
				}

				var floorOpenings = FlrCache.FloorOpenings(val.CardId, Util.MakeDopKey(val.ObjectId.GroupNo(), flrId, dopId));
				// A nonzero call type from the card row selects the message that carries it;
				// otherwise a plain open is sent with the same floor openings.
				if (callType > 0)
				{
					Manager.Broadcast(new OpenDopWithCallType(val.ObjectId.DopId(), val.ObjectId.FloorId(), val.UserId,
						val.CardNumber, callType, floorOpenings), grpNo);
				}
				else
				{
					Manager.Broadcast(new OpenDop(val.ObjectId.DopId(), val.ObjectId.FloorId(), val.UserId, val.CardNumber, floorOpenings), grpNo);
				}
			}
		}

		/// <summary>
		///     Unlocks the specified floor
		/// </summary>
		/// <param name="val"></param>
		private void HandleUnlockFloor(UnlockFloor val)
		{
			// The cache changes first, because the default masks are derived from it, and the
			// floor status sent afterwards reports the new state. Lock and resume follow the same
			// order.
			FlrCache.UnlockFloor(val.ObjectId.GroupNo(), val.ObjectId.FloorId(), val.Expires);
			Manager.UpdateDopGlobalDefaultAccessMasks(val.ObjectId.GroupNo());
			Manager.SendFloorStatus(val.ObjectId.GroupNo(), val.ObjectId.FloorId());
			SiLogger.LogMessage($"Handled Unlock Floor: {val.ObjectId.AsString()} - {val.Expires}");
		}

		/// <summary>
		///     Locks the specfified floor
		/// </summary>
		/// <param name="val"></param>
		private void HandleLockFloor(LockFloor val)
		{
			FlrCache.LockFloor(val.ObjectId.GroupNo(), val.ObjectId.FloorId(), val.Expires);
			Manager.UpdateDopGlobalDefaultAccessMasks(val.ObjectId.GroupNo());
			Manager.SendFloorStatus(val.ObjectId.GroupNo(), val.ObjectId.FloorId());
			SiLogger.LogMessage($"Handled Lock Floor: {val.ObjectId.AsString()} - {val.Expires}");
		}

		/// <summary>
		///     Resumes normal state on the specified floor.
		/// </summary>
		/// <param name="val"></param>
		private void HandleResumeNormalState(ResumeNormalState val)
		{
			FlrCache.ResumeNormalState(val.ObjectId.GroupNo(), val.ObjectId.FloorId());
			Manager.UpdateDopGlobalDefaultAccessMasks(val.ObjectId.GroupNo());
			Manager.SendFloorStatus(val.ObjectId.GroupNo(), val.ObjectId.FloorId());
			SiLogger.LogMessage($"Handled Resume Normal State: {val.ObjectId.AsString()}");
		}

		/// <summary>
		///     Updates the floor group assigned to a group
		/// </summary>
		/// <param name="val"></param>
		private void HandleUpdateGroupFloors(UpdateGroupFloors val)
		{
			// Reassigning a group's floors can change masks in every group, so all DOP defaults
			// and masks are rebuilt after the group's floor status is sent.
			FlrCache.ReloadAssignments();
			Manager.SendFloorStatus(val.GroupNo, 0);
			Manager.UpdateAllDopGlobalDefaultAccessMasks();
			Manager.UpdateAllDopMasks(0, VeldadexGroup.AllowDopEmptyFloors);
			SiLogger.LogMessage($"Handled Update Group Floors for group {val.GroupNo}");
		}

		/// <summary>
		///     Updates the floor group a floor is assigned to
		/// </summary>
		/// <param name="val"></param>
		private void HandleUpdateFloorGroup(UpdateFloorGroup val)
		{
			// Only the cache is reloaded; no masks or status are pushed until a later command
			// triggers them.
			FlrCache.ReloadAssignments();
			SiLogger.LogMessage($"Handled Update Floor Group Command for {val.ObjectId}");
		}


		/// <summary>
		/// ChangeFloor is logged and changes no state.
		/// </summary>
		private void HandleChangeFloor(ChangeFloor val)
		{
			SiLogger.LogMessage($"Handled Change Floor: {val.ObjectId}");
		}

		/// <summary>
		///     Logs the addition of a new floor to the Veldadex system.
		/// </summary>
		/// <param name="val"></param>
		private void HandleAddFloor(AddFloor val)
		{
			SiLogger.LogMessage("Handled Add Floor: " + val.ObjectId.AsString());
		}

		/// <summary>
		///     Removes the floor
		/// </summary>
		/// <param name="val"></param>
		private void HandleRemoveFloor(RemoveFloor val)
		{
			// A removed floor can affect any group, so assignments, all DOP masks and the status
			// for every group and floor are refreshed.
			FlrCache.ReloadAssignments();
			Manager.UpdateAllDopGlobalDefaultAccessMasks();
			Manager.UpdateAllDopMasks(0, VeldadexGroup.AllowDopEmptyFloors);
			Manager.SendFloorStatus(0, 0);
			SiLogger.LogMessage("Handled Remove Floor: {0}", val.ObjectId.FloorId());
		}


		/// <summary>
		///     Logs the removal of a DOP
		/// </summary>
		/// <param name="val"></param>
		private void HandleRemoveDop(RemoveDop val)
		{
			SiLogger.LogMessage("Handled Remove Dop: " + val.ObjectId.AsString());
		}


		/// <summary>
		///     Logs the removal of a flooring reporting group
		/// </summary>
		/// <param name="val"></param>
		private void HandleRemoveFloorGroup(RemoveFloorGroup val)
		{
			SiLogger.LogMessage("Handled Remove Floor Group: {0}", val.FloorGroupNo);
		}

		/// <summary>
		///     Updates the time zones of a group.  For now, we are only handling one group.
		/// </summary>
		/// <param name="cmd"></param>
		private void HandleUpdateTimeZone(UpdateTimeZone cmd)
		{
			SiLogger.LogMessage($"Handled UpdateTimeZone: {cmd.SetNo}-{cmd.TimeZone}");
			Tzmgr.LoadTimeZone(cmd.SetNo, cmd.TimeZone);
		}

		/// <summary>
		///     Sends status to the status message queue for the specified object. Since we have a single
		///     group this action requires one of:
		///     - Group Object Status - Request the status of all items
		///     - Terminal (DOP) Object Status - Request the status for a single terminal point
		///     - Floor Object Status - Request the status for a single floor
		/// </summary>
		/// <param name="val"></param>
		private void HandleSendStatus(SendStatus val)
		{
			// ObjectId 0 requests everything. The shared statusParams list gathers entries from
			// the three calls, and they go out as one message only if any were added.
			if (val.ObjectId == 0)
			{
				var statusParams = new List<ParamClass>();
				SiLogger.LogMessage("Received Status Request for All Objects");
				Manager.SendGroupStatus(0, statusParams);
				Manager.SendDopStatus(0, statusParams);
				Manager.SendFloorStatus(0, 0, statusParams);
				if (statusParams.Count > 0)
					Manager.SendDnaStatusMessage(statusParams);
			}
			else
			{
				switch (val.ObjectId.ObjectType())
				{
					case VeldadexStatusType.Terminal:
						SiLogger.LogMessage("Received Status Request for Dop {0}", val.ObjectId.AsString());
						Manager.SendDopStatus(val.ObjectId);
						break;

					case VeldadexStatusType.Floor:
						SiLogger.LogMessage("Received Status Request for Floor {0}", val.ObjectId.AsString());
						// A floor request is sent with group 0, unlike the group case, which
						// passes its own group number.
						Manager.SendFloorStatus(0, val.ObjectId.FloorId());
						break;

					case VeldadexStatusType.Group:
						/* also sends all terminals and floors if assigned to 0 */
						SiLogger.LogMessage("Received Status Request for Group {0}", val.ObjectId.GroupNo());
						var statusParams = new List<ParamClass>();
						var grpNo = val.ObjectId.GroupNo();
						Manager.SendDopStatus(Util.MakeGroupKey(grpNo));
						Manager.SendGroupStatus(grpNo, statusParams);
						Manager.SendFloorStatus(grpNo, 0, statusParams);
						if (statusParams.Count > 0)
							Manager.SendDnaStatusMessage(statusParams);
						break;
				}
			}
		}

		private void CreateDriverMutex()
		{
			_cancelMutex = new CancellationTokenSource();
			// The mutex is created and released on this same task because mutex ownership belongs
			// to the acquiring thread, and ReleaseMutex must be called from that thread. The loop
			// keeps the thread alive until Stop cancels it.
			_mutexTask = Task.Run(() =>
			{
				SiLogger.LogMessage("Creating Driver Mutex");
				CreateMutex();
				while (!_cancelMutex.IsCancellationRequested)
				{
					Thread.Sleep(50);
				}

				SiLogger.LogMessage("Releasing Driver Mutex");
				ReleaseMutex();
			});
		}

		private void CreateMutex()
		{
			// The rule grants full control to the Everyone SID, and the Global\ prefix makes the
			// mutex visible across sessions, so processes under other accounts can open it.
			var accessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl,
				AccessControlType.Allow);
			var mutexSec = new MutexSecurity();
			mutexSec.AddAccessRule(accessRule);
			// Initial ownership is requested, but the createdNew result is discarded. If the mutex
			// already existed, this thread does not own it, and the later ReleaseMutex call throws
			// into the catch below.
			_mutex = new Mutex(true, @"Global\PrilaRio.Veldadex.Driver", out _, mutexSec);
		}

		private void ReleaseMutex()
		{
			// The null check turns a second release into a no-op. If the release throws, _mutex
			// keeps its value and the exception is only logged.
			if (_mutex != null)
			{
				try
				{
					_mutex.ReleaseMutex();
					_mutex.Dispose();
					_mutex = null;
				}
				catch (Exception ex)
				{
					SiLogger.LogException("Shutting down - Releasing Mutex", ex);
				}
			}
		}

		/// <summary>
		/// Only logs the change; the cache and manager hold their own references to Tzmgr.
		/// </summary>
		private void TimeZoneChanged(object sender, DnaTimeZoneChangeArgs args)
		{
			SiLogger.LogMessage("Detected Timezone Change {0}-{1} : {2}", args.TimeSet, args.TimeZone, args.IsActive ? "Active" : "Inactive");
		}
	}
}
