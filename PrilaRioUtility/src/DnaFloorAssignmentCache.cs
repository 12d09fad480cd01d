/*
 * Keeps an in-memory copy of floor assignment rows from the database in three lists: access-level
 * floors, group floors and DOP floors. The first public call that finds nothing loaded fills all
 * three through LoadAssignments, and ReloadAssignments refreshes them on demand. Most query
 * methods filter one list under a shared lock and return a new list, so callers never enumerate
 * the cached lists directly. The lock and unlock methods change override values in both the cache
 * and the database. GetDopMask and FloorOpenings combine a keycard's assignments with the time
 * zone manager to work out which floors are open right now.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using PrilaRio.Data;
using PrilaRio.DNAFusion;
using Veldadex.Messages.Enums;

namespace PrilaRio.Utility
{
    public class DnaFloorAssignmentCache
    {
        /// <summary>
        /// Guards the three lists below, and every read or reload of them takes it. Because C#
        /// locks are reentrant, GetDopMask can call AssignedFloors while already holding this lock.
        /// </summary>
        private readonly object _accessLock = new object();
        /// <summary>
        /// Rows from the access-level query, matched by GroupID and DopId; only the destination
        /// time zones carry values and the source zones are 0.
        /// </summary>
        internal List<FloorAssignments> AccessLevelFloorAssignments;
        /// <summary>
        /// All Veldadex_DopFloors rows, loaded through Entity Framework and read by
        /// DopsUsingTimeZone and DopFloors.
        /// </summary>
        internal List<Veldadex_DopFloors> DopFloorAssignments;
        /// <summary>
        /// Rows of Veldadex.GroupFloors ordered by State and then FloorId, with DopId and DoorId
        /// selected as 0. The override methods change these objects in place.
        /// </summary>
        internal List<FloorAssignments> GroupFloorAssignments;

        /// <summary>
        /// Decides whether a time zone is active at a given moment; GetDopMask and FloorOpenings
        /// ask it for each zone.
        /// </summary>
        private readonly DnaTimeZoneManager _tzMgr;

        public DnaFloorAssignmentCache(DnaTimeZoneManager tzMgr)
        {
            AssignmentsLoaded = false;
            _tzMgr = tzMgr;
        }

        /// <summary>
        /// Set only after LoadAssignments has filled all three lists. While it is false, each
        /// public reader loads first: GetDopMask and FloorOpenings do so indirectly through
        /// AssignedFloors.
        /// </summary>
        private bool AssignmentsLoaded { get; set; }

        /// <summary>
        /// Forces a fresh read from the database whether or not the cache is already loaded,
        /// replacing every list.
        /// </summary>
        public void ReloadAssignments()
        {
            LoadAssignments();
        }

        /// <summary>
        /// Collects every nonzero time zone that a group references in its front, rear and source
        /// columns, then removes duplicates. Example: rows for group 3 with FrontTZ 5, RearTZ 0,
        /// SrcFrontTZ 5 and SrcRearTZ 7 yield [5, 7], because 0 is skipped and the repeated 5 is
        /// dropped.
        /// </summary>
        public List<uint> UsedTimeZones(int groupNo)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }
            List<uint> timeZones;
            lock (_accessLock)
            {
                timeZones = GroupFloorAssignments.Where(f => f.GroupID == groupNo && f.FrontTZ != 0).Select(r => r.FrontTZ).ToList();
                timeZones.AddRange(GroupFloorAssignments.Where(f => f.GroupID == groupNo && f.RearTZ != 0).Select(r => r.RearTZ).ToList());
                // FrontTZ and RearTZ are the destination zones; the source zones follow.
                timeZones.AddRange(GroupFloorAssignments.Where(f => f.GroupID == groupNo && f.SrcFrontTZ != 0).Select(r => r.SrcFrontTZ).ToList());
                timeZones.AddRange(GroupFloorAssignments.Where(f => f.GroupID == groupNo && f.SrcRearTZ != 0).Select(r => r.SrcRearTZ).ToList());
            }
            return timeZones.Distinct().ToList();
        }

        /// <summary>
        /// Finds the DOPs that have any floor row whose FrontTz or RearTz equals the zone, giving
        /// one DopKey per group, floor and DOP. Distinct relies on DopKey's equality to drop
        /// repeats.
        /// </summary>
        public List<DopKey> DopsUsingTimeZone(uint timeZone)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }
            List<DopKey> dops;
            lock (_accessLock)
            {
                dops = DopFloorAssignments
                    .Where(f => f.FrontTz == timeZone || f.RearTz == timeZone)
                    .Select(f => new DopKey(f.GroupId, f.FloorId, f.DopId)).Distinct().ToList();
            }
            return dops;
        }

        /// <summary>
        /// Returns the rows of one DOP in the given system state, sorted by DestFloorId. The state
        /// enum is compared as its integer value.
        /// </summary>
        public List<Veldadex_DopFloors> DopFloors(DopKey dop, VeldadexSystemState state)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }
            List<Veldadex_DopFloors> dopFloors;
            lock (_accessLock)
            {
                dopFloors = DopFloorAssignments.Where(f => f.GroupId == dop.GroupId && f.FloorId == dop.FloorId && f.DopId == dop.DopId && f.State == (int)state).OrderBy(f => f.DestFloorId).ToList();
            }
            return dopFloors;
        }

        /// <summary>
        /// Returns the distinct ids of groups that have any row for the floor. Unlike
        /// GroupsWithFloor, a group with rows in several states appears only once.
        /// </summary>
        public List<int> GroupsUsingFloor(int floorId)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }
            List<int> groups;
            lock (_accessLock)
            {
                groups = GroupFloorAssignments.Where(gf => gf.FloorId == floorId).Select(gf => gf.GroupID).Distinct().ToList();
            }
            return groups;
        }

        /// <summary>
        /// Reads the Veldadex_DOP table directly in a fresh context instead of using the cache. It
        /// matches on floor and DOP id but not on the key's group, so every group owning that DOP
        /// is returned.
        /// </summary>
        public List<int> GroupsUsingDop(DopKey key)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }
            List<int> groups;
            using (dnaModel model = Dna.DNAFusionDB())
            {
                groups = model.Veldadex_DOP.Where(gd => gd.FloorId == key.FloorId && gd.Id == key.DopId).Select(r => r.GroupId).Distinct().ToList();
            }
            return groups;
        }

        /// <summary>
        /// Returns the floors of the group where the zone appears in any of the four time zone
        /// columns checked; each floor id appears once.
        /// </summary>
        public List<int> GroupFloorsWithZone(int groupNo, uint timeZone)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }
            lock (_accessLock)
            {
                return GroupFloorAssignments.Where(
                    f =>
                        f.GroupID == groupNo &&
                        (f.FrontTZ == timeZone || f.RearTZ == timeZone || f.DestFrontTz == timeZone ||
                         f.DestRearTz == timeZone)).Select(f => f.FloorId).Distinct().ToList();
            }
        }

        /// <summary>
        /// Returns a new list, but its elements are the cached objects themselves, so edits made by
        /// the override methods show up in them.
        /// </summary>
        public List<FloorAssignments> GroupFloors(int groupNo)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }
            lock (_accessLock)
            {
                return GroupFloorAssignments.Where(f => f.GroupID == groupNo).ToList();
            }
        }

        /// <summary>
        /// Unlike GroupsUsingFloor, this keeps duplicates: a group with two rows for the floor is
        /// listed twice.
        /// </summary>
        public List<int> GroupsWithFloor(int floorNo)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }
            lock (_accessLock)
            {
                return GroupFloorAssignments.Where(f => f.FloorId == floorNo).Select(f => f.GroupID).ToList();
            }
        }

        /// <summary>
        /// Sets the override to 1, with the given expiry, on the floor's HoldOpen rows. Every
        /// matching cached row changes, but in the database only the first matching
        /// Veldadex_GroupFloors row is updated, and nothing is saved if none exists. The cache
        /// changes before SaveChanges, so if saving throws, the cached rows keep the new values.
        /// </summary>
        public void UnlockFloor(int groupNo, int floorNo, DateTime? expires)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }
            lock (_accessLock)
            {
                foreach (FloorAssignments f in GroupFloorAssignments.Where(f => f.GroupID == groupNo && f.FloorId == floorNo && f.State == (int)VeldadexSystemState.HoldOpen))
                {
                    f.Override = 1;
                    f.OverrideExpires = expires;
                }
                using (dnaModel model = Dna.DNAFusionDB())
                {
                    Veldadex_GroupFloors groupFloor = model.Veldadex_GroupFloors.FirstOrDefault(f => f.GroupId == groupNo && f.FloorId == floorNo && f.State == (int)VeldadexSystemState.HoldOpen);
                    if (groupFloor != null)
                    {
                        groupFloor.Override = 1;
                        groupFloor.OverrideExpires = expires;
                        model.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same steps as UnlockFloor with an override of -1: it touches only HoldOpen
        /// rows, changing every matching cached row and the first matching database row.
        /// </summary>
        public void LockFloor(int groupNo, int floorNo, DateTime? expires)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }
            lock (_accessLock)
            {
                foreach (FloorAssignments f in GroupFloorAssignments.Where(f => f.GroupID == groupNo && f.FloorId == floorNo && f.State == (int)VeldadexSystemState.HoldOpen))
                {
                    f.Override = -1;
                    f.OverrideExpires = expires;
                }
                using (dnaModel model = Dna.DNAFusionDB())
                {
                    Veldadex_GroupFloors groupFloor = model.Veldadex_GroupFloors.FirstOrDefault(f => f.GroupId == groupNo && f.FloorId == floorNo && f.State == (int)VeldadexSystemState.HoldOpen);
                    if (groupFloor != null)
                    {
                        groupFloor.Override = -1;
                        groupFloor.OverrideExpires = expires;
                        model.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Resets the override to 0 and clears its expiry on the same HoldOpen rows in cache and
        /// database, undoing UnlockFloor or LockFloor.
        /// </summary>
        public void ResumeNormalState(int groupNo, int floorNo)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }
            lock (_accessLock)
            {
                foreach (FloorAssignments f in GroupFloorAssignments.Where(f => f.GroupID == groupNo && f.FloorId == floorNo && f.State == (int)VeldadexSystemState.HoldOpen))
                {
                    f.Override = 0;
                    f.OverrideExpires = null;
                }
                using (dnaModel model = Dna.DNAFusionDB())
                {
                    Veldadex_GroupFloors groupFloor = model.Veldadex_GroupFloors.FirstOrDefault(f => f.GroupId == groupNo && f.FloorId == floorNo && f.State == (int)VeldadexSystemState.HoldOpen);
                    if (groupFloor != null)
                    {
                        groupFloor.Override = 0;
                        groupFloor.OverrideExpires = null;
                        model.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Builds two 129-bit masks, one bit per floor number from 0 to 128, where a set bit means
        /// closed. Both start all true, and each floor with an active assignment is cleared. A
        /// floor number outside that range makes BitArray.Set throw. If the keycard has no groups,
        /// AssignedFloors returns null and both masks stay fully set.
        /// </summary>
        public void GetDopMask(int keycardId, int groupId, uint dopKey, out BitArray frontMatrix, out BitArray rearMatrix)
        {
            frontMatrix = new BitArray(129, true);
            rearMatrix = new BitArray(129, true);
            Dictionary<int, bool> frontFloors = new Dictionary<int, bool>();
            Dictionary<int, bool> rearFloors = new Dictionary<int, bool>();
            lock (_accessLock)
            {
                // Called while this thread already holds the lock, so the nested lock inside
                // AssignedFloors succeeds at once.
                List<FloorAssignments> assignments = AssignedFloors(keycardId, groupId, dopKey);
                if (assignments != null)
                {
                    // One timestamp serves the whole pass, so every zone is judged at the same
                    // moment.
                    DateTime dt = DateTime.Now;
                    foreach (FloorAssignments fa in assignments)
                    {
                        int floor = fa.FloorId;
                        // A floor already found active stays active; only a missing or false entry
                        // is checked again, so any one active assignment opens the floor. Example:
                        // rows for floor 4 with an inactive and then an active FrontTZ end as
                        // true, while in the reverse order the second row is skipped.
                        if (!frontFloors.ContainsKey(floor) || frontFloors[floor] == false)
                        {
                            frontFloors[floor] = _tzMgr.IsTimeZoneActive(fa.FrontTZ, dt);
                        }
                        // A rear zone of 0 adds no rear entry, which leaves that floor's rear bit
                        // set.
                        if (fa.RearTZ > 0)
                        {
                            if (!rearFloors.ContainsKey(floor) || rearFloors[floor] == false)
                            {
                                rearFloors[floor] = _tzMgr.IsTimeZoneActive(fa.RearTZ, dt);
                            }
                        }
                    }
                }
            }
            // The masks are filled after the lock is released; only the local dictionaries are
            // read here.
            foreach (KeyValuePair<int, bool> floorActive in frontFloors)
            {
                if (floorActive.Value)
                {
                    frontMatrix.Set(floorActive.Key, false);
                }
            }
            foreach (KeyValuePair<int, bool> floorActive in rearFloors)
            {
                if (floorActive.Value)
                {
                    rearMatrix.Set(floorActive.Key, false);
                }
            }
        }
        /// <summary>
        /// Returns the keycard's access-level rows for one DOP across all of its groups, or null
        /// when the keycard belongs to no group, so callers must test for null rather than for an
        /// empty list. The group lookup runs against the database outside the lock.
        /// </summary>
        public List<FloorAssignments> AssignedFloors(uint keycardId, uint dopKey)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }
            List<FloorAssignments> assigned = null;
            using (dnaModel model = Dna.DNAFusionDB())
            {
                List<int> groupIds = model.PersonnelGroupAccessLevels.Where(a => a.KeyCardID == keycardId).Select(s => s.GroupID).ToList();
                if (groupIds.Count > 0)
                {
                    // Read under the lock, like the overload taking a group id, so a reload cannot
                    // clear the list while it is enumerated.
                    lock (_accessLock)
                    {
                        assigned = AccessLevelFloorAssignments.Where(fa => groupIds.Contains(fa.GroupID) && fa.DopId == dopKey).ToList();
                    }
                }
            }
            return assigned;
        }
        /// <summary>
        /// Produces one encoded value per assigned floor: the floor number in the low bits, plus
        /// 0x01000000 if its destination front zone is active and 0x02000000 if its rear zone is
        /// active. Rows for the same floor are ORed together, so any active row sets the flag.
        /// Example: floor 5 with rows (front active, rear inactive) and (front inactive, rear
        /// active) yields 0x03000005.
        /// </summary>
        public List<uint> FloorOpenings(uint keycardId, uint dopKey)
        {
            Dictionary<int, uint> floorMasks = new Dictionary<int, uint>();
            // Remembers each zone's result for this call only. Front and rear zones share the
            // cache, since the result depends only on the zone number and the time.
            Dictionary<uint, bool> tzCache = new Dictionary<uint, bool>();
            // A null result, meaning the keycard has no groups, leaves the dictionary empty, so an
            // empty list is returned.
            List<FloorAssignments> assignments = AssignedFloors(keycardId, dopKey);
            DateTime dt = DateTime.Now;
            if (assignments != null)
            {
                foreach (FloorAssignments fa in assignments)
                {
                    bool frontActive;
                    if (tzCache.ContainsKey((uint)fa.DestFrontTz))
                    {
                        frontActive = tzCache[(uint)fa.DestFrontTz];
                    }
                    else
                    {
                        frontActive = _tzMgr.IsTimeZoneActive((uint)fa.DestFrontTz, dt);
                        tzCache[(uint)fa.DestFrontTz] = frontActive;
                    }
                    bool rearActive;
                    if (tzCache.ContainsKey((uint)fa.DestRearTz))
                    {
                        rearActive = tzCache[(uint)fa.DestRearTz];
                    }
                    else
                    {
                        rearActive = _tzMgr.IsTimeZoneActive((uint)fa.DestRearTz, dt);
                        tzCache[(uint)fa.DestRearTz] = rearActive;
                    }
                    uint mask = FloorOpenMask(fa.FloorId, frontActive, rearActive);
                    if (floorMasks.ContainsKey(fa.FloorId))
                    {
                        floorMasks[fa.FloorId] |= mask;
                    }
                    else
                    {
                        floorMasks[fa.FloorId] = mask;
                    }
                }
            }
            return floorMasks.Values.ToList();
        }
        
        /// <summary>
        /// Example: floor 12 with only the front active gives 0x0100000C.
        /// </summary>
        private uint FloorOpenMask(int floorNo, bool frontActive, bool rearActive)
        {
            return (uint)((rearActive ? 0x02000000 : 0x00000000) | (frontActive ? 0x01000000 : 0x00000000) | (uint)floorNo);
        }

        /// <summary>
        /// Restricts AssignedFloors to one group, and only when the keycard belongs to it. It
        /// returns null if the keycard has no groups at all, and an empty list if it has groups but
        /// not this one. Unlike the other overload, it holds the lock during the database query.
        /// </summary>
        public List<FloorAssignments> AssignedFloors(int keycardId, int groupId, uint dopKey)
        {
            if (!AssignmentsLoaded)
            {
                LoadAssignments();
            }
            List<FloorAssignments> assigned = null;
            lock (_accessLock)
            {
                using (dnaModel model = Dna.DNAFusionDB())
                {
                    List<int> groupIds = model.PersonnelGroupAccessLevels.Where(a => a.KeyCardID == keycardId).Select(s => s.GroupID).ToList();
                    if (groupIds.Count > 0)
                    {
                        assigned = AccessLevelFloorAssignments.Where(fa => groupIds.Contains(fa.GroupID) && fa.GroupID == groupId && fa.DopId == dopKey).ToList();
                    }
                }
            }
            return assigned;
        }
        /// <summary>
        /// Replaces all three lists under the lock, so no reader sees a half-loaded cache. The old
        /// lists are cleared first; if a query then throws, those lists stay empty and
        /// AssignmentsLoaded keeps its earlier value.
        /// </summary>
        private void LoadAssignments()
        {
            lock (_accessLock)
            {
                AccessLevelFloorAssignments?.Clear();
                GroupFloorAssignments?.Clear();
                using (dnaModel model = Dna.DNAFusionDB())
                {
                    // Joins access-level floor groups to their floors and to AccessLevelGroup rows
                    // with SrcSystem 12. It keeps levels whose ValidFrom has passed and whose
                    // ValidTo is either not yet reached or earlier than the fixed cutoff in the
                    // query. Columns map by name onto FloorAssignments, and the source zones are
                    // selected as 0.
                    AccessLevelFloorAssignments = model.Database.SqlQuery<FloorAssignments>(@"SELECT AG.GroupID
                                                                                    ,0 [State]
                                                                                    ,LFG.DopId
                                                                                    ,FGF.FloorId
                                                                                    ,LFG.DoorId
	                                                                                ,0 [SrcFrontTz]
	                                                                                ,0 [SrcRearTz]
	                                                                                ,FGF.FrontTZ [DestFrontTz]
	                                                                                ,FGF.RearTZ [DestRearTz]
                                                                                    FROM [Veldadex.LevelFloorGroups] LFG
                                                                                    INNER JOIN [Veldadex.AccessLevel] AL ON (LFG.LevelKey = AL.ID)
                                                                                    INNER JOIN [Veldadex.FloorGroupFloors] FGF ON (LFG.FloorGroupId = FGF.ID)
                                                                                    INNER JOIN [Veldadex.FloorGroups] FG ON (FGF.ID = FG.Id)
                                                                                    INNER JOIN [Veldadex.Floors] F ON (FGF.FloorId = F.Id)
                                                                                    INNER JOIN [AccessLevelGroup] AG ON (
                                                                                        AL.ID = AG.SSPAccessLevel
                                                                                        AND SrcSystem = 12
                                                                                        )
                                                                                    WHERE 
                                                                                    AL.ValidFrom <= GETDATE()
                                                                                    AND (AL.ValidTo < '2000-01-01 01:00:00' OR AL.ValidTo >= GETDATE())").ToList();

                    // Reads every group floor row together with its override values; DopId and
                    // DoorId are selected as 0.
                    GroupFloorAssignments = model.Database.SqlQuery<FloorAssignments>(@"SELECT GroupId [GroupId]
                                                                                               ,[State]
	                                                                                           ,0 [DopId]
	                                                                                           ,[FloorId]
	                                                                                           ,0 [DoorId]
                                                                                               ,[SrcFrontTz]
	                                                                                           ,[SrcRearTz]
	                                                                                           ,[DestFrontTz]
	                                                                                           ,[DestRearTz]
                                                                                               ,[OverRide]
                                                                                               ,[OverRideExpires]		
                                                                                        FROM [Veldadex.GroupFloors] 
                                                                                        ORDER BY [State], FloorID").ToList();
                    DopFloorAssignments = model.Veldadex_DopFloors.ToList();
                    // Set last, only after all three lists have been assigned.
                    AssignmentsLoaded = true;
                }
            }
        }
    }
}
