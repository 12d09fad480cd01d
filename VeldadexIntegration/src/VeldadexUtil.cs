using System;
using System.Collections.Generic;
using System.Linq;
using Veldadex.Messages.Enums;
using PrilaRio.Data;
using PrilaRio.DNAFusion;
using PrilaRio.Utility;
using SmartInspectLogging;

namespace Veldadex.Integration
{
    public static class VeldadexUtil
    {
        /// <summary>
        /// Builds one mask per zero-based floor the DOP serves in this state. Bit 1 is front access
        /// and bit 2 is rear access, both taken from the time zones unless the emergency override
        /// applies.
        /// </summary>
        public static List<uint> CreateDopDefaultAccessMasks(DopKey dop, VeldadexSystemState state, DnaFloorAssignmentCache floorCache, DnaTimeZoneManager timeZoneMgr = null)
        {
            var now = DateTime.Now;
            if (timeZoneMgr == null)
                timeZoneMgr = new DnaTimeZoneManager(0);

            // DestFloorId is one based, so it is moved to a zero-based list index. The override
            // lookup below adds the 1 back to compare with FloorId.
            var flrInfo = floorCache.DopFloors(dop, state).Select(f => new { FloorId = f.DestFloorId - 1, FrontTz = (uint)f.FrontTz, RearTz = (uint)f.RearTz }).ToList();
            var maxFloor = flrInfo.Any() ? flrInfo.Max(f => f.FloorId) + 1 : 0;
            // Returns null, not an empty list, when the DOP serves no floors in this state.
            List<uint> floorData = maxFloor > 0 ? Enumerable.Repeat((uint)0, maxFloor).ToList() : null;
            if (maxFloor > 0)
            {
                // This is built before the loop but is only enumerated in EmergencyOneFloor. It
                // keeps every row with a nonzero override that has not expired, as the other mask
                // builders do.
                var activeOverrides = floorCache.GroupFloors(dop.GroupId).Where(f => f.Override != 0 && (f.OverrideExpires == null || f.OverrideExpires > now));
                foreach (var flr in flrInfo) 
                {
                    uint val = 0;
                    var overrideApplied = false;
                    if (state == VeldadexSystemState.EmergencyOneFloor)
                    {
                        var floorOvrd = activeOverrides.FirstOrDefault(f => f.FloorId == flr.FloorId + 1);
                        // Only in EmergencyOneFloor does an override value of 1 grant both front
                        // and rear regardless of time zones. Every other state, and every
                        // other override value, uses the time zones.
                        if (floorOvrd != null && floorOvrd.Override == 1)
                        {
                            val = (uint)(DopSides.DstFront | DopSides.DstRear);
                            overrideApplied = true;
                        }
                    }

                    if (!overrideApplied) //if no override
                    {
                        val = (uint)(timeZoneMgr.IsTimeZoneActive(flr.FrontTz, now) ? DopSides.DstFront : 0);
                        val |= (uint)(timeZoneMgr.IsTimeZoneActive(flr.RearTz, now) ? DopSides.DstRear : 0);
                    }

                    if (floorData != null) 
                        floorData[flr.FloorId] = val; 
                }
            }
            return floorData;
        }

        public static bool HasGlobalDops(int groupNo)
        {
            // groupNo is not used in the query. The result is true if any DOP in any group is
            // shared.
            using (var db = Dna.DNAFusionDB())
            {
                return db.Veldadex_DOP.Any(r => r.Shared == 1);
            }
        }

        /// <summary>
        /// Old method based on group Veldadex_DOP.
        /// </summary>
        public static bool HasGlobalDopsOld(int groupNo)
        {
            using (var db = Dna.DNAFusionDB())
            {
                var query =
                    from kdop in db.Veldadex_DOP
                    group kdop by new { kdop.FloorId, kdop.Id } into g
                    select new { key = g.Key, IsShared = g.Max(k => k.Shared), Cnt = g.Count() };
                // A (FloorId, Id) DOP counts as shared only when it appears in more than one group
                // and at least one of its rows has Shared set.
                var query2 = query.Where(kdop => kdop.Cnt > 1 && kdop.IsShared == 1);

                return (from d in db.Veldadex_DOP
                        join j in query2 on new { a = d.FloorId, b = d.Id } equals new { a = j.key.FloorId, b = j.key.Id }
                        select d.GroupId).Distinct().Contains(groupNo);
            }
        }

