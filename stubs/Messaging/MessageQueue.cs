// Stands in for System.Messaging's MessageQueue. MSMQ is a Windows server and isn't available
// here, so this small stand-in keeps each queue as a folder with one file per message.
// A path like .\private$\veldadex.commands maps to the folder <root>/veldadex.commands, where
// <root> is the MSMQ_ROOT environment variable (default: "queues" in the working folder).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Messaging
{
    public class MessageQueue : IDisposable
    {
        static long counter;
        static readonly object receiveLock = new object();
        readonly string path;

        public MessageQueue(string path)
        {
            this.path = path;
        }

        public static bool Exists(string path)
        {
            return Directory.Exists(Folder(path));
        }

        public static MessageQueue Create(string path)
        {
            Directory.CreateDirectory(Folder(path));
            return new MessageQueue(path);
        }

        // Writes the body to a temporary file, then renames it, so readers never see half a message.
        public void Send(object obj)
        {
            var message = (Message)obj;
            string folder = Folder(path);
            string temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
            using (var file = File.Create(temp))
            {
                if (message.BodyStream.CanSeek)
                {
                    message.BodyStream.Position = 0;
                }
                message.BodyStream.CopyTo(file);
            }
            string name = DateTime.UtcNow.Ticks.ToString("D19") + "-" + Interlocked.Increment(ref counter).ToString("D10") + ".msg";
            File.Move(temp, Path.Combine(folder, name));
        }

        // Takes the oldest file (by last-write time, then name), skipping *.tmp; waits for one
        // until the timeout.
        public Message Receive(TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var files = new DirectoryInfo(Folder(path)).GetFiles()
                    .Where(f => !f.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f.LastWriteTimeUtc)
                    .ThenBy(f => f.Name, StringComparer.Ordinal);
                foreach (var file in files)
                {
                    // Another thread may have taken the file since the listing. (Mono's File.Move
                    // is a hard link plus an unlink, so renaming can't claim a file; receivers in
                    // other processes on the same queue are not supported.)
                    lock (receiveLock)
                    {
                        if (!File.Exists(file.FullName))
                        {
                            continue;
                        }
                        byte[] body = File.ReadAllBytes(file.FullName);
                        File.Delete(file.FullName);
                        return new Message { BodyStream = new MemoryStream(body) };
                    }
                }
                if (watch.Elapsed >= timeout)
                {
                    throw new MessageQueueException(MessageQueueErrorCode.IOTimeout);
                }
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
        }

        static string Folder(string path)
        {
            string root = Environment.GetEnvironmentVariable("MSMQ_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = "queues";
            }
            return Path.Combine(root, path.Substring(path.LastIndexOf('\\') + 1));
        }
    }
}
