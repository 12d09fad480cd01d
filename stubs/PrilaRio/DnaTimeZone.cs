// Stand-in for the time zone classes of the host's PrilaRio.DNAFusion library, backed by SQLite
// through Mono.Data.Sqlite: a time zone is active while the current time lies in one of its rows of
// [TimeZoneIntervals] (StartTime <= t < EndTime).
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.Threading;
using Mono.Data.Sqlite;

namespace PrilaRio.DNAFusion
{
    public static class DnaTimeZone
    {
        /// <summary>
        /// The time set goes in the high 16 bits and the zone in the low 16, so a set-0 key is the
        /// bare zone number.
        /// </summary>
        public static uint MakeKey(int set, int zone)
        {
            return ((uint)set << 16) | ((uint)zone & 0xFFFF);
        }
    }

    public class DnaTimeZoneChangeArgs : EventArgs
    {
        public int TimeSet { get; set; }
        public int TimeZone { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Holds the intervals of every time zone, read at construction. While anyone listens to
    /// OnTimeZoneChange, a timer compares each zone's state once a second with its last state and
    /// raises the event when it flipped.
    /// </summary>
    public class DnaTimeZoneManager
    {
        private readonly object _lock = new object();
        private readonly object _tickLock = new object();
        private readonly Dictionary<uint, List<Interval>> _intervals = new Dictionary<uint, List<Interval>>();
        private readonly Dictionary<uint, bool> _lastState = new Dictionary<uint, bool>();
        private EventHandler<DnaTimeZoneChangeArgs> _onTimeZoneChange;
        private Timer _timer;

        public DnaTimeZoneManager(int site)
        {
            DateTime now = DateTime.Now;
            foreach (Interval interval in ReadIntervals(null, null))
            {
                uint key = DnaTimeZone.MakeKey(interval.TimeSet, interval.TimeZone);
                if (!_intervals.ContainsKey(key))
                {
                    _intervals[key] = new List<Interval>();
                }
                _intervals[key].Add(interval);
            }
            foreach (uint key in _intervals.Keys)
            {
                _lastState[key] = IsActive(key, now);
            }
        }

        public event EventHandler<DnaTimeZoneChangeArgs> OnTimeZoneChange
        {
            add
            {
                lock (_lock)
                {
                    _onTimeZoneChange += value;
                    if (_onTimeZoneChange != null && _timer == null)
                    {
                        _timer = new Timer(Tick, null, 1000, 1000);
                    }
                }
            }
            remove
            {
                lock (_lock)
                {
                    _onTimeZoneChange -= value;
                    if (_onTimeZoneChange == null && _timer != null)
                    {
                        _timer.Dispose();
                        _timer = null;
                    }
                }
            }
        }

        /// <summary>
        /// zone is a key from DnaTimeZone.MakeKey. A zone without intervals is inactive.
        /// </summary>
        public bool IsTimeZoneActive(uint zone, DateTime at)
        {
            lock (_lock)
            {
                return IsActive(zone, at);
            }
        }

        /// <summary>
        /// Re-reads one zone's intervals and raises OnTimeZoneChange if that changed its state.
        /// </summary>
        public void LoadTimeZone(int set, int zone)
        {
            List<Interval> intervals = ReadIntervals(set, zone);
            uint key = DnaTimeZone.MakeKey(set, zone);
            bool changed;
            bool active;
            lock (_lock)
            {
                if (intervals.Count > 0)
                {
                    _intervals[key] = intervals;
                }
                else
                {
                    _intervals.Remove(key);
                }
                active = IsActive(key, DateTime.Now);
                changed = _lastState.TryGetValue(key, out bool last) ? last != active : active;
                _lastState[key] = active;
            }
            if (changed)
            {
                Raise(key, active);
            }
        }

        private bool IsActive(uint key, DateTime at)
        {
            return _intervals.TryGetValue(key, out List<Interval> intervals) && intervals.Any(i => i.StartTime <= at && at < i.EndTime);
        }

        private void Tick(object state)
        {
            // A tick still busy in the handlers makes the next one skip.
            if (!Monitor.TryEnter(_tickLock))
            {
                return;
            }
            try
            {
                DateTime now = DateTime.Now;
                List<KeyValuePair<uint, bool>> changes = new List<KeyValuePair<uint, bool>>();
                lock (_lock)
                {
                    foreach (uint key in _lastState.Keys.ToList())
                    {
                        bool active = IsActive(key, now);
                        if (active != _lastState[key])
                        {
                            _lastState[key] = active;
                            changes.Add(new KeyValuePair<uint, bool>(key, active));
                        }
                    }
                }
                foreach (KeyValuePair<uint, bool> change in changes)
                {
                    try
                    {
                        Raise(change.Key, change.Value);
                    }
                    catch (Exception e)
                    {
                        // An exception thrown on the timer thread would end the process.
                        Console.Error.WriteLine("OnTimeZoneChange handler failed: " + e);
                    }
                }
            }
            finally
            {
                Monitor.Exit(_tickLock);
            }
        }

        private void Raise(uint key, bool active)
        {
            EventHandler<DnaTimeZoneChangeArgs> handler;
            lock (_lock)
            {
                handler = _onTimeZoneChange;
            }
            handler?.Invoke(this, new DnaTimeZoneChangeArgs { TimeSet = (int)(key >> 16), TimeZone = (int)(key & 0xFFFF), IsActive = active });
        }

        /// <summary>
        /// Reads the intervals of one zone, or of all zones when set and zone are null.
        /// </summary>
        private static List<Interval> ReadIntervals(int? set, int? zone)
        {
            List<Interval> intervals = new List<Interval>();
            using (SqliteConnection connection = Dna.Open())
            using (SqliteCommand command = new SqliteCommand("SELECT TimeSet, TimeZone, StartTime, EndTime FROM [TimeZoneIntervals]", connection))
            {
                if (set.HasValue && zone.HasValue)
                {
                    command.CommandText += " WHERE TimeSet = @set AND TimeZone = @zone";
                    command.Parameters.AddWithValue("@set", set.Value);
                    command.Parameters.AddWithValue("@zone", zone.Value);
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    List<KeyValuePair<int, PropertyInfo>> columns = Database.MapColumns(typeof(Interval), reader, 0);
                    while (reader.Read())
                    {
                        intervals.Add(Database.ReadRow<Interval>(reader, columns));
                    }
                }
            }
            return intervals;
        }

        private class Interval
        {
            public int TimeSet { get; set; }
            public int TimeZone { get; set; }
            public DateTime StartTime { get; set; }
            public DateTime EndTime { get; set; }
        }
    }
}