        /// <summary>
        /// Find all groups that contain a DOP (floorId, dopId pair)
        /// </summary>
        public static List<uint> GroupsContainingDop(int floorId, int dopId)
        {
            List<uint> grpNos;
            using (var db = Dna.DNAFusionDB())
            {
                // groups that contain this dop
                grpNos = (db.Veldadex_DOP.Where(g => g.FloorId == floorId && g.Id == dopId).Select(g => g.GroupId).ToList()).Distinct().Select(i => (uint)i).ToList();
            }
            return grpNos;
        }

        /// <summary>
        /// Get the destination floor mask to be used for local call BCN messages
        /// for floors not serviced by the DOP.
        /// </summary>
        public static List<uint> CreateDefaultAccessMasks(int groupNo, VeldadexSystemState state, DnaTimeZoneManager timeZoneMgr = null)
        {
            SiLogger.LogMessage(string.Format("CDAM: {0} - {1}", groupNo, state));

            var result = new List<uint>();
            // One timestamp is used for every expiry comparison, so all rows are judged against
            // the same moment.
            var baseLineDate = DateTime.Now;
            
            //verify group number is valid
            using (var db = Dna.DNAFusionDB())
            {
                // An unknown group id returns an empty list without building a time zone manager.
                if (db.Veldadex_Groups.FirstOrDefault(kg=>kg.Id == groupNo) == null)
                    return result;
            
                if (timeZoneMgr == null)
                    timeZoneMgr = new DnaTimeZoneManager(0);
                
                var globalFloorData =
                    (from g in db.Veldadex_GroupFloors
                     where g.GroupId == groupNo
                     where g.State == (int)state
                     select new GlobalFloorData()
                     {
                         Floor = g.FloorId - 1,
                         FrontTZ = g.DestFrontTz,
                         RearTZ = g.DestRearTz,
                         SrcFrontTZ = g.SrcFrontTz,
                         SrcRearTZ = g.SrcRearTz,
                         Override = (g.Override != 0 ? (g.OverrideExpires != null ? (g.OverrideExpires > baseLineDate ? g.Override : 0) : g.Override) : 0)
                     });

                result = FillGlobalFloorData(groupNo, globalFloorData.ToList(), timeZoneMgr);
            }
            return result;
        }
        
        /// <summary>
        /// Reads floors of every group in this state. groupNo only sets which group's rows are used
        /// first when several groups share a floor.
        /// </summary>
        public static List<uint> CreateDefaultAccessMasksGlobal(int groupNo, VeldadexSystemState state, DnaTimeZoneManager timeZoneMgr = null)
        {
            SiLogger.LogMessage(string.Format("CDAM: AllGroups - {0}", state));

            var result = new List<uint>();
            var baseLineDate = DateTime.Now;
            
            using (var db = Dna.DNAFusionDB())
            {
                if (timeZoneMgr == null)
                    timeZoneMgr = new DnaTimeZoneManager(0);
                
                var globalFloorData =
                    (from g in db.Veldadex_GroupFloors
                     where g.State == (int)state
                     select new GlobalFloorData()
                     {
                         GroupId = g.GroupId,
                         Floor = g.FloorId - 1,
                         FrontTZ = g.DestFrontTz,
                         RearTZ = g.DestRearTz,
                         SrcFrontTZ = g.SrcFrontTz,
                         SrcRearTZ = g.SrcRearTz,
                         Override = (g.Override != 0 ? (g.OverrideExpires != null ? (g.OverrideExpires > baseLineDate ? g.Override : 0) : g.Override) : 0)
                     });

                result = FillGlobalFloorData(groupNo, globalFloorData.ToList(), timeZoneMgr);
            }
            return result;
        }

