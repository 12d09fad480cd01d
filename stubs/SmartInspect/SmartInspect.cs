// Stands in for Gurock SmartInspect's SmartInspect class. SmartInspect isn't available here, so
// this small stand-in appends each entry as text to the file(filename="...") connection and
// echoes it to the console; other connections, such as pipe(...), are ignored.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Gurock.SmartInspect
{
    public class SmartInspect
    {
        readonly object writeLock = new object();
        string connections;
        string fileName;

        public string AppName { get; set; }

        public Level Level { get; set; } = Level.Debug;

        public bool Enabled { get; set; }

        public string Connections
        {
            get
            {
                return connections;
            }
            set
            {
                connections = value;
                Match match = Regex.Match(value ?? "", @"\bfile\s*\((?:[^)""]|""[^""]*"")*?\bfilename\s*=\s*""([^""]*)""");
                fileName = match.Success ? match.Groups[1].Value : null;
            }
        }

        internal void Write(Level level, string text)
        {
            if (!Enabled || level < Level)
            {
                return;
            }
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + ": " + text + Environment.NewLine;
            lock (writeLock)
            {
                Console.Write(line);
                if (fileName != null)
                {
                    try
                    {
                        File.AppendAllText(fileName, line);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Could not write to log file " + fileName + ": " + e.Message);
                    }
                }
            }
        }
    }
}
