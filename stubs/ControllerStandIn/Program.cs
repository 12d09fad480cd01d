// Stand-in for the group controller hardware (one link), used to run and watch the driver here.
// It listens on 127.0.0.1:<port>, prints what the driver sends, acknowledges it (Ok, or
// BackupGroup with --backup), sends heartbeats, and answers DestinationCall with
// YourTransportation and OpenDop with DopClosed.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Veldadex.Messages.Data;
using Veldadex.Messages.Enums;
using Veldadex.Messages.Extensions;
using Veldadex.Messages.Headers;

namespace ControllerStandIn
{
    internal static class Program
    {
        private static readonly object Lock = new object();
        private static NetworkStream _stream;
        private static VeldadexAppId _linkAppId = VeldadexAppId.Undefined;
        private static uint _nextId = 1;
        private static bool _backup;

        private static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: mono ControllerStandIn.exe <port> [--backup]");
                return 1;
            }
            _backup = args.Skip(1).Contains("--backup");

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Print($"listening on 127.0.0.1:{port}{(_backup ? " as backup" : "")}");
            using (new Timer(_ => SendHeartBeat(), null, 3000, 3000))
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        Print($"connected: {client.Client.RemoteEndPoint}");
                        Serve(client.GetStream());
                        Print("connection closed");
                    }
                }
            }
        }

        private static void Serve(NetworkStream ns)
        {
            lock (Lock)
            {
                _stream = ns;
                _linkAppId = VeldadexAppId.Undefined;
            }
            try
            {
                while (true)
                {
                    var head = ReadExactly(ns, (int)VeldadexHeaderBase.MessageHeaderSize);
                    if (head == null)
                        break;
                    var header = new VeldadexMsgHeader(head);
                    if (header.MsgSize < VeldadexHeaderBase.MessageHeaderSize || header.MsgSize > 65536)
                    {
                        Print($"bad message size {header.MsgSize}, dropping the connection");
                        break;
                    }
                    var body = ReadExactly(ns, (int)header.MsgSize - 9);
                    if (body == null)
                        break;
                    try
                    {
                        Handle(header, body);
                    }
                    catch (Exception e)
                    {
                        Print($"cannot decode {header.MsgAppId}/{header.MsgType} ({body.Length} bytes): {e.Message}");
                    }
                }
            }
            catch (IOException e)
            {
                Print($"read failed: {e.Message}");
            }
            finally
            {
                lock (Lock)
                {
                    _stream = null;
                }
            }
        }

        private static void Handle(VeldadexMsgHeader header, byte[] body)
        {
            lock (Lock)
            {
                if (_linkAppId == VeldadexAppId.Undefined)
                    _linkAppId = header.MsgAppId;
            }

            var msg = new VeldadexMessage(header, body);
            var type = msg.AppMessageType();
            var text = Safe(msg.ToString);
            DestinationCall call = null;
            if (msg.DataMsg == null && header.MsgType != VeldadexMessageType.HeartBeat)
            {
                // The codec does not decode these on the DestinationCall (RCGIF) link.
                if (type == AppMsgType.DestinationCall)
                {
                    var c = call = new DestinationCall(body);
                    text = Safe(() => $"Terminal: {c.TerminalId}, CallType: {c.DestCallType}, State: {c.CallState}, " +
                           $"User: {c.UserId.CardNumber()}/{c.UserId.DNAUserId()}, Src: {c.SourceFloor}/{c.SourceSide}, " +
                           $"Dest: {c.DestFloor}/{c.DestSide}, Passengers: {c.NoOfPassengers}, Lifts: {c.Lifts}");
                }
                else if (type == AppMsgType.Disconnect)
                    text = new Disconnect(body).ToString();
            }
            Print($"< {msg.AppMessageTypeName()} ({msg.MessageId()}) {text}");

            if (header.MsgType == VeldadexMessageType.HeartBeat || type == AppMsgType.Disconnect)
                return;

            var status = new StatusResponse(_backup ? ResponseCode.BackupGroup : ResponseCode.Ok);
            Send(header, status, msg.MessageId());

            if (call != null)
            {
                // Layout read by YourTransportation(bytes, 0): 35 bytes.
                var data = new byte[35];
                BitConverter.GetBytes(call.TerminalId).CopyTo(data, 0);
                BitConverter.GetBytes(call.DestCallType).CopyTo(data, 2);
                Array.Copy(body, 20 + 5, data, 5, 16);      // user id as received
                data[21] = 1;                               // serving elevator
                data[23] = call.SourceFloor;
                data[24] = call.SourceSide;
                data[26] = call.DestFloor;
                data[27] = call.DestSide;
                BitConverter.GetBytes((ushort)30).CopyTo(data, 28);    // estimated time
                Send(header, new YourTransportation(data, 0), 0);
            }
            else if (type == AppMsgType.OpenDop || type == AppMsgType.OpenDopWithCallTypes)
            {
                var open = msg.DataMsg as OpenDop;
                var openCt = msg.DataMsg as OpenDopWithCallType;
                var dopId = open?.DopId ?? openCt.DopId;
                var floorId = open?.FloorId ?? openCt.FloorId;
                var first = (open?.Opens ?? openCt.Opens)?.FirstOrDefault() ?? 0u;

                // Layout read by DopClosed(bytes, 0): 32 bytes.
                var data = new byte[32];
                data[0] = dopId;
                BitConverter.GetBytes(floorId).CopyTo(data, 1);
                BitConverter.GetBytes((ushort)(first & 0xFF)).CopyTo(data, 4);
                data[7] = (byte)(((first >> 24) & 0x03) | (uint)DopSides.SrcFront);
                Array.Copy(body, 20 + 5, data, 8, 16);      // user id as received
                BitConverter.GetBytes(DateTime.Now.ToFileTimeUtc()).CopyTo(data, 24);
                Send(header, new DopClosed(data, 0), 0);
            }
        }

        // Frames data in the app id / message type of the link (the header of the message answered).
        private static void Send(VeldadexMsgHeader link, VeldadexDataMessage data, uint respId)
        {
            data.AppId = link.MsgAppId;
            data.MessageType = link.MsgType;
            lock (Lock)
            {
                var id = _nextId++;
                var msg = new VeldadexMessage(data, id);
                msg.SubHeader = new VeldadexMsgSubHeader1(data.AppMsgType, id, respId);
                Write(msg, $"{data.GetType().Name} ({id}/{respId}) {Safe(data.ToString)}");
            }
        }

        private static void SendHeartBeat()
        {
            lock (Lock)
            {
                if (_stream != null && _linkAppId != VeldadexAppId.Undefined)
                {
                    var msg = new VeldadexMessage(new HeartBeat(_linkAppId), 0);
                    Write(msg, msg.AppMessageTypeName());
                }
            }
        }

        // Called with Lock held.
        private static void Write(VeldadexMessage msg, string text)
        {
            if (_stream == null)
                return;
            var bytes = msg.ToByteArray();
            try
            {
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
                Print($"> {text}");
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                Print($"send failed: {e.Message}");
            }
        }

        private static byte[] ReadExactly(Stream s, int count)
        {
            var buf = new byte[count];
            var got = 0;
            while (got < count)
            {
                var n = s.Read(buf, got, count - got);
                if (n == 0)
                    return null;
                got += n;
            }
            return buf;
        }

        // The codec's texts throw for some user ids (CardNumber() overflows when bit 63 is set).
        private static string Safe(Func<string> text)
        {
            try
            {
                return text();
            }
            catch (Exception e)
            {
                return $"(cannot print: {e.Message})";
            }
        }

        private static void Print(string line)
        {
            lock (Console.Out)
            {
                Console.WriteLine(Regex.Replace(line, @"\s+", " ").Trim());
                Console.Out.Flush();
            }
        }
    }
}
