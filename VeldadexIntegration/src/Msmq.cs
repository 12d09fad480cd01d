using System;
using System.IO;
using System.Messaging;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SmartInspectLogging;

namespace Veldadex.Integration
{
    /// <summary>
    /// The host's queues: commands come in as JSON CmdMessages, events go out as DnaEvent XML and
    /// status as JSON DnaStatusMsgs.
    /// </summary>
    public static class Msmq
    {
        public const string CommandQueue = @".\private$\veldadex.commands";
        public const string EventQueue = @".\private$\veldadex.events";
        public const string StatusQueue = @".\private$\veldadex.status";

        private static CancellationTokenSource _cancelRead;
        private static Task _readTask;

        /// <summary>
        /// Creates the queues that are missing and starts reading commands in the background.
        /// </summary>
        public static void StartQueues()
        {
            foreach (var path in new[] { CommandQueue, EventQueue, StatusQueue })
            {
                if (!MessageQueue.Exists(path))
                {
                    MessageQueue.Create(path).Dispose();
                }
            }

            _cancelRead = new CancellationTokenSource();
            var token = _cancelRead.Token;
            // A thread of its own: the reader blocks while it waits for a command.
            _readTask = Task.Factory.StartNew(() => ReadCommands(token), TaskCreationOptions.LongRunning);
        }

        public static void Shutdown()
        {
            _cancelRead?.Cancel();
            _readTask?.Wait();
            SiLogger.LogMessage("Message Queues Shut Down");
        }

        private static void ReadCommands(CancellationToken token)
        {
            using var queue = new MessageQueue(CommandQueue);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var msg = queue.Receive(TimeSpan.FromMilliseconds(500));
                    using var reader = new StreamReader(msg.BodyStream);
                    var cmd = JsonConvert.DeserializeObject<CmdMessage>(reader.ReadToEnd());
                    if (cmd.IsExpired)
                    {
                        SiLogger.LogWarning("Skipped expired command {0} (expired {1})", cmd.MessageType, cmd.Expires);
                    }
                    else if (!CommandDispatcher.HandleCommand(cmd))
                    {
                        SiLogger.LogWarning("Unknown command {0}", cmd.MessageType);
                    }
                }
                catch (MessageQueueException e) when (e.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                {
                }
                catch (Exception e)
                {
                    // A command that fails is logged and the next one is read.
                    SiLogger.LogException("Handling Command", e);
                }
            }
        }

        public static void SendEvent(DnaEvent dnaEvent)
        {
            Send(EventQueue, dnaEvent.AsXml());
        }

        public static void SendStatus(DnaStatusMsg statusMsg)
        {
            Send(StatusQueue, JsonConvert.SerializeObject(statusMsg));
        }

        private static void Send(string path, string body)
        {
            using var queue = new MessageQueue(path);
            queue.Send(new Message { BodyStream = body.ToStream() });
        }
    }
}
