/*
 * Test harness that runs the driver against files and sockets it owns. HostFolder creates a fresh
 * temporary folder and points the DNAFUSION_DB and MSMQ_ROOT variables into it. Tests seed rows
 * through Sql and poll the message files the driver writes under its queues subfolder.
 * ControllerSim plays a controller on a loopback port: it records every decoded message in
 * Received, acks each one on the reader thread, and lets the test send, segment or drop traffic on
 * the newest connection. The Run method in LinkTests starts the driver only after the rows,
 * including each simulator's port, are in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PrilaRio.DNAFusion;
using Veldadex.Messages.Data;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Headers;
using Xunit;

namespace VeldadexTests
{
    /// <summary>
    /// A host database and queue folders of the test's own, in a temporary folder.
    /// </summary>
    public class HostFolder : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps concurrent or leftover folders apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "veldadex-" + Guid.NewGuid().ToString("N"));

        public HostFolder()
        {
            Directory.CreateDirectory(Folder);
            // These variables are set for the whole process, so the last HostFolder created
            // decides where the database and queue paths point.
            Environment.SetEnvironmentVariable("DNAFUSION_DB", Path.Combine(Folder, "dna.db"));
            Environment.SetEnvironmentVariable("MSMQ_ROOT", Path.Combine(Folder, "queues"));
        }

        public static void Sql(string sql)
        {
            using var db = Dna.DNAFusionDB();
            db.Database.ExecuteSqlCommand(sql);
        }

        public static T Scalar<T>(string sql)
        {
            using var db = Dna.DNAFusionDB();
            // First throws when the query returns no rows, so the SQL must yield at least one row
            // whose column is named Value, the property Row maps.
            return db.Database.SqlQuery<Row<T>>(sql).First().Value;
        }

        public class Row<T>
        {
            public T Value { get; set; }
        }

        /// <summary>
        /// The bodies waiting in a queue folder (veldadex.events, veldadex.status, ...), oldest first.
        /// </summary>
        public List<string> Queue(string name)
        {
            var dir = Path.Combine(Folder, "queues", name);
            // A queue that has not been written yet yields an empty list rather than an exception;
            // files come back sorted by path.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.msg").OrderBy(f => f).Select(File.ReadAllText).ToList() : new List<string>();
        }

        public string WaitForQueue(string name, Func<string, bool> match, int seconds = 10)
        {
            // Polls every 50 ms. Matching files are not removed, so a later call can match the
            // same body again; tests pass a snapshot of earlier bodies to exclude them.
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                var found = Queue(name).FirstOrDefault(match);
                if (found != null)
                    return found;
                Thread.Sleep(50);
            }
            Assert.Fail($"nothing matching in {name}: {string.Join("\n", Queue(name))}");
            // Unreachable because Assert.Fail throws; it only satisfies the return type.
            return null;
        }

        public void Dispose()
        {
            // An IOException leaves the folder behind instead of failing a test that has already
            // passed.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Listens where a group controller would be, decodes what the driver sends and acks it with
    /// Ack (none when null), framed in the app id of the message it answers.
    /// </summary>
    public class ControllerSim : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which Port reads back after Start so AddGroup can
        /// store it.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient _client;
        private uint _nextId = 1;
        public readonly BlockingCollection<VeldadexMessage> Received = new BlockingCollection<VeldadexMessage>();
        public ResponseCode? Ack = ResponseCode.Ok;

        public ControllerSim()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    // Each new connection replaces _client, so Send, SendInPieces and Drop act on
                    // the latest link. The loop ends when Dispose stops the listener and
                    // AcceptTcpClient throws.
                    _client = client;
                    new Thread(() => ReadLoop(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        private void ReadLoop(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                while (true)
                {
                    var head = ReadExactly(stream, 9);
                    var header = new VeldadexMsgHeader(head);
                    // MsgSize counts the 9 header bytes, so a size of 30 leaves a 21-byte body.
                    // Any read or decode exception ends this loop silently.
                    var body = ReadExactly(stream, (int)header.MsgSize - 9);
                    var msg = new VeldadexMessage(header, body);
                    // the codec leaves the data of a destination call (which only the controller reads) unread
                    if (msg.DataMsg == null && header.MsgType == VeldadexMessageType.DestinationCall && msg.AppMessageType() == AppMsgType.DestinationCall)
                        msg.DataMsg = new DestinationCall(body, VeldadexMsgSubHeader1.Size);
                    Received.Add(msg);
                    // Heartbeats and Disconnects get no ack. A null Ack turns off all acks, which
                    // makes the driver wait out its ack timeout.
                    if (Ack.HasValue && header.MsgType != VeldadexMessageType.HeartBeat && msg.AppMessageType() != AppMsgType.Disconnect)
                    {
                        var ack = new StatusResponse(Ack.Value) { AppId = header.MsgAppId, MessageType = header.MsgType };
                        // The ack reuses the answered message's app id and type, and its subheader
                        // carries a fresh id plus the answered message's id.
                        Send(new VeldadexMessage(ack, 0) { SubHeader = new VeldadexMsgSubHeader1(AppMsgType.StatusResponse, _nextId++, msg.MessageId()) });
                    }
                }
            }
            catch (Exception) { }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                // Read may return fewer bytes than asked, so it loops. A return of 0 means the
                // peer closed the connection.
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        public void Send(VeldadexDataMessage data) => Send(new VeldadexMessage(data, _nextId++));

        public void Send(VeldadexMessage msg)
        {
            var bytes = msg.ToByteArray();
            // The lock keeps the reader thread's acks from interleaving their bytes with a message
            // the test is writing.
            lock (this)
                _client.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sends the message in three TCP segments: part of the header, the rest of it with part of
        /// the body, then the rest of the body.
        /// </summary>
        public void SendInPieces(VeldadexDataMessage data)
        {
            var bytes = new VeldadexMessage(data, _nextId++).ToByteArray();
            lock (this)
            {
                // The header is 9 bytes long, so the second piece straddles the header and body.
                // The 100 ms pauses make separate reads likely, and the lock is held for about 300
                // ms, delaying acks.
                foreach (var (from, to) in new[] { (0, 4), (4, 14), (14, bytes.Length) })
                {
                    _client.GetStream().Write(bytes, from, to - from);
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Waits for a message the driver sent that matches, skipping the others.
        /// </summary>
        public VeldadexMessage WaitFor(Func<VeldadexMessage, bool> match, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // The timeout is the remaining time clamped at zero. Non-matching messages are
            // consumed and lost, so a later wait cannot find a message an earlier wait skipped.
            while (Received.TryTake(out var msg, until - DateTime.Now < TimeSpan.Zero ? TimeSpan.Zero : until - DateTime.Now))
            {
                if (match(msg))
                    return msg;
            }
            Assert.Fail("the controller received no matching message");
            return null;
        }

        public T WaitFor<T>(Func<T, bool> match = null, int seconds = 10) where T : VeldadexDataMessage
        {
            // The predicate runs only on messages whose data has type T, and the match is cast
            // back to T.
            return (T)WaitFor(m => m.DataMsg is T t && (match == null || match(t)), seconds).DataMsg;
        }

        /// <summary>
        /// Only the current connection closes. The listener keeps accepting, so the driver can
        /// reconnect.
        /// </summary>
        public void Drop() => _client?.Close();

        public void Dispose()
        {
            _listener.Stop();
            _client?.Close();
        }
    }
}
