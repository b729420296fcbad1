/*
 * Collects session log events as single-line JSON records in memory, decides which ones to keep,
 * and appends them to a file when flushed. Add applies repeat suppression per event name and key,
 * then the session line caps, then formats the surviving record and queues it. Flush later drains
 * the queue to disk in order. Format and its helpers keep each record within a byte budget, with
 * markup stripped and values truncated. ToDelete is a separate static policy that picks log files
 * to remove, and flushes never overlap because _io serializes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SimpleLobby.Core
{
    // Policy core for the session log: JSONL line format, repeat
    // suppression, the per-session line cap, appending pending lines to
    // disk, and rotation decisions.
    internal sealed class LobbyLogCore
    {
        internal const int MaxLinesPerSession = 5000;   // + one truncation marker
        /// <summary>
        /// Lines kept back for priority events: non-priority events stop at 5000 − 200 = 4800
        /// lines.
        /// </summary>
        internal const int ReservedForPriority = 200;
        /// <summary>
        /// Limit on a formatted record in UTF-8 bytes, checked after building; a record over it is
        /// replaced by a fields-free one.
        /// </summary>
        internal const int MaxLineBytes = 512;
        internal const int MaxField = 96;
        // Fields that carry lists (loaded mod names) get far more room; the
        // line-byte cap remains the only backstop. Other values keep
        // MaxField.
        internal const int MaxListField = 360;
        /// <summary>
        /// Per event-and-key pair, at most 10 lines are written per 30-second window; later repeats
        /// in that window only raise the dup tally.
        /// </summary>
        internal const int RepeatsPerWindow = 10;       // then count silently
        internal const double RepeatWindowSec = 30;
        /// <summary>
        /// Rotation limits for ToDelete: a file is kept only while the kept count is under 30 and
        /// the running total stays within 20 MiB.
        /// </summary>
        internal const int KeepSessions = 30;
        internal const long KeepBytes = 20L * 1024 * 1024;    // 20 MiB

        /// <summary>
        /// Events exempt from the 4800-line stop; ordinal comparison, so names must match exactly,
        /// including case.
        /// </summary>
        internal static readonly HashSet<string> Priority = new HashSet<string>(StringComparer.Ordinal)
        {
            "guard", "kick", "ban", "unban", "rate", "join_refused",
            "permaban", "flood", "session_end", "truncated"
        };

        /// <summary>
        /// Guards _pending, _repeat, the counters and the marker flag.
        /// </summary>
        private readonly object _lock = new object();
        private readonly object _io = new object();   // serializes FlushLocked
        private readonly List<string> _pending = new List<string>();
        /// <summary>
        /// Keyed by event name + '|' + key: window start time, lines written in that window, and
        /// repeats dropped in it.
        /// </summary>
        private readonly Dictionary<string, (double first, int count, int dup)> _repeat
            = new Dictionary<string, (double, int, int)>();
        /// <summary>
        /// Makes the truncated marker a one-time record per instance.
        /// </summary>
        private bool _truncatedMarked;

        /// <summary>
        /// Counts every queued record, including the truncated marker; Suppressed counts every
        /// refusal, from the repeat rule or the caps.
        /// </summary>
        internal int Lines { get; private set; }
        internal int Suppressed { get; private set; }

        // Returns the formatted line, or null when suppressed.
        internal string Add(DateTimeOffset t, double now, string e, string key,
                            IList<KeyValuePair<string, object>> fields)
        {
            lock (_lock)
            {
                bool prio = Priority.Contains(e);
                var dup = 0;
                // Records with a null key, and session_start/session_end, skip repeat tracking
                // entirely.
                if (key != null && e != "session_start" && e != "session_end")
                {
                    var id = e + "|" + key;
                    if (_repeat.TryGetValue(id, out var r) && now - r.first < RepeatWindowSec)
                    {
                        if (r.count >= RepeatsPerWindow)
                        {
                            _repeat[id] = (r.first, r.count, r.dup + 1);
                            Suppressed++;
                            return null;
                        }
                        _repeat[id] = (r.first, r.count + 1, r.dup);
                    }
                    else
                    {
                        // New or expired window: r holds the old entry (or its default, dup 0,
                        // when absent), and its dropped tally rides on this line as a dup field.
                        // Example: 14 identical events in 30 s write 10 lines and drop 4; the next
                        // one after the window writes with dup=4 and opens a fresh window.
                        dup = r.dup;
                        _repeat[id] = (now, 1, 0);
                    }
                }

                // Priority events may eat the reserve; read/info events stop
                // 200 lines early so a spam session keeps room for the ban.
                var principalCap = MaxLinesPerSession - ReservedForPriority;
                // Hard stop at 4999 queued lines for everything but session_end, so the closing
                // record still fits within 5000.
                if (Lines >= MaxLinesPerSession - 1 && e != "session_end")
                {
                    Suppressed++;
                    return null;
                }
                // Non-priority events stop at 4800; the first such refusal queues one truncated
                // marker, counted in Lines, so a reader can see the log was cut.
                if (!prio && Lines >= principalCap)
                {
                    Suppressed++;
                    if (!_truncatedMarked)
                    {
                        _truncatedMarked = true;
                        var marker = Format(t, "truncated",
                            new[] { new KeyValuePair<string, object>(
                                "why", string.Format("{0} lines: only guard/kick/ban/rate events from here on",
                                                     principalCap)) });
                        _pending.Add(marker);
                        Lines++;
                    }
                    return null;
                }

                // Copied so the dup field goes into a private list, not the caller's.
                var ordered = fields != null
                    ? fields.ToList()
                    : new List<KeyValuePair<string, object>>();
                if (dup > 0)
                {
                    ordered.Add(new KeyValuePair<string, object>("dup", dup));
                }
                var line = Format(t, e, ordered);
                // Queued only; nothing reaches disk until Flush.
                _pending.Add(line);
                Lines++;
                return line;
            }
        }

        internal int PendingCount { get { lock (_lock) return _pending.Count; } }

        internal int Flush(string path)
        {
            // Single-writer-at-a-time: the queue move below is atomic, but
            // the disk write isn't, so serialize the whole drain.
            lock (_io)
            {
                return FlushLocked(path);
            }
        }

        private int FlushLocked(string path)
        {
            List<string> batch;
            // Only the queue swap holds _lock, so Add is not blocked while the file is written;
            // lines added meanwhile wait for the next flush.
            lock (_lock)
            {
                if (_pending.Count == 0)
                {
                    return 0;
                }
                batch = new List<string>(_pending);
                _pending.Clear();
            }
            // UTF-8 without BOM; append so a relaunched session adds to the
            // existing file rather than truncating it.
            using (var w = new StreamWriter(path, true, new UTF8Encoding(false)))
            {
                // '\n' is written explicitly rather than WriteLine, so the separator is the same
                // on every platform.
                foreach (var line in batch)
                {
                    w.Write(line);
                    w.Write('\n');
                }
            }
            return batch.Count;
        }

        // ---------------- formatting ----------------

        internal static string Format(DateTimeOffset t, string e,
            IList<KeyValuePair<string, object>> fields)
        {
            var sb = new StringBuilder(160);
            // Layout is t, e, then fields in the order given; the timestamp carries milliseconds
            // and the UTC offset and uses the invariant culture.
            sb.Append("{\"t\":\"")
              .Append(t.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture))
              .Append("\",\"e\":");
            Str(sb, e, 32);
            if (fields != null)
            foreach (var kv in fields)
            {
                // Null keys and null values are dropped rather than written as JSON null; only the
                // mods field gets the longer list limit.
                if (kv.Key == null || kv.Value == null) continue;
                sb.Append(',');
                Str(sb, kv.Key, 24);
                sb.Append(':');
                Value(sb, kv.Value, kv.Key == "mods" ? MaxListField : MaxField);
            }
            sb.Append('}');
            var line = sb.ToString();
            // Measured in UTF-8 bytes, not chars, since non-ASCII text can pass 512 bytes with
            // fewer characters.
            if (Encoding.UTF8.GetByteCount(line) <= MaxLineBytes)
            {
                return line;
            }
            // Fixed-shape fallback: can never exceed 512 by construction.
            var sb2 = new StringBuilder();
            sb2.Append("{\"t\":\"").Append(t.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture)).Append("\",\"e\":");
            Str(sb2, e, 32);
            sb2.Append(",\"cut\":true}");
            return sb2.ToString();
        }

        /// <summary>
        /// Booleans and integer types become bare JSON values, floats and doubles numbers, and
        /// anything else its ToString text as a quoted, truncated string.
        /// </summary>
        private static void Value(StringBuilder sb, object v, int max)
        {
            if (v is bool b) { sb.Append(b ? "true" : "false"); return; }
            if (v is int || v is long || v is uint || v is ulong || v is short || v is ushort || v is byte)
            {
                // A ulong above 2^53 cannot travel through a JSON number: a
                // SteamID64 is 17 digits, so it would read back garbled even
                // though the line itself is valid. Decimal string instead.
                if (v is ulong u64 && u64 > 9007199254740991UL)
                {
                    Str(sb, u64.ToString(), 24); return;
                }
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return;
            }
            if (v is float || v is double)
            {
                var d = Convert.ToDouble(v);
                // NaN and infinities have no JSON number form, so they become null; '0.###' keeps
                // at most three decimals and drops trailing zeros: 2.0 gives 2, 0.12345 gives
                // 0.123.
                sb.Append(double.IsNaN(d) || double.IsInfinity(d)
                    ? "null" : d.ToString("0.###", CultureInfo.InvariantCulture));
                return;
            }
            Str(sb, v.ToString(), max);
        }

        internal static void Str(StringBuilder sb, string s, int max)
        {
            // Markup is stripped before the length check, so the limit applies to visible text; a
            // cut string is max characters plus one ellipsis.
            s = RichText.Strip(s ?? "");
            if (s.Length > max)
            {
                s = s.Substring(0, max) + "…";
            }
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        // Control characters and U+2028/U+2029 become spaces, so a record never
                        // spans more than one line.
                        if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append(' ');
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---------------- rotation ----------------

        // Newest first: keep the current session, then the 30 newest others
        // within 20 MiB; everything else is deleted. Sort ties break by file
        // name descending (ordinal).
        internal static List<string> ToDelete(IEnumerable<(string path, long size, DateTime mtime)> files,
                                              string current)
        {
            // Newest first, so the older files are the ones that run into the limits.
            var list = files
                .OrderByDescending(f => f.mtime)
                .ThenByDescending(f => f.path, StringComparer.Ordinal)
                .ToList();
            var del = new List<string>();
            long bytes = 0;
            int kept = 0;
            foreach (var f in list)
            {
                var isCurrent = current != null && string.Equals(f.path, current, StringComparison.Ordinal);
                // The current file is kept regardless but still adds to kept and bytes. Example,
                // newest first: current 5 MiB, then 10, 8, 1 MiB gives totals 5 and 15; 8 would
                // reach 23, over 20, so it is deleted; 1 brings the total to 16 and is kept, since
                // the loop skips rather than stops.
                if (isCurrent || (kept < KeepSessions && bytes + f.size <= KeepBytes))
                {
                    kept++;
                    bytes += f.size;
                }
                else
                {
                    del.Add(f.path);
                }
            }
            return del;
        }
    }
}
