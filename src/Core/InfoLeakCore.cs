/*
 * Classifies one chat message as impersonation, a scan or price readout, an interior name, an
 * inside-enemy list, a location readout or outside enemy counts, and returns a Verdict, or null
 * when nothing fits. Check runs the tests in a fixed order and the first one that fires wins. Most
 * later tests also need provenance: a structured layout, a send shortly after landing, or a shape
 * the same sender used recently. Name lists start from the built-in arrays and grow through the
 * Add methods. Every message that gets past the impersonation tests leaves its shape in _shapes,
 * which Reset clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SimpleLobby.Core
{
    // =============================================================
    //  Decides whether a chat message is leaking facts a player
    //  could only know by looking: a scanner readout, what sits
    //  inside an interior, or where things are. Unity-free.
    // =============================================================
    internal sealed class InfoLeakCore
    {
        // A message only counts as a readout without structure if it
        // comes this close to a landing, or repeats an earlier shape.
        internal const float LandingWindowSeconds = 20f;
        /// <summary>
        /// SeenShape drops a sender's stored shapes older than this many seconds before it looks
        /// for a match.
        /// </summary>
        internal const float RepeatWindowSeconds = 600f;

        /// <summary>
        /// Example: "FacilityDungeonFlow" normalizes to "facility dungeon flow" and is stored as
        /// "facility".
        /// </summary>
        internal void AddInterior(string name)
        {
            Add(_interiors, CleanFlow(name));
        }

        internal void AddInside(string name)
        {
            Add(_inside, Norm(name));
        }

        internal void AddOutside(string name)
        {
            Add(_outside, Norm(name));
        }

        // Strips a trailing "flow" suffix from a dungeon flow name.
        internal static string CleanFlow(string n)
        {
            n = Norm(n);
            // Longer suffixes come first, so " dungeon flow" is removed whole instead of only "
            // flow". The bare "flow" covers joined lowercase names that Norm cannot split. The
            // length test leaves a name whole if fewer than four characters would remain.
            foreach (var c in new[] { " dungeon flow", " dungeonflow", " flow", "flow" })
            {
                if (n.EndsWith(c) && n.Length - c.Length > 3)
                {
                    n = n.Substring(0, n.Length - c.Length).Trim();
                    break;
                }
            }
            return n;
        }

        private static void Add(List<string> list, string n)
        {
            // Names shorter than four characters, and duplicates, never enter a list, so each term
            // is matched at most once.
            if (string.IsNullOrEmpty(n) || n.Length < 4) return;
            if (Digit.IsMatch(n) && n.StartsWith("level")) return; // Level3 etc
            if (list.Contains(n)) return;
            list.Add(n);
        }

        // "ForestGiant" -> "forest giant"
        internal static string Norm(string s)
        {
            // A space goes in only between a lowercase letter and the capital after it, so runs of
            // capitals stay together. Underscores and whitespace runs then collapse to one space,
            // and null becomes "". Example: "Hoarding_Bug" gives "hoarding bug".
            s = Regex.Replace(s ?? "", "(?<=[a-z])(?=[A-Z])", " ");
            return Regex.Replace(s.ToLowerInvariant(), @"[_\s]+", " ").Trim();
        }

        // A name only counts as its own word or phrase, optionally plural.
        private static bool HasTerm(string lower, string term)
        {
            // Digits and punctuation count as boundaries. So "2dogs" matches "dog", and "doghouse"
            // does not.
            return Regex.IsMatch(lower,
                @"(^|[^a-z])" + Regex.Escape(term) + @"(s|es)?($|[^a-z])",
                RegexOptions.CultureInvariant);
        }

        private static List<string> Found(string lower, List<string> terms)
        {
            var found = terms.Where(t => HasTerm(lower, t)).ToList();
            // A name seen only inside a longer name found ("hoarding" in "hoarding bug") is not a
            // second name.
            return found.Where(t => HasTerm(found.Where(o => o.Length > t.Length)
                .Aggregate(lower, (s, o) => s.Replace(o, " ")), t)).ToList();
        }

        // "2 bracken" or "bracken x2" -> bracken 2; one count per enemy.
        internal static Dictionary<string, int> Counts(string lower, IEnumerable<string> names)
        {
            var result = new Dictionary<string, int>();
            var keys = new HashSet<string>();
            // Longest names go first so that they claim their numbers before shorter names inside
            // them do. Only the first match of each name is used.
            foreach (var name in names.OrderByDescending(x => x.Length))
            {
                var escaped = Regex.Escape(name);
                var m = Regex.Match(lower,
                    @"(\d{1,2})\s*x?\s*" + escaped + @"(s|es)?\b|" + escaped +
                    @"(s|es)?\s*(x|:|=|\()?\s*(\d{1,2})\b",
                    RegexOptions.CultureInvariant);
                if (!m.Success) continue;
                // Group 1 holds a number written before the name and group 5 a number written
                // after it. Example: "bracken x2" fails the first alternative, and the second
                // gives group 5 = "2".
                var digits = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[5].Value;
                int n;
                // Two names with the same EnemyKey count once, and the longer name wins. For
                // example, "eyeless dog" blocks a second count for "dog".
                if (!int.TryParse(digits, out n) || keys.Contains(EnemyKey(name))) continue;
                keys.Add(EnemyKey(name));
                result[name] = n;
                // The match is blanked, so a shorter name inside it ("giant" in "2 giant
                // sapsuckers") takes no count of its own.
                lower = lower.Remove(m.Index, m.Length).Insert(m.Index, new string(' ', m.Length));
            }
            return result;
        }

        internal static string Shape(string lower)
        {
            // Example: "3 dogs at 40m" and "5 dogs at 12m" both become "# dogs at #m", so reworded
            // numbers still count as the same shape.
            return Regex.Replace(Regex.Replace(lower, @"\d+", "#"), @"\s+", " ").Trim();
        }

        internal Verdict Check(ulong sender, string text, Context ctx)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var clean = RichText.Strip(text).Trim();
            var lower = clean.ToLowerInvariant();
            // Prefixes are checked on the lowercased text. Why quotes the sender's own casing, cut
            // to the prefix length. Impersonation verdicts return without Remember, so they add
            // nothing to repeat detection.
            foreach (var p in SystemPrefixes)
                if (lower.StartsWith(p)) return new Verdict
                {
                    Kind = "impersonation",
                    Why = "starts with \"" + clean.Substring(0, Math.Min(clean.Length, p.Length)) + "\"",
                };
            foreach (var other in ctx.OtherPlayerNames ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(other)) continue;
                if (string.Equals(other, ctx.SenderName, StringComparison.OrdinalIgnoreCase)) continue;
                // The sender's own name is skipped, so "Alex: hi" from Alex passes. Another
                // player's name followed by ":" or " :" is flagged.
                if (lower.StartsWith(other.ToLowerInvariant() + ":") || lower.StartsWith(other.ToLowerInvariant() + " :"))
                {
                    return new Verdict { Kind = "impersonation", Why = "poses as " + other };
                }
            }
            var dollars = Dollar.Matches(clean).Count;
            var fields = ValueField.Matches(clean).Count;
            // No provenance is needed here. Example: "scrap value: $120, total: $340" has two
            // labelled values ("value:" and "total:"), and ScanHeader also matches "scrap value"
            // with digits present.
            if ((ScanHeader.IsMatch(clean) && Digit.IsMatch(clean)) || dollars >= 3 || fields >= 2)
            {
                return Hit(sender, Shape(lower), ctx, "scan readout",
                    string.Format("structured scan/price readout ({0} prices, {1} labelled values)", dollars, fields));
            }
            var structured = Structured.IsMatch(clean);
            // A LandedAt below zero turns this test off. Example: Now 105 and LandedAt 90 give 15
            // seconds, which is within 20, so recent is true.
            var recent = ctx.LandedAt >= 0f && ctx.Now - ctx.LandedAt <= LandingWindowSeconds;
            var shape = Shape(lower);
            // This runs before the message is remembered, so a first send is never a repeat. An
            // identical shape sent again within the window is.
            var repeat = SeenShape(sender, shape, ctx.Now);
            var provenance = structured || recent || repeat;
            // Only the first reason that applies is reported: structured, then recent, then
            // repeat.
            var because = structured ? "structured readout" : recent ? "seconds after landing" : "same shape repeated";
            var interiors = Found(lower, _interiors);
            // An interior name alone passes; it is flagged only together with provenance.
            if (interiors.Count > 0 && provenance)
                return Hit(sender, shape, ctx, "interior type", "names the interior (" + interiors[0] + "), " + because);
            // Names also on the outside list are excluded, so "kidnapper fox", which sits in both
            // base lists, never counts as an inside enemy.
            var inside = Found(lower, _inside).Where(n => !_outside.Contains(n)).ToList();
            if (inside.Count > 0)
            {
                var insideCounts = Counts(lower, inside);
                // This needs a count or two inside names, plus provenance, two counts, or the word
                // "inside" or "interior". Example: "2 brackens and a jester" passes the first
                // part, but with one count and no provenance it is not flagged. "2 brackens
                // inside" is flagged.
                if ((insideCounts.Count > 0 || inside.Count >= 2) &&
                    (provenance || insideCounts.Count >= 2 || lower.Contains("inside") || lower.Contains("interior")))
                    return Hit(sender, shape, ctx, "inside enemies",
                        "inside enemy readout (" + string.Join(", ", inside.Take(3)) + ")");
            }
            // No provenance is needed. "apparatus 40m" is flagged because "40m" fits the distance
            // form of Coords.
            if (LocationWords.IsMatch(lower) && Coords.IsMatch(lower))
                return Hit(sender, shape, ctx, "locations", "location readout (coordinates or distance)");
            // Scrap positions need a scrap word, coordinates or a distance, at least three digits,
            // and provenance.
            if (Regex.IsMatch(lower, @"\b(scrap|loot|item)s?\b") && Coords.IsMatch(lower) &&
                Regex.Matches(lower, @"\d").Count >= 3 && provenance)
                return Hit(sender, shape, ctx, "locations", "scrap location readout");
            var outside = Found(lower, _outside);
            // Outside counts are checked only when snapshots are supplied. With an empty snapshot
            // list, Any is false and every qualifying count is flagged.
            if (outside.Count > 0 && ctx.ScanSnapshots != null)
            {
                var counts = Counts(lower, outside);
                if (counts.Count > 0 && (provenance || counts.Count >= 2))
                {
                    // Every stated count must equal one snapshot's total for that enemy key.
                    // Example: "3 dogs" fits a snapshot of {"Eyeless Dog": 2, "dog": 1}, because
                    // both entries collapse to "dog".
                    var fits = ctx.ScanSnapshots.Any(snap => counts.All(kv => SnapCount(snap, kv.Key) == kv.Value));
                    if (!fits) return Hit(
                        sender, shape, ctx, "outside enemies",
                        "outside enemy counts (" + string.Join(", ", counts.Select(kv => kv.Value + " " + kv.Key)) +
                        ") match no scan they could have made");
                }
            }
            // Messages that raise no verdict are remembered as well, so a harmless message sent
            // again later with the same shape supplies provenance.
            Remember(sender, shape, ctx.Now);
            return null;
        }

        private static int SnapCount(Dictionary<string, int> snap, string said)
        {
            var key = EnemyKey(said);
            var total = 0;
            // All snapshot entries that collapse to the same key are summed. A key missing from
            // the snapshot gives 0.
            foreach (var kv in snap) if (EnemyKey(kv.Key) == key) total += kv.Value;
            return total;
        }

        // Names with the same enemy behind them collapse to one key.
        internal static string EnemyKey(string n)
        {
            n = Norm(n);
            // One trailing "s" is removed, but not from "ss", so "giants" becomes "giant" and
            // "bees" becomes "bee" before the switch.
            if (n.EndsWith("s") && !n.EndsWith("ss")) n = n.Substring(0, n.Length - 1);
            switch (n)
            {
                case "dog": case "eyeless dog": case "mouth dog": return "dog";
                case "giant": case "forest keeper": case "forest giant": return "giant";
                case "worm": case "earth leviathan": case "sandworm": return "worm";
                case "baboon hawk": case "baboon bird": case "baboon": return "baboon";
                case "mech": case "old bird": case "rad mech": case "radmech": return "mech";
                case "locust": case "roaming locust": return "locust";
                case "bee": case "circuit bee": case "red locust bee": return "bee";
                case "bush wolf": case "kidnapper fox": return "fox";
                case "sapsucker": case "giant sapsucker": case "giant kiwi": return "kiwi";
                case "tulip snake": case "flower snake": return "tulip";
                case "manticoil": case "doublewing": return "bird";
                default: return n;
            }
        }

        private Verdict Hit(ulong sender, string shape, Context ctx, string kind, string why)
        {
            // Flagged messages are remembered too, so they count toward later repeats.
            Remember(sender, shape, ctx.Now);
            return new Verdict { Kind = kind, Why = why };
        }

        private bool SeenShape(ulong sender, string shape, float now)
        {
            List<(string, float)> recent;
            // Shapes under eight characters, such as "# dogs", never count as repeats, and a
            // sender with no history has none. Pruning happens in place, on the stored list.
            if (shape.Length < 8 || !_shapes.TryGetValue(sender, out recent)) return false;
            recent.RemoveAll(x => now - x.Item2 > RepeatWindowSeconds);
            return recent.Any(x => x.Item1 == shape);
        }

        private void Remember(ulong sender, string shape, float now)
        {
            List<(string, float)> recent;
            if (!_shapes.TryGetValue(sender, out recent)) _shapes[sender] = recent = new List<(string, float)>();
            recent.Add((shape, now));
            // At most 20 shapes are kept per sender, and the oldest is dropped first.
            if (recent.Count > 20) recent.RemoveAt(0);
        }

        /// <summary>
        /// Only the shape history is cleared; names added through the Add methods stay.
        /// </summary>
        internal void Reset() { _shapes.Clear(); }

        /// <summary>
        /// Each instance copies the base arrays, so added names stay within that instance and leave
        /// the static arrays unchanged.
        /// </summary>
        private readonly List<string> _interiors = new List<string>(BaseInteriors);
        private readonly List<string> _inside = new List<string>(BaseInside);
        private readonly List<string> _outside = new List<string>(BaseOutside);
        // Per sender, recent message shapes and when they were seen.
        private readonly Dictionary<ulong, List<(string shape, float when)>> _shapes =
            new Dictionary<ulong, List<(string shape, float when)>>();
        private static readonly string[] BaseInteriors = new[]
        {
            "facility", "factory", "mansion", "manor", "mineshaft", "mine shaft", "mines",
        };
        private static readonly string[] BaseInside = new[]
        {
            "bracken", "flowerman", "thumper", "crawler", "hoarding bug", "hoarder bug",
            "hoarding", "loot bug", "snare flea", "centipede", "spore lizard", "puffer",
            "coil-head", "coilhead", "coil head", "spring", "jester", "jack in the box",
            "nutcracker", "butler", "barber", "clay surgeon", "maneater", "cave dweller",
            "hygrodere", "blob", "slime", "ghost girl", "dress girl", "little girl",
            "bunker spider", "spider", "masked", "mimic", "lasso", "kidnapper fox",
        };
        private static readonly string[] BaseOutside = new[]
        {
            "eyeless dog", "dog", "dogs", "forest keeper", "forest giant", "giant", "giants",
            "earth leviathan", "worm", "baboon hawk", "baboon", "old bird", "radmech", "mech",
            "manticoil", "roaming locust", "locust", "tulip snake", "circuit bee", "bees",
            "kidnapper fox", "bush wolf", "sapsucker", "giant sapsucker",
        };
        private static readonly string[] SystemPrefixes = new[]
        {
            "[briefing]", "[host]", "[server]", "[system]", "[admin]", "[simplelobby]", "simplelobby:", "[company]",
            "[sell]", "[simplesell]", "[hq]",
        };
        /// <summary>
        /// This matches a label followed by ":" or "=" (such as "enemies:"), a pipe followed by
        /// text, a leading bracketed tag of up to 24 characters, or one of the bullet and arrow
        /// characters.
        /// </summary>
        private static readonly Regex Structured = new Regex(
            @"\b(interior|dungeon|layout|map|level|moon|enemies|enemy|mobs|inside|indoor|outside|outdoor|scrap|loot|apparatus|appy|exits?|keys?|type|spawns?|threats?)\s*[:=]|\|\s*\S|^\s*\[[^\]]{1,24}\]|[•►→»]",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// This matches three comma-separated numbers, with or without parentheses, or a number
        /// followed by the unit m, meters, metres or u.
        /// </summary>
        private static readonly Regex Coords = new Regex(
            @"\(?\s*-?\d{1,4}(\.\d+)?\s*,\s*-?\d{1,4}(\.\d+)?\s*,\s*-?\d{1,4}(\.\d+)?\s*\)?|\b\d{1,4}(\.\d+)?\s*(m|meters|metres|u)\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex LocationWords = new Regex(
            @"\b(apparatus|appy|lung|fire exit|fire-exit|main entrance|main exit|key|keys|locked door|breaker|scrap at|loot at|nearest scrap|closest scrap)\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex ScanHeader = new Regex(
            @"\b(scan|scrap|loot)\s*(info|information|report|prices?|values?)\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex Dollar = new Regex(@"\$\s*\d", RegexOptions.CultureInvariant);
        private static readonly Regex ValueField = new Regex(
            @"\b(inside|outside|interior|exterior|indoors?|outdoors?|total|prices?|bees?|hives?|eggs?|value|worth|scrap|loot)\s*[:=]\s*\[?\s*\$?\s*\d",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex Digit = new Regex(@"\d", RegexOptions.CultureInvariant);
        private static readonly Regex Words = new Regex(@"[a-z][a-z\-]*", RegexOptions.CultureInvariant);

        internal sealed class Verdict
        {
            /// <summary>
            /// Kind holds one of the category strings that Check sets; Why is the human-readable
            /// reason.
            /// </summary>
            internal string Kind;
            internal string Why;

            public override string ToString() { return Kind + ": " + Why; }
        }

        internal sealed class Context
        {
            /// <summary>
            /// The same clock as LandedAt and the stored shape times, in seconds.
            /// </summary>
            internal float Now;
            // Enemy counts the sender's scans could have shown.
            internal IList<Dictionary<string, int>> ScanSnapshots;
            /// <summary>
            /// -1 means no landing time is known, which turns off the seconds-after-landing
            /// provenance.
            /// </summary>
            internal float LandedAt = -1f;
            // Players in the lobby; the sender's own name is skipped.
            internal string SenderName = "";
            internal IEnumerable<string> OtherPlayerNames = Array.Empty<string>();
        }
    }
}
