/*
 * End-to-end tests of the controller links. Each test seeds a group row that points at
 * ControllerSim ports, starts the real driver through Run, and then checks what the simulators
 * receive and what events appear in the queue folder. The static VeldadexGroup settings are shared
 * by every test, so each test resets them with DefaultStatics before changing any for itself, and
 * Run resets them again afterwards. Events are matched by index and address strings in the queued
 * XML; G<n> names a group and C0/C1 name its primary and backup links.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Veldadex.Controller;
using Veldadex.Integration;
using Veldadex.Messages.Data;
using Veldadex.Messages.Enums;
using Xunit;

namespace VeldadexTests
{
    public class LinkTests
    {
        internal const string Events = "veldadex.events";

        /// <summary>
        /// Plain substring checks: the two tags may appear anywhere in the body.
        /// </summary>
        internal static bool Is(string xml, int index, string address) =>
            xml.Contains($"<EventIndex>{index}</EventIndex>") && xml.Contains($"<Address>{address}</Address>");

        // the program as the service runs it, over the rows the test inserted
        internal static void Run(Action test, VeldadexIntegration driver = null)
        {
            // A caller passes its own driver when it needs to attach handlers before Start or to
            // stop and restart the driver inside the test.
            driver ??= new VeldadexIntegration();
            driver.Start();
            try
            {
                test();
            }
            finally
            {
                driver.Stop();
                // the links close after Stop returns and still report it: let that land in this test's folder
                Thread.Sleep(300);
                // Restores the statics after the sleep, so a short heartbeat period or a disabled
                // auto heartbeat cannot leak into the next test.
                DefaultStatics();
            }
        }

        internal static void DefaultStatics()
        {
            VeldadexGroup.IgnoreHeartBeats = true;
            VeldadexGroup.AutoHeartBeat = true;
            VeldadexGroup.HeartBeatFreqMs = 6000;
            VeldadexGroup.KgcHeartBeatSeconds = 8;
            VeldadexGroup.KgcHeartBeatDisconnectSeconds = 16;
            VeldadexGroup.ShowOnlineForPrimaryOnly = false;
            VeldadexGroup.AllowDopEmptyFloors = false;
        }

        // each test its own group number, so events a stopped driver still sends cannot match another test's
        internal static void AddGroup(int id, ControllerSim primary, ControllerSim backup = null, ControllerSim rcgif = null) =>
            HostFolder.Sql("INSERT INTO [Veldadex.Groups] (Id, IPPrimary, PortPrimary, IPBackup, PortBackup, RcgifPortPrimary) " +
                $"VALUES ({id}, '127.0.0.1', {primary.Port}, {(backup == null ? "NULL" : "'127.0.0.1'")}, {backup?.Port ?? 0}, {rcgif?.Port ?? 0})");

        // two acked messages to each link of the group, sent as the queue reader would
        internal static void ClearingMasks(int group, int times = 1)
        {
            for (var i = 0; i < times; i++)
                CommandDispatcher.HandleCommand(JsonConvert.DeserializeObject<CmdMessage>($"{{'Params':{{'ObjectId':{group << 16}}},'MessageType':'SendClearingMask'}}"));
        }

        [Fact]
        public void AcksDecidePrimaryOrBackupAndReleaseTheNextMessage()
        {
            DefaultStatics();
            using var host = new HostFolder();
            using var primary = new ControllerSim { Ack = ResponseCode.BackupGroup };
            using var backup = new ControllerSim();
            AddGroup(1, primary, backup);
            Run(() =>
            {
                primary.WaitFor<HeartBeat>();
                backup.WaitFor<HeartBeat>();
                var sent = DateTime.Now;
                // Three rounds send six masks to each link, all of which must arrive before the
                // event checks below.
                ClearingMasks(1, 3);
                foreach (var link in new[] { primary, backup })
                {
                    for (var i = 0; i < 6; i++)
                        link.WaitFor<DopGlobalDefaultAccessMask>();
                }
                // acked at once, six masks a link take far less than the 5 x 2 s they would wait unacked
                Assert.True(DateTime.Now - sent < TimeSpan.FromSeconds(3));
                host.WaitForQueue(Events, e => Is(e, 1907, "G1.C1"));
                var events = host.Queue(Events);
                // Even after three rounds of acks, each role event appears once.
                Assert.Single(events, e => Is(e, 1908, "G1.C0"));
                Assert.Single(events, e => Is(e, 1907, "G1.C1"));

                // From here on, the backup controller stays silent, so the driver must wait out
                // its ack timeout.
                backup.Ack = null;
                ClearingMasks(1);
                backup.WaitFor<DopGlobalDefaultAccessMask>();
                var first = DateTime.Now;
                backup.WaitFor<DopGlobalDefaultAccessMask>();
                // the unacked first mask holds the second back for MaxAckWaitSeconds (2)
                Assert.True(DateTime.Now - first > TimeSpan.FromSeconds(1.5));

                // the swapped primary is still reported at its own address
                primary.Drop();
                host.WaitForQueue(Events, e => Is(e, 1904, "G1.C0"));
            });
        }

        [Fact]
        public void OneControllersAcksEmptyThePendingQueueAndStopThenStartReopensTheLink()
        {
            DefaultStatics();
            VeldadexGroup.HeartBeatFreqMs = 200;
            using var host = new HostFolder();
            using var gcb = new ControllerSim();
            AddGroup(8, gcb);
            var driver = new VeldadexIntegration();
            // -1 marks that no queue count has been reported yet, so 0 can only come from the
            // handler.
            var pending = -1;
            driver.GrpMessageQueueChangedHandler += (sender, args) => pending = args.MessageCount;
            Run(() =>
            {
                gcb.WaitFor<HeartBeat>();
                ClearingMasks(8);
                gcb.WaitFor<DopGlobalDefaultAccessMask>();
                gcb.WaitFor<DopGlobalDefaultAccessMask>();
                // no backup will answer: the primary's acks settle both masks
                for (var until = DateTime.Now.AddSeconds(3); pending != 0 && DateTime.Now < until;)
                    Thread.Sleep(50);
                Assert.Equal(0, pending);

                driver.Stop();
                host.WaitForQueue(Events, e => Is(e, 1904, "G8.C0"));
                var before = host.Queue(Events);
                driver.Start();
                host.WaitForQueue(Events, e => !before.Contains(e) && Is(e, 1903, "G8.C0"));
                while (gcb.Received.TryTake(out _)) { }
                // Draining first means that only a heartbeat sent after the restart can satisfy
                // this 2 s wait; at 200 ms per heartbeat, several should fit.
                gcb.WaitFor<HeartBeat>(null, 2);
            }, driver);
        }

        [Fact]
        public void LinksReportConnectDropAndGroupStateAndReconnectAfterBackOff()
        {
            DefaultStatics();
            using var host = new HostFolder();
            using var primary = new ControllerSim();
            using var backup = new ControllerSim { Ack = ResponseCode.BackupGroup };
            AddGroup(2, primary, backup);
            Run(() =>
            {
                // Both connect events must already be queued once the group event 1905 has been
                // written.
                host.WaitForQueue(Events, e => Is(e, 1905, "G2"));
                Assert.Contains(host.Queue(Events), e => Is(e, 1903, "G2.C0"));
                Assert.Contains(host.Queue(Events), e => Is(e, 1903, "G2.C1"));

                backup.WaitFor<HeartBeat>();
                backup.Drop();
                var dropped = DateTime.Now;
                host.WaitForQueue(Events, e => Is(e, 1904, "G2.C1"));
                host.WaitForQueue(Events, e => Is(e, 1906, "G2"));

                var before = host.Queue(Events);
                host.WaitForQueue(Events, e => !before.Contains(e) && Is(e, 1903, "G2.C1"));
                // The reconnect comes no sooner than 4.5 s after the drop, which shows the
                // back-off delay.
                Assert.True(DateTime.Now - dropped > TimeSpan.FromSeconds(4.5));
                // The snapshot excludes the first 1905, so this one is the group event that
                // follows the reconnect.
                host.WaitForQueue(Events, e => !before.Contains(e) && Is(e, 1905, "G2"));
            });
        }

        [Fact]
        public void MasksQueuedWhileTheConnectIsHandledAreSent()
        {
            DefaultStatics();
            using var host = new HostFolder();
            using var gcb = new ControllerSim();
            AddGroup(7, gcb);
            // 300 DOPs with a floor each keep the connect handler busy longer than the send loop's 1 s staleness limit
            var dops = Enumerable.Range(0, 300).Select(i => $"(7, {i % 100 + 1}, {i / 100 + 1}").ToList();
            HostFolder.Sql("INSERT INTO [Veldadex.DOP] (GroupId, FloorId, Id) VALUES " + string.Join(",", dops.Select(d => d + ")")));
            HostFolder.Sql("INSERT INTO [Veldadex.DopFloors] (GroupId, FloorId, DopId, State, DestFloorId) VALUES " + string.Join(",", dops.Select(d => d + ", 1, 5)")));
            Run(() =>
            {
                gcb.WaitFor<DopGlobalDefaultAccessMask>(null, 8);
                // The specific mask for floor 1, DOP 1 must follow the global mask within 2 s.
                gcb.WaitFor<DopSpecificDefaultAccessMask>(m => m.DopFloorId == 1 && m.DopId == 1, 2);
                // the connect handling is over once its event is out: stop no sooner
                host.WaitForQueue(Events, e => Is(e, 1903, "G7.C0"), 15);
            });
        }

        [Fact]
        public void SilentControllerIsToldHeartBeatMissed()
        {
            DefaultStatics();
            VeldadexGroup.IgnoreHeartBeats = false;
            VeldadexGroup.KgcHeartBeatSeconds = 1;
            VeldadexGroup.KgcHeartBeatDisconnectSeconds = 2;
            using var host = new HostFolder();
            using var gcb = new ControllerSim();
            AddGroup(3, gcb);
            Run(() =>
            {
                gcb.WaitFor<HeartBeat>();
                var lastHeard = DateTime.Now;
                // Fourteen heartbeats 250 ms apart span about 3.5 s, beyond the 2 s disconnect
                // limit, so only steady heartbeats can be holding the disconnect off.
                for (var i = 0; i < 14; i++)
                {
                    Thread.Sleep(250);
                    lastHeard = DateTime.Now;
                    gcb.Send(new HeartBeat());
                }
                // ToArray inspects the received messages without removing them from the
                // collection.
                Assert.DoesNotContain(gcb.Received.ToArray(), m => m.DataMsg is Disconnect);

                Assert.Equal(DisconnectReason.HeartBeatMissed, gcb.WaitFor<Disconnect>().Reason);
                // The Disconnect comes at least the 2 s disconnect limit after the last heartbeat
                // the simulator sent.
                Assert.True(DateTime.Now - lastHeard >= TimeSpan.FromSeconds(2));
            });
        }

        [Fact]
        public void HeartBeatsGoToBothLinksWhileAutoHeartBeatIsOn()
        {
            DefaultStatics();
            VeldadexGroup.HeartBeatFreqMs = 200;
            using var host = new HostFolder();
            using var gcb = new ControllerSim();
            using var rcgif = new ControllerSim();
            AddGroup(4, gcb, rcgif: rcgif);
            Run(() =>
            {
                for (var i = 0; i < 3; i++)
                {
                    // The first round allows 10 s for the connect; later rounds need a new
                    // heartbeat on each link within 3 s, from the KGC app on the primary and from
                    // the RCGIF app on the other link.
                    gcb.WaitFor(m => m.DataMsg is HeartBeat && m.AppId() == VeldadexAppId.KGCFloorTerminalCom, i == 0 ? 10 : 3);
                    rcgif.WaitFor(m => m.DataMsg is HeartBeat && m.AppId() == VeldadexAppId.RCGIF, i == 0 ? 10 : 3);
                }

                VeldadexGroup.AutoHeartBeat = false;
                // Lets heartbeats already on their way arrive before the drain, so only heartbeats
                // sent later could fail the check.
                Thread.Sleep(600);
                while (gcb.Received.TryTake(out _)) { }
                Thread.Sleep(800);
                Assert.DoesNotContain(gcb.Received.ToArray(), m => m.DataMsg is HeartBeat);
            });
        }
    }
}