        internal static List<uint> FillGlobalFloorData(int groupNo, IList<GlobalFloorData> floors, DnaTimeZoneManager timeZoneMgr)
        {
            var result = new List<uint>();
            // Caches IsTimeZoneActive per time zone id, so each zone is checked once against one
            // shared currTime. A RearTZ or SrcRearTZ of 0 is never looked up.
            var validTimeZones = new Dictionary<int, bool>();
            var processedFloors = new HashSet<int>();
            var currTime = DateTime.Now;
            // Floor is zero based, so the list length is the highest floor plus one. For example,
            // floors 0, 3 and 7 give 8 entries, and floors with no row stay 0. An empty input
            // gives an empty list.
            var maxFloor = floors.Any() ? floors.Max(f => f.Floor) + 1 : 0;
            result.AddRange(Enumerable.Repeat((uint)0, maxFloor));
            
            //fill the validTimeZones reference list with used timezones, 2 passes
            //   first is the current group timezones (the normal graph) 
            //   second pass is everything else - the global aspect (overrides and alevel states)
            //       expect that most of the time we won't need (but for consistency, do it anyways)
            for (int a = 0; a < 2; a++)
            {
                // Pass 0 takes this group's rows and pass 1 takes every other group's. A floor
                // handled in pass 0 is skipped in pass 1, so the caller's group always decides a
                // shared floor. For any other group, the first row in list order wins.
                foreach (var floor in a == 0 ? floors.Where(f => f.GroupId == groupNo) : floors.Where(f => f.GroupId != groupNo))
                {
                    if (processedFloors.Contains(floor.Floor))
                        continue;
                    processedFloors.Add(floor.Floor);
                    
                    SiLogger.LogMessage(string.Format("Group: {0} Floor:{1} Front: {2}, Rear: {3}, SrcFront: {4}, SrcRear: {5} Override: {6}",
                        floor.GroupId, floor.Floor, floor.FrontTZ, floor.RearTZ, floor.SrcFrontTZ, floor.SrcRearTZ, floor.Override));
                    
                    if (floor.Override == 0)
                    {
                        if (validTimeZones.ContainsKey(floor.FrontTZ) == false)
                            validTimeZones[floor.FrontTZ] = timeZoneMgr.IsTimeZoneActive((uint)floor.FrontTZ, currTime);

                        if (floor.RearTZ > 0 && validTimeZones.ContainsKey(floor.RearTZ) == false)
                            validTimeZones[floor.RearTZ] = timeZoneMgr.IsTimeZoneActive((uint)floor.RearTZ, currTime);
                    }
                    //always process src timezone (when setting auth masks)
                    if (validTimeZones.ContainsKey(floor.SrcFrontTZ) == false)
                        validTimeZones[floor.SrcFrontTZ] = timeZoneMgr.IsTimeZoneActive((uint)floor.SrcFrontTZ, currTime);

                    if (floor.SrcRearTZ > 0 && validTimeZones.ContainsKey(floor.SrcRearTZ) == false)
                        validTimeZones[floor.SrcRearTZ] = timeZoneMgr.IsTimeZoneActive((uint)floor.SrcRearTZ, currTime);

                    //at this point we know whether floors op through each timezone enumerate across the group floors, setting the destination mask
                    //these fields, having already been filtered can now be used for this particular group and floor
                    if (floor.Override == 0 
                            ? validTimeZones[floor.FrontTZ] == true
                            : floor.Override > 0)
                        result[floor.Floor] = (uint)DopSides.DstFront;
                    
                    if (floor.Override == 0 
                            ? floor.RearTZ > 0 && validTimeZones[floor.RearTZ] == true
                            : floor.Override > 0)
                        result[floor.Floor] |= (uint)DopSides.DstRear;

                    // Expected Source Call Authentication Masks
                    if (floor.SrcFrontTZ > 0 && validTimeZones[floor.SrcFrontTZ] == true)
                        result[floor.Floor] |= (uint)DopSides.SrcFront;

                    if (floor.SrcRearTZ > 0 && validTimeZones[floor.SrcRearTZ] == true)
                        result[floor.Floor] |= (uint)DopSides.SrcRear;
                }
            }

            return result;
        }
    }
}
