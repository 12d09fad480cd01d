/*
 * Tests that access masks and floor status follow time zones while a controller link is up. A zone
 * interval starting a few seconds after connection must cause a new DOP mask, new group masks and
 * a floor status. Later, UpdateTimeZone commands for zones of set 1 must each cause new group
 * masks. The group-floor rows store keys combining set and zone, while the DOP rows store bare
 * zone numbers.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaRio.DNAFusion;
using Veldadex.Integration;
using Veldadex.Messages.Data;
using Veldadex.Messages.Enums;
using Xunit;

namespace VeldadexTests
{
    public class TimeZoneTests
    {
        /// <summary>
        /// True when the status JSON's Params holds a Floor entry with this Id and Online set.
        /// </summary>
        private static bool FloorOnline(string status, int floor) =>
            JObject.Parse(status)["Params"].Any(p => (string)p["Type"] == "Floor" && (int)p["Id"] == floor && (bool)p["Online"]);

        [Fact]
        public void ZoneChangeSendsDopMasksGroupMasksAndFloorStatus()
        {
            LinkTests.DefaultStatics();
            using var host = new HostFolder();
            using var gcb = new ControllerSim();
            LinkTests.AddGroup(6, gcb);
            HostFolder.Sql("INSERT INTO [Veldadex.DOP] (GroupId, FloorId, Id) VALUES (6, 1, 2)");
            // DOP 6.1.2 opens floor 5 in zone 3 (DOP tables hold bare zones); group floors hold keys: floor 5 zone 3 of set 0, floor 6 zone 4 of set 1
            HostFolder.Sql("INSERT INTO [Veldadex.DopFloors] (GroupId, FloorId, DopId, State, DestFloorId, FrontTz) VALUES (6, 1, 2, 1, 5, 3)");
            HostFolder.Sql($"INSERT INTO [Veldadex.GroupFloors] (GroupId, FloorId, State, DestFrontTz) VALUES (6, 5, 2, {DnaTimeZone.MakeKey(0, 3)}), (6, 6, 2, {DnaTimeZone.MakeKey(1, 4)})");
            // floor 7 depends only on source zone 5 of set 1
            HostFolder.Sql($"INSERT INTO [Veldadex.GroupFloors] (GroupId, FloorId, State, SrcFrontTz) VALUES (6, 7, 2, {DnaTimeZone.MakeKey(1, 5)})");
            var begins = DateTime.Now.AddSeconds(5);
            // Truncates to a whole second so the interval stored as text starts exactly at begins:
            // a time at x.7 seconds becomes x.0.
            begins = begins.AddTicks(-(begins.Ticks % TimeSpan.TicksPerSecond));
            HostFolder.Sql($"INSERT INTO [TimeZoneIntervals] VALUES (0, 3, '{begins:yyyy-MM-dd HH:mm:ss}', '2100-01-01 00:00:00')");
            LinkTests.Run(() =>
            {
                gcb.WaitFor<HeartBeat>();
                // connected before the zone began: every DOP mask from now on comes from the change
                Assert.True(DateTime.Now < begins);
                // Drains everything received so far, so the waits below see only messages sent
                // after the link was up.
                while (gcb.Received.TryTake(out _)) { }
                // The wait of 6 is longer than the five seconds until zone 3 begins.
                var dop = gcb.WaitFor<DopSpecificDefaultAccessMask>(m => m.DopId == 2 && m.DopFloorId == 1, 6);
                // Floor 5 at index 4 opens at the front with value 1 once zone 3 is active.
                Assert.Equal(new uint[] { 0, 0, 0, 0, 1 }, dop.AccessMasks);
                // Seven entries cover floors up to 7; only floor 5 is open, since zones 4 and 5 of
                // set 1 have no interval yet.
                Assert.Equal(new uint[] { 0, 0, 0, 0, 1, 0, 0 }, gcb.WaitFor<DopGlobalDefaultAccessMask>(m => m.SystemState == VeldadexSystemState.CarCallsRegistered).AccessMasks);
                host.WaitForQueue("veldadex.status", s => FloorOnline(s, 5));

                HostFolder.Sql("INSERT INTO [TimeZoneIntervals] VALUES (1, 4, '2000-01-01 00:00:00', '2100-01-01 00:00:00')");
                CommandDispatcher.HandleCommand(JsonConvert.DeserializeObject<CmdMessage>("{'Params':{'SetNo':1,'TimeZone':4},'MessageType':'UpdateTimeZone'}"));
                // With zone 4 of set 1 active, floor 6 at index 5 opens at the front.
                Assert.Equal(new uint[] { 0, 0, 0, 0, 1, 1, 0 }, gcb.WaitFor<DopGlobalDefaultAccessMask>(m => m.SystemState == VeldadexSystemState.CarCallsRegistered, 2).AccessMasks);
                host.WaitForQueue("veldadex.status", s => FloorOnline(s, 6), 2);

                HostFolder.Sql("INSERT INTO [TimeZoneIntervals] VALUES (1, 5, '2000-01-01 00:00:00', '2100-01-01 00:00:00')");
                CommandDispatcher.HandleCommand(JsonConvert.DeserializeObject<CmdMessage>("{'Params':{'SetNo':1,'TimeZone':5},'MessageType':'UpdateTimeZone'}"));
                // Zone 5 of set 1 opens floor 7's source front, the value 8 at index 6.
                Assert.Equal(new uint[] { 0, 0, 0, 0, 1, 1, 8 }, gcb.WaitFor<DopGlobalDefaultAccessMask>(m => m.SystemState == VeldadexSystemState.CarCallsRegistered, 2).AccessMasks);
            });
        }
    }
}
