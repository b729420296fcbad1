using System;
using System.Collections.Generic;

namespace SimpleLobby.Core
{
    // =============================================================
    //  Holds a late joiner until his client reports it is ready.
    //  Unity-free: the queue decides who moves and who is released;
    //  the server scene speaks the messages.
    // =============================================================
    //  Two shapes. SERIAL: one at a time, each bounded by a timeout,
    //  with a limited waiting line. PARALLEL: no queue at all; every
    //  joiner is tracked on his own until done or timed out.
    // =============================================================
    internal sealed class JoinQueueCore
    {
        internal enum Arrival { Admit, Queue, RefuseQueueFull }
        // How the serial gate leaves. TimedOutRegistered is a joiner
        // the server knows who did report the held objects but never
        // finished; anyone else timing out is TimedOutDrop.
        internal enum Outcome { None, Done, TimedOutRegistered, TimedOutDrop }
        [Flags]
        internal enum Report
        {
            None = 0,
            HeldObjects = 1,
            PlayerValues = 2,
            Levels = 4,
        }
        // CoreDoneAt starts unset: it marks when the required reports
        // were all in, which starts the level grace window.
        internal sealed class Joiner
        {
            internal ulong Id;
            internal float Since;
            internal Report Got;
            internal float CoreDoneAt = -1f;
        }
        internal Joiner Current { get; private set; }
        internal int Waiting { get { return _waiting.Count; } }
        /// <summary>
        /// Counts the serial gate, the waiting line and the parallel joiners together.
        /// </summary>
        internal bool AnyJoining { get { return Current != null || _waiting.Count > 0 || _free.Count > 0; } }
        internal int JoiningCount
        {
            get { return (Current != null ? 1 : 0) + _waiting.Count + _free.Count; }
        }
        internal bool IsWaiting(ulong id)
        {
            foreach (var j in _waiting) if (j.Id == id) return true;
            return false;
        }
        // Everyone still being gated.
        internal IEnumerable<ulong> AllIds()
        {
            if (Current != null) yield return Current.Id;
            foreach (var j in _waiting) yield return j.Id;
            foreach (var id in _free.Keys) yield return id;
        }

        // Re-arrival forgets the previous visit by id.
        internal Arrival Arrive(ulong id, float now, bool oneAtATime, int maxWaiting)
        {
            // Any earlier entry for this id is removed first, so an id is tracked in at most one
            // place.
            Forget(id);
            if (!oneAtATime)
            {
                _free[id] = new Joiner { Id = id, Since = now };
                return Arrival.Admit;
            }
            // Serial admission needs both the gate and the line to be empty. Parallel joiners in
            // _free never block it.
            if (Current == null && _waiting.Count == 0)
            {
                Current = new Joiner { Id = id, Since = now };
                return Arrival.Admit;
            }
            // With maxWaiting at zero or below, everyone who cannot be admitted at once is
            // refused.
            if (_waiting.Count >= maxWaiting) return Arrival.RefuseQueueFull;
            _waiting.AddLast(new Joiner { Id = id, Since = now });
            return Arrival.Queue;
        }

        // Moves the next waiting joiner to the gate with a fresh clock.
        internal Joiner Promote(float now)
        {
            if (Current != null || _waiting.Count == 0) return null;
            var next = _waiting.First.Value;
            _waiting.RemoveFirst();
            // The timeout clock restarts at promotion. Find does not search the waiting line, so
            // reports sent while waiting were never recorded; the state is reset anyway.
            next.Since = now;
            next.Got = Report.None;
            next.CoreDoneAt = -1f;
            return Current = next;
        }

        internal void Mark(ulong id, Report r, float now, bool steam)
        {
            var j = Find(id);
            if (j == null) return;
            j.Got |= r;
            // CoreDoneAt is set only once, when the required reports first become complete. Later
            // marks do not move it.
            if (j.CoreDoneAt < 0f && Has(j, Required(steam))) j.CoreDoneAt = now;
        }
        internal static Report Required(bool steam)
        {
            // Steam sessions also require the player values report.
            return Report.HeldObjects | (steam ? Report.PlayerValues : Report.None);
        }
        private static bool Has(Joiner j, Report r) { return (j.Got & r) == r; }

        // True once the required reports are in and the levels are
        // reported or the grace window has passed.
        internal static bool IsDone(Joiner j, float now, bool steam)
        {
            // If the required reports completed at t=10 and levels never arrive, the joiner is
            // done from t=16.
            return j != null && Has(j, Required(steam))
                && (Has(j, Report.Levels) || (j.CoreDoneAt >= 0f && now - j.CoreDoneAt >= LevelGraceSeconds));
        }
        internal const float LevelGraceSeconds = 6f;

        internal Outcome Tick(float now, bool steam, float timeout,
            Func<ulong, bool> registered, out ulong who)
        {
            who = 0;
            // The keys are copied because removing entries while enumerating the dictionary would
            // throw.
            var free = new List<ulong>(_free.Keys);
            foreach (var id in free)
            {
                var j = _free[id];
                // Parallel joiners leave silently on done or timeout; no outcome is returned for
                // them.
                if (IsDone(j, now, steam) || now - j.Since >= timeout) _free.Remove(id);
            }
            var c = Current;
            // who stays 0 when no serial joiner is at the gate.
            if (c == null) return Outcome.None;
            who = c.Id;
            if (IsDone(c, now, steam))
            {
                Current = null;
                return Outcome.Done;
            }
            // Done is checked before the timeout, so a joiner finishing on the deadline tick
            // counts as Done.
            if (now - c.Since < timeout) return Outcome.None;
            Current = null;
            // Without a registered callback, every timeout is a drop.
            if (registered == null || !registered(c.Id) || (c.Got & Report.HeldObjects) == 0)
                return Outcome.TimedOutDrop;
            return Outcome.TimedOutRegistered;
        }

        internal bool Forget(ulong id)
        {
            var removed = false;
            if (Current != null && Current.Id == id)
            {
                Current = null;
                removed = true;
            }
            for (var n = _waiting.First; n != null; )
            {
                var next = n.Next;
                if (n.Value.Id == id)
                {
                    _waiting.Remove(n);
                    removed = true;
                }
                n = next;
            }
            // _free.Remove is evaluated first, so the id is removed from every place even when it
            // was already found elsewhere.
            return _free.Remove(id) || removed;
        }

        internal List<ulong> Clear()
        {
            // The ids are collected before clearing, so the caller can release everyone who was
            // gated.
            var ids = new List<ulong>(AllIds());
            Current = null;
            _waiting.Clear();
            _free.Clear();
            return ids;
        }

        private Joiner Find(ulong id)
        {
            if (Current != null && Current.Id == id) return Current;
            Joiner found;
            return _free.TryGetValue(id, out found) ? found : null;
        }

        private readonly LinkedList<Joiner> _waiting = new LinkedList<Joiner>();
        private readonly Dictionary<ulong, Joiner> _free = new Dictionary<ulong, Joiner>();
    }
}
