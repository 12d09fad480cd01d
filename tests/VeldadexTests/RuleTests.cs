/*
 * Tests that seed the host database through HostFolder.Sql and then check the rules the Veldadex
 * commands use. They compute group-wide and per-DOP default access masks with VeldadexUtil, merge
 * a card's floor openings with DnaFloorAssignmentCache, build the floor status a manager reports,
 * and dispatch an unknown command. Every test inserts the Always interval, so zone 1 is active and
 * zone 2 is not. Override expiry is tested against Yesterday and Tomorrow, which are fixed when
 * the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PrilaRio.DNAFusion;
using PrilaRio.Utility;
using Veldadex.Integration;
using Veldadex.Messages.Enums;
using Xunit;

namespace VeldadexTests
{
    /// <summary>
    /// The rules the commands rest on: masks, floor openings, floor status, dispatch.
    /// </summary>
    public class RuleTests
    {
        // zone 1 is always active; zone 2 has no interval, so it never is
        const string Always = "INSERT INTO [TimeZoneIntervals] VALUES (0, 1, '2000-01-01 00:00:00', '2100-01-01 00:00:00');";
        /// <summary>
        /// Formatted for SQL datetime columns; an override or access level ending at Yesterday has
        /// already expired during the test, one ending at Tomorrow has not.
        /// </summary>
        static readonly string Yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");
        static readonly string Tomorrow = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");

        [Fact]
        public void GlobalFloorMasksLetTheOwnGroupDecideAndOverridesWin()
        {
            using var host = new HostFolder();
            // GroupId, FloorId, SrcFrontTz, SrcRearTz, DestFrontTz, DestRearTz, Override, OverrideExpires
            HostFolder.Sql(Always + "INSERT INTO [Veldadex.GroupFloors] (GroupId, FloorId, SrcFrontTz, SrcRearTz, DestFrontTz, DestRearTz, Override, OverrideExpires, State) VALUES " +
                "(2, 1, 0, 0, 1, 0, 0, NULL, 2)," +            // group 2's row comes first,
                "(1, 1, 0, 0, 2, 0, 0, NULL, 2)," +            // but group 1's (closed) decides
                "(1, 2, 0, 0, 1, 1, 0, NULL, 2)," +            // front bit 1, rear bit 2
                "(1, 3, 1, 1, 2, 0, 0, NULL, 2)," +            // source bits 3 and 4
                "(1, 4, 0, 0, 2, 0, 1, NULL, 2)," +            // override > 0 opens both sides
                "(1, 5, 1, 0, 1, 1, -1, NULL, 2)," +           // override < 0 closes both, source stays
                $"(1, 6, 0, 0, 2, 0, 1, '{Yesterday}', 2)," +  // an expired override counts for nothing
                "(2, 8, 0, 0, 1, 0, 0, NULL, 2);");            // only group 2 has floor 8; no floor 7

            // Index is floor minus one. Floor 1 is 0 because group 1's closed zone 2 decides over
            // group 2's open row. Floor 2 is 1+2=3, floor 3 is 8+16=24 from the source zones.
            // Floor 4's override gives 3, floor 5's negative override leaves only source front 8,
            // floor 6's expired override falls back to closed zone 2, floor 7 has no row, and
            // floor 8 is 1 from group 2's row.
            Assert.Equal(new uint[] { 0, 3, 24, 3, 8, 0, 0, 1 },
                VeldadexUtil.CreateDefaultAccessMasksGlobal(1, VeldadexSystemState.CarCallsRegistered, new DnaTimeZoneManager(0)));
        }

        [Fact]
        public void DopMasksHaveOneEntryPerFloorAndOverrideOnlyInEmergency()
        {
            using var host = new HostFolder();
            HostFolder.Sql(Always + "INSERT INTO [Veldadex.DopFloors] (GroupId, FloorId, DopId, State, DestFloorId, FrontTz, RearTz) VALUES " +
                "(1, 1, 2, 1, 2, 1, 2), (1, 1, 2, 1, 4, 2, 1), (1, 1, 3, 1, 6, 1, 0), (1, 1, 2, 3, 2, 2, 0), (1, 1, 2, 3, 4, 1, 0), (1, 1, 2, 3, 5, 2, 0);" +
                $"INSERT INTO [Veldadex.GroupFloors] (GroupId, FloorId, State, Override, OverrideExpires) VALUES (1, 2, 2, 1, NULL), (1, 4, 2, -1, NULL), (1, 5, 2, 1, '{Yesterday}');");
            var tz = new DnaTimeZoneManager(0);
            var cache = new DnaFloorAssignmentCache(tz);
            var dop = new DopKey(1, 1, 2);

            // NoCarCalls uses DOP 2's state 1 rows: floor 2 front in zone 1 gives 1 at index 1,
            // floor 4 rear in zone 1 gives 2 at index 3. The list ends at floor 4; DOP 3's floor 6
            // does not count, and the group overrides are not applied.
            Assert.Equal(new uint[] { 0, 1, 0, 2 }, VeldadexUtil.CreateDopDefaultAccessMasks(dop, VeldadexSystemState.NoCarCalls, cache, tz));
            // floor 5's override has expired
            Assert.Equal(new uint[] { 0, 3, 0, 1, 0 }, VeldadexUtil.CreateDopDefaultAccessMasks(dop, VeldadexSystemState.EmergencyOneFloor, cache, tz));
            // No DOP mask list exists for CarCallsRegistered.
            Assert.Null(VeldadexUtil.CreateDopDefaultAccessMasks(dop, VeldadexSystemState.CarCallsRegistered, cache, tz));
        }

        [Fact]
        public void FloorOpeningsOrTheCardsAssignmentsAndSkipExpiredLevels()
        {
            using var host = new HostFolder();
            // MakeDopKey packs group, floor and DOP into the single uint stored as DopId in
            // LevelFloorGroups.
            uint dop = Util.MakeDopKey(1, 1, 2), otherDop = Util.MakeDopKey(1, 1, 3);
            // card 1001 (personnel group 7) holds levels 3, 8 and 10 (expired); at the DOP floor 5 is
            // open at the front through level 3, at the rear through level 8
            HostFolder.Sql(Always + "INSERT INTO [PersonnelGroupAccessLevels] (KeyCardID, GroupID) VALUES (1001, 7);" +
                "INSERT INTO [AccessLevelGroup] (GroupID, SSPAccessLevel, SrcSystem) VALUES (7, 3, 12), (7, 8, 12), (7, 10, 12);" +
                $"INSERT INTO [Veldadex.AccessLevel] (ID, ValidFrom, ValidTo) VALUES (3, '2000-01-01 00:00:00', '1900-01-01 00:00:00'), (8, '2000-01-01 00:00:00', '{Tomorrow}'), (10, '2000-01-01 00:00:00', '{Yesterday}');" +
                $"INSERT INTO [Veldadex.LevelFloorGroups] (LevelKey, FloorGroupId, DopId, DoorId) VALUES (3, 4, {dop}, 0), (8, 9, {dop}, 0), (10, 11, {dop}, 0), (3, 12, {otherDop}, 0);" +
                "INSERT INTO [Veldadex.FloorGroups] (Id) VALUES (4), (9), (11), (12); INSERT INTO [Veldadex.Floors] (Id) VALUES (5), (6), (9);" +
                "INSERT INTO [Veldadex.FloorGroupFloors] (ID, FloorId, FrontTZ, RearTZ) VALUES (4, 5, 1, 0), (9, 5, 2, 1), (11, 6, 1, 0), (12, 9, 1, 0);");

            // Floor 5's front (level 3) and rear (level 8) merge into one entry with high byte
            // 0x03. Level 10 has expired, so floor 6 is missing, and floor 9 belongs to the other
            // DOP.
            Assert.Equal(new uint[] { 0x03000005 }, new DnaFloorAssignmentCache(new DnaTimeZoneManager(0)).FloorOpenings(1001, dop));
        }

        [Fact]
        public void FloorStatusShowsOverridesUntilTheyExpireForState2Floors()
        {
            using var host = new HostFolder();
            HostFolder.Sql(Always + "INSERT INTO [Veldadex.Groups] (Id, Description) VALUES (1, 'no controller');" +
                "INSERT INTO [Veldadex.GroupFloors] (GroupId, FloorId, State, DestFrontTz, DestRearTz, Override, OverrideExpires) VALUES " +
                $"(1, 1, 2, 2, 0, 1, '{Tomorrow}'), (1, 2, 2, 1, 0, -1, '{Yesterday}'), (1, 3, 2, 1, 1, -1, NULL), (1, 4, 1, 1, 0, 0, NULL);");
            var driver = new VeldadexIntegration();
            var status = new List<ParamClass>();

            // Fills status with one FloorParamClass per reported floor of group 1.
            driver.Manager.SendFloorStatus(1, 0, status);

            // floor, override shown, front and rear open
            Assert.Equal(new[] { (1, 1, true, true), (2, 0, true, false), (3, -1, false, false) },
                status.Cast<FloorParamClass>().Select(p => (p.Id, p.Overriden, p.Online, p.RearOnline)));
        }

        [Fact]
        public void UnknownCommandIsNotHandled()
        {
            // A MessageType with no handler makes HandleCommand return false.
            Assert.False(CommandDispatcher.HandleCommand(JsonConvert.DeserializeObject<CmdMessage>("{\"Params\":{\"ObjectId\":1},\"MessageType\":\"NoSuchCommand\"}")));
        }
    }
}
