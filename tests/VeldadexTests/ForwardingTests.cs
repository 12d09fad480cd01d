/*
 * Checks which controller reports become host events when a group's primary acks as backup, so the
 * two links swap roles. Each link sends a DOP closed report and the backup and RCGIF links send a
 * transportation report. The expected result is that only the report from the link now acting as
 * primary, which arrives in segments, and the RCGIF transportation report come out, as events 1909
 * and 1910, each carrying the user's id and card number.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using Veldadex.Integration;
using Veldadex.Messages.Data;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;
using Xunit;

namespace VeldadexTests
{
    public class ForwardingTests
    {
        /// <summary>
        /// The high part holds 77 and the low 64 bits hold 5000000000, the two values UserXml
        /// expects back as user id and card number.
        /// </summary>
        private static readonly BigInteger User = (new BigInteger(77) << 64) | new BigInteger(5000000000L);
        private const string UserXml = "<UserID>77</UserID><CardNumber>5000000000</CardNumber>";

        private static DopClosed Closed(byte dop)
        {
            // the DOP on floor 1, no timeout, destination floor 9, reserved, sides
            var bytes = new List<byte> { dop, 1, 0, 0, 9, 0, 0, (byte)(DopSides.DstRear | DopSides.SrcFront) };
            bytes.Add(User);
            bytes.Add(0L);
            return new DopClosed(bytes.ToArray(), 0);
        }

        [Fact]
        public void PrimaryAndRcgifReportsBecomeEventsButSecondaryOnesDoNot()
        {
            LinkTests.DefaultStatics();
            using var host = new HostFolder();
            // the primary link acks as backup and the backup link as primary, so their roles swap
            using var primary = new ControllerSim { Ack = ResponseCode.BackupGroup };
            using var backup = new ControllerSim();
            using var rcgif = new ControllerSim();
            LinkTests.AddGroup(5, primary, backup, rcgif);
            LinkTests.Run(() =>
            {
                primary.WaitFor<HeartBeat>();
                backup.WaitFor<HeartBeat>();
                rcgif.WaitFor<HeartBeat>();
                // Events 1908 at C0 and 1907 at C1 are what the ack test sees under the same
                // swapped acks, so waiting for both keeps reports from going out before the roles
                // are settled.
                LinkTests.ClearingMasks(5);
                host.WaitForQueue(LinkTests.Events, e => LinkTests.Is(e, 1908, "G5.C0"));
                host.WaitForQueue(LinkTests.Events, e => LinkTests.Is(e, 1907, "G5.C1"));

                // terminal 4, call type 21, ok, the user, elevator 2 deck 0, floor 3 side 0 lobby 0 to floor 9 side 1, estimate 30
                var transport = new List<byte> { 4, 0, 21, 0, 0 };
                transport.Add(User);
                transport.AddRange(new byte[] { 2, 0, 3, 0, 0, 9, 1, 30, 0, 0, 0, 0, 0, 0 });
                // DOP 3 goes out on the C0 link, which the swap has made secondary, so it must not
                // become an event.
                primary.Send(Closed(3));
                // a message of the other interface is skipped whole, and one cut into segments is read whole
                backup.Send(new YourTransportation(transport.ToArray(), 0));
                backup.SendInPieces(Closed(2));
                rcgif.Send(new YourTransportation(transport.ToArray(), 0));

                var closed = host.WaitForQueue(LinkTests.Events, e => e.Contains("<EventIndex>1909</EventIndex>"));
                // D2 in the address shows the event came from the backup link's DOP, not the
                // primary's DOP 3.
                Assert.Contains("<Address>F1.D2</Address><EventDescription>DOP Closed: Dest Floor 9 (DR,SF)</EventDescription>", closed);
                Assert.Contains(UserXml, closed);

                var call = host.WaitForQueue(LinkTests.Events, e => e.Contains("<EventIndex>1910</EventIndex>"));
                Assert.Contains("<Address>F3.D4</Address><EventDescription>Destination Call: Floor 3 to 9, Elevator 2, Estimate 30</EventDescription>", call);
                Assert.Contains(UserXml, call);

                // Gives a late second 1909 from the secondary link time to reach the queue before
                // the single-event check.
                Thread.Sleep(300);
                Assert.Single(host.Queue(LinkTests.Events), e => e.Contains("<EventIndex>1909</EventIndex>"));
            });
        }
    }
}
