/*
 * Integration tests for the Veldadex driver, one command type at a time. Each test builds a Rig,
 * seeds the host database with HostFolder.Sql, and calls Rig.Group for each group so a
 * ControllerSim stands in as that group's primary controller. It then calls Rig.Start and sends
 * commands, either as JSON files dropped into the veldadex.commands queue folder or straight
 * through CommandDispatcher.HandleCommand. It checks what the sims receive, the .msg files in
 * veldadex.status, the rows left in the database and the log file. Groups and rows meant to be
 * seen at start must exist before Start; rows added afterwards reach the driver only through a
 * reload command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Veldadex.Controller;
using Veldadex.Integration;
using Veldadex.Messages.Data;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;
using Xunit;

namespace VeldadexTests
{
    // Each command as the host sends it, checked where it lands: controller, status queue, DB, log.
    public class CommandTests
    {
        /// <summary>
        /// One interval for time set 0, zone 1, wide enough to span any test run, so every FrontTz
        /// or DestFrontTz of 1 in these tests counts as active.
        /// </summary>
        const string Always = "INSERT INTO [TimeZoneIntervals] VALUES (0, 1, '2000-01-01 00:00:00', '2100-01-01 00:00:00');";
        /// <summary>
        /// Short names for the two system states that mask messages are matched on.
        /// </summary>
        const VeldadexSystemState NoCalls = VeldadexSystemState.NoCarCalls, Calls = VeldadexSystemState.CarCallsRegistered;
        /// <summary>
        /// The ObjectId of group 1, floor 1, DOP 2, the DOP most tests act on.
        /// </summary>
        static readonly uint G1F1D2 = Util.MakeDopKey(1, 1, 2);

        [Fact]
        public void CardSwipeOpensTheCardsFloorsDeniesOrAddsTheCallType()
        {
            // The Rig comes first so each Group call inserts its Groups row before Start reads the
            // tables.
            using var rig = new Rig();
            var gcb1 = rig.Group(1);
            var gcb2 = rig.Group(2);
            // the README's card 1001 (floor 5 front at G1.F1.D2); card 1002 in the same personnel group has call type 4
            HostFolder.Sql(Always + "INSERT INTO [Veldadex.DOP] (GroupId, FloorId, Id, Shared) VALUES (1, 1, 2, 0), (1, 1, 3, 1);" +
                "INSERT INTO [PersonnelGroupAccessLevels] (KeyCardID, GroupID) VALUES (1001, 7), (1002, 7);" +
                "INSERT INTO [AccessLevelGroup] (GroupID, SSPAccessLevel, SrcSystem) VALUES (7, 3, 12);" +
                "INSERT INTO [Veldadex.AccessLevel] (ID, ValidFrom, ValidTo) VALUES (3, '2000-01-01 00:00:00', '1900-01-01 00:00:00');" +
                $"INSERT INTO [Veldadex.LevelFloorGroups] (LevelKey, FloorGroupId, DopId, DoorId) VALUES (3, 4, {G1F1D2}, 0);" +
                "INSERT INTO [Veldadex.FloorGroups] (Id) VALUES (4); INSERT INTO [Veldadex.Floors] (Id) VALUES (5);" +
                "INSERT INTO [Veldadex.FloorGroupFloors] (ID, FloorId, FrontTZ, RearTZ) VALUES (4, 5, 1, 0);" +
                "INSERT INTO [Veldadex.CardCallTypes] (KeyCardId, CallType) VALUES (1002, 4);");
            // Start waits for each sim's first heartbeat, so later waits see only messages caused
            // by the commands.
            rig.Start();

            // Only this swipe goes through the queue folder, which tests the file reader. The
            // later swipes call the dispatcher directly.
            rig.Drop("swipe", Json("CardSwipe", new { ObjectId = G1F1D2, CardId = 1001, CardNumber = 123456, UserId = 55, Granted = true }));
            var open = gcb1.WaitFor<OpenDop>();
            // The cast to int lets the tuple compare with plain int literals.
            Assert.Equal((2, 1), ((int)open.DopId, (int)open.FloorId));
            Assert.Equal(new uint[] { 0x01000005 }, open.Opens);
            // The user id carries both the DNA user id and the card number, and the helper
            // extensions read them back.
            Assert.Equal((55, 123456L), (open.UserId.DNAUserId(), open.UserId.CardNumber()));

            // The same DOP and card with Granted false must give DopAccessDenied, not OpenDop.
            Cmd("CardSwipe", new { ObjectId = G1F1D2, CardId = 1001, Granted = false });
            var denied = gcb1.WaitFor<DopAccessDenied>();
            Assert.Equal((2, 1), ((int)denied.DopId, (int)denied.DopFloorId));

            // Card 1002 reaches the same floors through personnel group 7, and its CardCallTypes
            // row turns the open into OpenDopWithCallType.
            Cmd("CardSwipe", new { ObjectId = G1F1D2, CardId = 1002, Granted = true });
            var withCallType = gcb1.WaitFor<OpenDopWithCallType>();
            Assert.Equal(4, withCallType.CallType);
            Assert.Equal(new uint[] { 0x01000005 }, withCallType.Opens);

            // G1.F1.D3 is shared: its swipe goes to group 2 too, and is the only one group 2 gets
            Cmd("CardSwipe", new { ObjectId = Util.MakeDopKey(1, 1, 3), CardId = 1001, Granted = true });
            Assert.Equal(3, gcb1.WaitFor<OpenDop>().DopId);
            // The filter skips masks and heartbeats. The first access message at group 2 has to be
            // the D3 open, which shows the three earlier swipes on the unshared D2 never reached
            // group 2.
            var atGroup2 = gcb2.WaitFor(m => m.DataMsg is OpenDop || m.DataMsg is OpenDopWithCallType || m.DataMsg is DopAccessDenied);
            Assert.Equal(3, Assert.IsType<OpenDop>(atGroup2.DataMsg).DopId);
        }

        [Fact]
        public void DestinationCallGoesToTheRcgifLinkOfTheTurnstileOrDopGroup()
        {
            using var rig = new Rig();
            // This second sim only listens as group 2's RCGIF link, and its port goes in as
            // RcgifPortPrimary.
            using var rcgif = new ControllerSim();
            rig.Group(2, rcgif.Port);
            // turnstile door 9 is in group 2, DOP G?.F1.D2 in group 1 (not loaded), DOP F3.D4 in group 2
            HostFolder.Sql("INSERT INTO [Veldadex.Turnstile] (Id, FloorId, DoorId, GroupId) VALUES (1, 1, 9, 2);" +
                "INSERT INTO [Veldadex.DOP] (GroupId, FloorId, Id) VALUES (1, 1, 2), (2, 3, 4);" +
                "INSERT INTO [Veldadex.CardCallTypes] (KeyCardId, CallType, DestFloor, DestSide, Group1HomeFloor, Group2HomeFloor, Group2HomeSide) " +
                "VALUES (1001, 3, 7, 0, 4, 9, 1), (1002, 1, 7, 0, 0, 0, 0);");
            rig.Start();
            // The wait holds off the commands until the RCGIF link is up.
            rcgif.WaitFor<HeartBeat>();

            // The DOP key names no group, and the DOP row with F1.D2 belongs to group 1, which has
            // no link. So this call is expected at group 2, the group of turnstile door 9.
            Cmd("DestinationCall", new { ObjectId = Util.MakeDopKey(0, 1, 2), CardId = 1001, CardNumber = 11, Granted = true, DoorId = 9 });
            Cmd("DestinationCall", new { ObjectId = Util.MakeDopKey(0, 3, 4), CardId = 1001, CardNumber = 12, Granted = true });
            Cmd("DestinationCall", new { ObjectId = Util.MakeDopKey(0, 3, 4), CardId = 1003, CardNumber = 13, Granted = true }); // no call type: no call
            // Card 1002 has a Group2HomeFloor of 0, so the expected call uses its DestFloor 7 and
            // DestSide 0. Card 1001's calls instead carry group 2's home floor 9 and side 1.
            Cmd("DestinationCall", new { ObjectId = Util.MakeDopKey(0, 3, 4), CardId = 1002, CardNumber = 14, Granted = true }); // no home floor in group 2

            // card number, terminal, source floor, call type (+ CallTypeOffset 20), destination floor/side
            var expected = new[] { (11L, 2, 1, 23, 9, 1), (12L, 4, 3, 23, 9, 1), (14L, 4, 3, 21, 7, 0) };
            // The messages are read in send order. Because card 1003 sends nothing, the third call
            // received has to be card number 14.
            foreach (var e in expected)
            {
                var dc = rcgif.WaitFor<DestinationCall>();
                Assert.Equal(e, (dc.UserId.CardNumber(), (int)dc.TerminalId, (int)dc.SourceFloor, (int)dc.DestCallType, (int)dc.DestFloor, (int)dc.DestSide));
            }
        }

        [Fact]
        public void SendStatusReportsAllOrOneDopFloorOrGroup()
        {
            using var rig = new Rig();
            rig.Group(1);
            // Floor 6 has State 1 and is missing from the expected status lists. Only the State 2
            // GroupFloors rows are reported.
            HostFolder.Sql(Always + "INSERT INTO [Veldadex.DOP] (GroupId, FloorId, Id) VALUES (1, 1, 2), (1, 4, 3), (2, 1, 2);" +
                "INSERT INTO [Veldadex.GroupFloors] (GroupId, FloorId, State, DestFrontTz) VALUES (1, 1, 2, 1), (1, 5, 2, 1), (1, 6, 1, 1), (2, 1, 2, 1);");
            rig.Start();
            HostFolder.Sql("INSERT INTO [Veldadex.Groups] (Id, Description) VALUES (2, 'added later')"); // in the DB, not loaded: offline
            uint g1 = Util.MakeGroupKey(1), g2 = Util.MakeGroupKey(2), t112 = G1F1D2, t143 = Util.MakeDopKey(1, 4, 3), t212 = Util.MakeDopKey(2, 1, 2);
            uint f11 = Util.MakeGroupFloorKey(1, 1), f15 = Util.MakeGroupFloorKey(1, 5), f21 = Util.MakeGroupFloorKey(2, 1);

            // Clearing the queue first means TakeStatus counts only the status this command
            // produces.
            rig.ClearStatus();
            Cmd("SendStatus", new { ObjectId = 0 });
            var all = rig.TakeStatus(1)[0]["Params"];
            // ObjectId 0 gives one message listing the groups, then the DOPs, then the floors.
            Assert.Equal(new[] { g1, g2, t112, t143, t212, f11, f15, f21 }, all.Select(p => (uint)p["ObjectId"]));
            // t212 belongs to group 2, which has no link, so it is expected offline.
            Assert.Equal(new[] { true, false }, new[] { t112, t212 }.Select(t => (bool)all.First(p => (uint)p["ObjectId"] == t)["Online"]));

            Cmd("SendStatus", new { ObjectId = t112 });
            Assert.Equal(new[] { t112 }, Ids(rig.TakeStatus(1)));
            Cmd("SendStatus", new { ObjectId = f15 });
            Assert.Equal(new[] { f15 }, Ids(rig.TakeStatus(1)));
            Cmd("SendStatus", new { ObjectId = g1 });
            // A group key gives three messages: its DOPs, the group itself, then its floors.
            Assert.Equal(new[] { t112, t143, g1, f11, f15 }, Ids(rig.TakeStatus(3)));
        }

        [Fact]
        public void UnlockLockAndResumeSetTheOverrideMasksAndFloorStatus()
        {
            using var rig = new Rig();
            var gcb = rig.Group(1);
            // Floor 5 has one row per state. The State 2 row already has an expiry, so later
            // commands must overwrite or clear it.
            HostFolder.Sql(Always + "INSERT INTO [Veldadex.GroupFloors] (GroupId, FloorId, State, DestFrontTz, OverrideExpires) " +
                "VALUES (1, 5, 1, 1, NULL), (1, 5, 2, 1, '2000-01-01 00:00:00');");
            rig.Start();
            var floor = Util.MakeGroupFloorKey(1, 5);
            // command, its expiry, DB override, car-call mask of floor 5, status (Overriden, front, rear)
            foreach (var (cmd, expires, dbOverride, mask, status) in new (string, DateTime?, int, uint, (int, bool, bool))[] {
                ("UnlockFloor", new DateTime(2099, 1, 1), 1, 3u, (1, true, true)), ("LockFloor", null, -1, 0u, (-1, false, false)), ("ResumeNormalState", null, 0, 1u, (0, true, false)) })
            {
                rig.ClearStatus();
                Cmd(cmd, new { ObjectId = floor, Expires = expires });
                // Only the State 2 row takes the override: 1 to unlock, -1 to lock, 0 to resume.
                Assert.Equal(dbOverride, HostFolder.Scalar<int>("SELECT Override AS Value FROM [Veldadex.GroupFloors] WHERE State = 2"));
                // The expiry is stored as text in this format. A command without one must leave
                // NULL, which also clears the earlier expiry.
                Assert.Equal(expires?.ToString("yyyy-MM-dd HH:mm:ss"), HostFolder.Scalar<string>("SELECT OverrideExpires AS Value FROM [Veldadex.GroupFloors] WHERE State = 2"));
                // The State 1 row must stay untouched by every command.
                Assert.Equal(0, HostFolder.Scalar<int>("SELECT COUNT(*) AS Value FROM [Veldadex.GroupFloors] WHERE State = 1 AND (Override <> 0 OR OverrideExpires IS NOT NULL)"));
                // The no-car-calls mask follows the State 1 row, so it stays at the zone's normal
                // front-only value through all three commands.
                Assert.Equal(new uint[] { 0, 0, 0, 0, 1 }, gcb.WaitFor<DopGlobalDefaultAccessMask>(m => m.SystemState == NoCalls).AccessMasks);
                Assert.Equal(new uint[] { 0, 0, 0, 0, mask }, gcb.WaitFor<DopGlobalDefaultAccessMask>(m => m.SystemState == Calls).AccessMasks);
                var p = rig.TakeStatus(1)[0]["Params"].Single();
                Assert.Equal(floor, (uint)p["ObjectId"]);
                Assert.Equal(status, ((int)p["Overriden"], (bool)p["Online"], (bool)p["RearOnline"]));
            }
        }

        [Fact]
        public void UpdateDopSendsTheDopsMasksAndClearingMasksAreEmpty()
        {
            using var rig = new Rig();
            var gcb = rig.Group(1);
            var gcb2 = rig.Group(2);
            // shared: its masks and their clear go to every group
            HostFolder.Sql(Always + "INSERT INTO [Veldadex.DOP] (GroupId, FloorId, Id, Shared) VALUES (1, 1, 2, 1);");
            rig.Start();

            // a floor given to the DOP after start: UpdateDOP reloads and sends it
            HostFolder.Sql("INSERT INTO [Veldadex.DopFloors] (GroupId, FloorId, DopId, State, DestFloorId, FrontTz) VALUES (1, 1, 2, 1, 3, 1)");
            Cmd("UpdateDOP", new { ObjectId = G1F1D2 });
            // UpdateDOP sends one specific mask per state, in the order no calls and then calls.
            var update = new[] { gcb.WaitFor<DopSpecificDefaultAccessMask>(), gcb.WaitFor<DopSpecificDefaultAccessMask>() };
            Assert.Equal(new[] { (NoCalls, 2, 1, "0,0,1"), (Calls, 2, 1, "") }, update.Select(Dop));

            Cmd("SendClearingMask", new { ObjectId = G1F1D2 });
            var cleared = new[] { gcb.WaitFor<DopSpecificDefaultAccessMask>(), gcb.WaitFor<DopSpecificDefaultAccessMask>() };
            Assert.Equal(new[] { (NoCalls, 2, 1, ""), (Calls, 2, 1, "") }, cleared.Select(Dop));
            // Group 2 also gets the clear because the DOP is shared. The filter skips group 2's
            // startup masks, which are empty only in the car-calls state.
            gcb2.WaitFor<DopSpecificDefaultAccessMask>(m => m.SystemState == NoCalls && m.AccessMasks.Count == 0);

            // A group key clears the global masks for both states.
            Cmd("SendClearingMask", new { ObjectId = Util.MakeGroupKey(1) });
            foreach (var state in new[] { NoCalls, Calls })
                Assert.Empty(gcb.WaitFor<DopGlobalDefaultAccessMask>(m => m.SystemState == state).AccessMasks);
        }

        [Fact]
        public void UpdateGroupFloorsAndRemoveFloorReloadThenSendStatusAndMasks()
        {
            using var rig = new Rig();
            var gcb = rig.Group(1);
            HostFolder.Sql(Always + "INSERT INTO [Veldadex.DOP] (GroupId, FloorId, Id) VALUES (1, 1, 2);" +
                "INSERT INTO [Veldadex.GroupFloors] (GroupId, FloorId, State, DestFrontTz) VALUES (1, 1, 2, 1);");
            // The DOP starts with no DopFloors rows, and AllowDopEmptyFloors is set for this case.
            rig.Start(allowDopEmptyFloors: true);

            HostFolder.Sql("INSERT INTO [Veldadex.GroupFloors] (GroupId, FloorId, State, DestFrontTz) VALUES (1, 3, 2, 1);" +
                "INSERT INTO [Veldadex.DopFloors] (GroupId, FloorId, DopId, State, DestFloorId, FrontTz) VALUES (1, 1, 2, 2, 3, 1);");
            rig.ClearStatus();
            // The reload must pick up floor 3 and the DOP's new State 2 floor. It sends one status
            // message for both floors, followed by the masks.
            Cmd("UpdateGroupFloors", new { GroupNo = 1 });
            Assert.Equal(new[] { Util.MakeGroupFloorKey(1, 1), Util.MakeGroupFloorKey(1, 3) }, Ids(rig.TakeStatus(1)));
            Assert.Equal(new uint[] { 1, 0, 1 }, gcb.WaitFor<DopGlobalDefaultAccessMask>(m => m.SystemState == Calls).AccessMasks);
            Assert.Equal(new uint[] { 0, 0, 1 }, gcb.WaitFor<DopSpecificDefaultAccessMask>(m => m.SystemState == Calls).AccessMasks);

            HostFolder.Sql("DELETE FROM [Veldadex.GroupFloors] WHERE FloorId = 3; DELETE FROM [Veldadex.DopFloors];");
            Cmd("RemoveFloor", new { ObjectId = Util.MakeGroupFloorKey(1, 3) });
            // Once floor 3 is gone, the global mask shrinks to the single entry for floor 1, and
            // the DOP's specific mask is empty.
            Assert.Equal(new uint[] { 1 }, gcb.WaitFor<DopGlobalDefaultAccessMask>(m => m.SystemState == Calls).AccessMasks);
            Assert.Empty(gcb.WaitFor<DopSpecificDefaultAccessMask>(m => m.SystemState == Calls).AccessMasks);
            Assert.Equal(new[] { Util.MakeGroupFloorKey(1, 1) }, Ids(rig.TakeStatus(1)));
        }

        [Fact]
        public void LogOnlyCommandsReachTheirHandlers()
        {
            using var rig = new Rig();
            rig.Start();
            // A relative path, where the SmartInspect connection writes its file.
            var log = Path.Combine("Contoso Security", "Veldadex", "Log Files", "Veldadex.sil");
            foreach (var (cmd, param, line) in new (string, object, string)[] {
                ("RemoveFloorGroup", new { FloorGroupNo = 4711 }, "Handled Remove Floor Group: 4711"),
                ("RemoveDop", new { ObjectId = Util.MakeDopKey(1, 3, 4) }, "Handled Remove Dop: "),
                ("AddFloor", new { ObjectId = Util.MakeGroupFloorKey(1, 47) }, "Handled Add Floor: G1.F47"),
                ("ChangeFloor", new { ObjectId = 4712 }, "Handled Change Floor: 4712"),
                ("UpdateFloorGroup", new { ObjectId = 4713 }, "Handled Update Floor Group Command for 4713") })
            {
                // Only text appended after this point is searched, so a line left by an earlier
                // command can't satisfy the check.
                var before = File.Exists(log) ? new FileInfo(log).Length : 0;
                Cmd(cmd, param);
                // FileShare.ReadWrite lets the read go ahead while the logger has the file open
                // for appending.
                using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                reader.BaseStream.Seek(before, SeekOrigin.Begin);
                Assert.Contains(line, reader.ReadToEnd());
            }
        }

        [Fact]
        public void QueueReaderSkipsExpiredCommandsAndOutlivesAFailingOne()
        {
            using var rig = new Rig();
            var gcb = rig.Group(1);
            rig.Start();

            // Dropping the table makes the UpdateDOP reload fail inside the queue reader.
            HostFolder.Sql("DROP TABLE [Veldadex.AccessLevel]"); // UpdateDOP's reload now throws
            // The extra Expires property lies in the past, so this command should be skipped
            // unhandled.
            rig.Drop("1", Json("SendClearingMask", new { ObjectId = G1F1D2 }, ",\"Expires\":\"2000-01-01T00:00:00\""));
            rig.Drop("2", Json("UpdateDOP", new { ObjectId = G1F1D2 }));
            rig.Drop("3", Json("SendClearingMask", new { ObjectId = Util.MakeGroupKey(1) }));

            // the group's clearing mask arrives, and no DOP mask before it
            var msg = gcb.WaitFor(m => m.DataMsg is DopSpecificDefaultAccessMask || m.DataMsg is DopGlobalDefaultAccessMask);
            // A DOP mask arriving first would mean the expired clear or the failed UpdateDOP had
            // been sent. The global mask shows the reader survived the failure and handled the
            // third file.
            Assert.IsType<DopGlobalDefaultAccessMask>(msg.DataMsg);
        }

        // a CmdMessage as the host writes it: Params first, then MessageType
        static string Json(string type, object param, string more = "") =>
            "{\"Params\":" + JsonConvert.SerializeObject(param) + ",\"MessageType\":\"" + type + "\"" + more + "}";

        /// <summary>
        /// This skips the queue and runs the handler on the test thread. A false return means the
        /// dispatcher refused the command.
        /// </summary>
        static void Cmd(string type, object param) => Assert.True(CommandDispatcher.HandleCommand(JsonConvert.DeserializeObject<CmdMessage>(Json(type, param))));

        /// <summary>
        /// The ObjectIds of all Params in all given messages, kept in message order.
        /// </summary>
        static List<uint> Ids(List<JObject> status) => status.SelectMany(s => s["Params"]).Select(p => (uint)p["ObjectId"]).ToList();

        /// <summary>
        /// Joining the masks turns an empty list into "", so whole messages compare as value
        /// tuples.
        /// </summary>
        static (VeldadexSystemState, int, int, string) Dop(DopSpecificDefaultAccessMask m) =>
            (m.SystemState, m.DopId, m.DopFloorId, string.Join(",", m.AccessMasks));

        // a host folder, a ControllerSim per group, the driver started over them and stopped at the end
        sealed class Rig : IDisposable
        {
            readonly HostFolder _host = new HostFolder();
            readonly List<ControllerSim> _sims = new List<ControllerSim>();
            VeldadexIntegration _driver;
            /// <summary>
            /// The status queue folder, where each status message is one .msg file.
            /// </summary>
            string Status => Path.Combine(_host.Folder, "queues", "veldadex.status");

            /// <summary>
            /// The sim's port is written as the group's primary on loopback. An rcgifPort of 0
            /// means the group has no RCGIF link.
            /// </summary>
            public ControllerSim Group(int id, int rcgifPort = 0)
            {
                var sim = new ControllerSim();
                _sims.Add(sim);
                HostFolder.Sql($"INSERT INTO [Veldadex.Groups] (Id, IPPrimary, PortPrimary, RcgifPortPrimary) VALUES ({id}, '127.0.0.1', {sim.Port}, {rcgifPort})");
                return sim;
            }

            public void Start(bool allowDopEmptyFloors = false)
            {
                // These settings are static and outlive a test, so every Start sets all of them.
                // The assembly runs tests one at a time, so no two rigs share them at once.
                VeldadexGroup.AllowDopEmptyFloors = allowDopEmptyFloors;
                // This offset is the extra 20 in the expected call types of the destination call
                // test.
                VeldadexGroup.CallTypeOffset = 20;
                VeldadexGroup.IgnoreHeartBeats = true;
                VeldadexGroup.AutoHeartBeat = true;
                VeldadexGroup.HeartBeatFreqMs = 1000;
                _driver = new VeldadexIntegration();
                _driver.Start();
                // a link's first heartbeat follows the masks sent on connecting: skip up to it
                _sims.ForEach(s => s.WaitFor<HeartBeat>());
            }

            public void Drop(string name, string json)
            {
                // The file is first written as .tmp, then renamed to .json, so the reader never
                // sees a half-written command.
                var file = Path.Combine(_host.Folder, "queues", "veldadex.commands", name);
                File.WriteAllText(file + ".tmp", json);
                File.Move(file + ".tmp", file + ".json");
            }

            public void ClearStatus() => Directory.GetFiles(Status, "*.msg").ToList().ForEach(File.Delete);

            // the next count status messages, taken off the queue
            public List<JObject> TakeStatus(int count)
            {
                // Polls every 50 ms for up to 10 seconds until at least count files exist.
                for (var until = DateTime.Now.AddSeconds(10); Directory.GetFiles(Status, "*.msg").Length < count && DateTime.Now < until;)
                    Thread.Sleep(50);
                // Takes the first count files by name. The Equal check fails here if fewer arrived
                // in time.
                var files = Directory.GetFiles(Status, "*.msg").OrderBy(f => f).Take(count).ToList();
                Assert.Equal(count, files.Count);
                var msgs = files.Select(f => JObject.Parse(File.ReadAllText(f))).ToList();
                // The files are deleted so the next call sees only newer status messages.
                files.ForEach(File.Delete);
                return msgs;
            }

            public void Dispose()
            {
                // Stop runs inside try so the sims and the folder are disposed even if Stop
                // throws.
                try { _driver?.Stop(); }
                finally
                {
                    _sims.ForEach(s => s.Dispose());
                    Thread.Sleep(200); // the links notice the close and report it while the host folder is still there
                    _host.Dispose();
                }
            }
        }
    }
}
