#if STANDIN
// Stand-in for the Windows System event log, which Mono lacks (no Eventing.Reader).
// It reads events.log in the host folder ($STANDIN_HOST, else $HOME/standin-host), one event a line:
//   2026-12-14T17:55:00|disk|157|3|message   = local time|provider|event id|level (1-4)|message
// and applies the subset of XPath the program sends: Provider[@Name='x'] and (EventID=n or Level=n ...)
// groups ORed together, plus timediff(@SystemTime) <= ms.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName, FilePath }

    public class EventLogQuery
    {
        internal readonly string LogPath, Query;
        internal readonly PathType Type;
        public EventLogQuery(string path, PathType pathType, string query) { LogPath = path; Type = pathType; Query = query; }
    }

    public class EventRecord : IDisposable
    {
        internal string Message;
        internal int Level;
        public DateTime? TimeCreated { get; internal set; }
        public int Id { get; internal set; }
        public string ProviderName { get; internal set; }
        public string FormatDescription() { return Message; }
        public void Dispose() { }
    }

    public class EventLogReader : IDisposable
    {
        // One Provider[@Name='x'] group; both lists empty means any event of that provider.
        class Group { public string Provider; public List<int> Ids = new List<int>(), Levels = new List<int>(); }

        readonly Queue<EventRecord> hits = new Queue<EventRecord>();

        public EventLogReader(EventLogQuery q)
        {
            // Only the System log exists here; anything else is simply empty.
            if (q.Type != PathType.LogName || !string.Equals(q.LogPath, "System", StringComparison.OrdinalIgnoreCase)) return;
            string text = q.Query ?? "";
            var groups = new List<Group>();
            // The condition after a provider is either parenthesised "(EventID=7 or ...)" or a single bare term.
            foreach (Match m in Regex.Matches(text, @"Provider\[@Name='([^']*)'\]\s*(?:and\s*(\([^()]*\)|(?:EventID|Level)\s*=\s*\d+))?"))
            {
                var g = new Group { Provider = m.Groups[1].Value };
                foreach (Match c in Regex.Matches(m.Groups[2].Value, @"(EventID|Level)\s*=\s*(\d+)"))
                    (c.Groups[1].Value == "Level" ? g.Levels : g.Ids).Add(int.Parse(c.Groups[2].Value));
                groups.Add(g);
            }
            var t = Regex.Match(text, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
            double maxMs = t.Success ? double.Parse(t.Groups[1].Value, CultureInfo.InvariantCulture) : double.MaxValue;

            string file = Path.Combine(NvmeDoctor.StandinHost.Dir, "events.log");
            if (!File.Exists(file)) return;
            DateTime now = DateTime.Now;
            foreach (string line in File.ReadAllLines(file))
            {
                var e = Parse(line);
                if (e == null) continue;
                // Age is now minus the event time; a future event counts as age 0.
                double age = Math.Max(0, (now - e.TimeCreated.Value).TotalMilliseconds);
                if (age > maxMs) continue;
                // No provider groups in the query means no provider filter.
                bool ok = groups.Count == 0;
                foreach (var g in groups)
                    if (string.Equals(g.Provider, e.ProviderName, StringComparison.OrdinalIgnoreCase)
                        && ((g.Ids.Count == 0 && g.Levels.Count == 0) || g.Ids.Contains(e.Id) || g.Levels.Contains(e.Level)))
                    { ok = true; break; }
                if (ok) hits.Enqueue(e);
            }
        }

        static EventRecord Parse(string line)
        {
            string[] p = line.Split(new[] { '|' }, 5);   // the message keeps any further '|'
            if (p.Length < 5) return null;
            DateTime time; int id, level;
            if (!DateTime.TryParseExact(p[0].Trim(), "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out time)
                || !int.TryParse(p[2].Trim(), out id) || !int.TryParse(p[3].Trim(), out level) || p[1].Trim().Length == 0) return null;
            return new EventRecord { TimeCreated = time, ProviderName = p[1].Trim(), Id = id, Level = level, Message = p[4] };
        }

        /// <summary>Next matching event in file order (oldest first), or null at the end.</summary>
        public EventRecord ReadEvent() { return hits.Count > 0 ? hits.Dequeue() : null; }

        public void Dispose() { hits.Clear(); }
    }
}
#endif
