using System.Collections.Generic;

namespace SimpleLobby.Core
{
    // Per-sender message-rate meter.
    //
    // Pure logic, no Unity/Steam, so the windowing and thresholds are
    // directly testable.
    internal sealed class FloodMeter
    {
        private sealed class SenderState
        {
            internal int Count;            // packets in the current 1-second window
            internal int HotSeconds;       // consecutive seconds > DropPerSec
            internal int Peak;             // highest second observed
            internal long Total;           // every packet seen, including dropped
            internal long Dropped;         // packets ignored over the drop line
            internal bool Kicked;
            internal long Second = -1;     // window id (whole seconds)
            internal double LastWarn = double.NegativeInfinity;
        }

        private readonly Dictionary<ulong, SenderState> _states = new Dictionary<ulong, SenderState>();

        internal const int WarnPerSec = 150;      // log only
        internal const int DropPerSec = 400;      // ignore further packets this second
        internal const int KickPerSec = 1200;     // kick outright
        internal const int KickSustainSeconds = 3; // OR this many seconds above DropPerSec
        internal const double WarnEverySec = 30;

        internal void Reset() => _states.Clear();
        /// <summary>
        /// Forgetting a sender also clears its Kicked flag and hot streak, so a returning sender
        /// starts fresh.
        /// </summary>
        internal void Forget(ulong sender) => _states.Remove(sender);

        internal Verdict Note(ulong sender, double now)
        {
            // A new sender starts with Second = -1, so its first packet opens a window without
            // judging a previous one.
            if (!_states.TryGetValue(sender, out SenderState st)) _states[sender] = st = new SenderState();

            // Count in whole seconds. A new window also judges how the
            // previous one ended: the sustain streak is CONSECUTIVE seconds
            // over the drop line, so a second at or below it, or a gap,
            // resets the streak.
            long sec = (long)System.Math.Floor(now);
            if (sec != st.Second)
            {
                if (st.Second >= 0)
                    st.HotSeconds = st.Count > DropPerSec && sec == st.Second + 1
                        ? st.HotSeconds : 0;
                st.Second = sec;
                st.Count = 0;
            }

            st.Count++;
            st.Total++;
            if (st.Count > st.Peak) st.Peak = st.Count;
            // This fires only once per second, on packet 401, so HotSeconds counts seconds, not
            // packets.
            if (st.Count == DropPerSec + 1) st.HotSeconds++;   // first packet over the line this second

            // The sustain test runs only on packet 401. For example, seconds 10, 11 and 12 each
            // pass 400 packets, giving HotSeconds 1, 2, 3, so the kick comes on packet 401 of
            // second 12. Kicked makes Kick a one-time verdict; later floods only get Drop.
            if (!st.Kicked && (st.Count >= KickPerSec
                || (st.Count == DropPerSec + 1 && st.HotSeconds >= KickSustainSeconds)))
            {
                st.Kicked = true;
                st.Dropped++;
                return Verdict.Kick;
            }
            if (st.Count > DropPerSec)
            {
                st.Dropped++;
                return Verdict.Drop;
            }
            // This warns only on packet 151, at most once per 30 seconds. LastWarn starts at
            // negative infinity, so the first crossing always warns.
            if (st.Count == WarnPerSec + 1 && now - st.LastWarn >= WarnEverySec)
            {
                st.LastWarn = now;
                return Verdict.Warn;
            }
            return Verdict.Ok;
        }

        internal int CountThisSecond(ulong sender) => _states.TryGetValue(sender, out SenderState s) ? s.Count : 0;
        internal int Peak(ulong sender) => _states.TryGetValue(sender, out SenderState s) ? s.Peak : 0;
        internal long Dropped(ulong sender) => _states.TryGetValue(sender, out SenderState s) ? s.Dropped : 0;
        internal long Total(ulong sender) => _states.TryGetValue(sender, out SenderState s) ? s.Total : 0;
        internal IEnumerable<ulong> Senders => _states.Keys;

        internal enum Verdict { Ok, Warn, Drop, Kick }
    }
}
