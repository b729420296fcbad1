/*
 * Records a host's lobby session as one JSON-lines file and an in-memory list of recent notable
 * events. SessionStart seals any previous session, resets counters and buffers, opens a
 * LobbyLogCore and starts a two-second flush timer. SessionEnd writes a summary line, flushes and
 * drops the core. Event hooks update per-session counters and funnel into Write, which adds client
 * identity fields, hands the line to the core and copies notable kinds into the buffer read by
 * /lobby log. Core and path are swapped together under Gate, and nothing is written while no core
 * is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using SimpleLobby.Core;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;

namespace SimpleLobby.Features
{
    /// <summary>
    /// Host-side session log: one JSON-lines file per session (config/SimpleLobby/logs/), covering joins,
    /// leaves, handshakes, blocks, kicks, bans and ship events, plus a buffer of recent notable events
    /// for /lobby log.
    /// </summary>
    internal static class LobbyLog
    {
        // ---------------------------------------------------------------- Lifecycle

        private const int Schema = 1;
        /// <summary>
        /// Lock for the core/path pair and the recent buffer. The timer's flush runs on a
        /// thread-pool thread, so these are read under it.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Null whenever no session is open; Open and every writer check it before doing anything.
        /// </summary>
        private static LobbyLogCore _core;                    // guarded by Gate
        private static string _path;                          // the open file, for /lobby log file
        /// <summary>
        /// Fires FlushNow every two seconds while a session is open; SessionEnd disposes it.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// Local time of SessionStart, used for the file name and for the minutes in the
        /// session_end line.
        /// </summary>
        private static DateTime _startedAt;

        // This round's numbers, for the session-end line and /lobby log.
        private static int _joins, _blocks, _kicks, _bans, _refusedJoins;
        /// <summary>
        /// Entries behind /lobby log, trimmed in blocks of 100 once the count passes 400.
        /// </summary>
        private static readonly List<Recent> _recent = new List<Recent>();
        /// <summary>
        /// Maps client id to the username seen at join. It dedupes joins, gates leave lines, and
        /// supplies the name after the player object is gone.
        /// </summary>
        private static readonly Dictionary<ulong, string> _joined = new Dictionary<ulong, string>();
        /// <summary>
        /// Block count per offending name, compared case-insensitively, so the session summary can
        /// name the top offender.
        /// </summary>
        private static readonly Dictionary<string, int> _blocksByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pairs of client and handshake marker already logged, so each marker is written once per
        /// client per session.
        /// </summary>
        private static readonly HashSet<(ulong who, string what)> _handshakes = new HashSet<(ulong, string)>();

        internal static string Dir => Path.Combine(Paths.ConfigPath, "SimpleLobby", "logs");
        internal static string CurrentPath => _path;
        internal static bool Open => _core != null;

        /// <summary>
        /// Only the server side logs; on a client SessionStart returns before opening anything.
        /// </summary>
        private static bool IsHost
            => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        internal static void SessionStart()
        {
            try
            {
                if (!IsHost) return;
                // Seals the previous session's file first; it does nothing when no core is open.
                SessionEnd("new session");                      // lobby changed or rejoined: seal the old file first
                Directory.CreateDirectory(Dir);

                string lobby = "";
                // Any failure reading the lobby id leaves it empty, which later becomes the
                // "local" tag.
                try { lobby = GameNetworkManager.Instance?.currentLobby?.Id.Value.ToString() ?? ""; } catch { }
                // The file tag is the last six characters of the lobby id, the whole id if it is
                // shorter, or "local" when there is none. For example, an id ending in 345678
                // gives the tag "345678".
                var tag = lobby.Length > 6 ? lobby[^6..] : (lobby.Length > 0 ? lobby : "local");

                _startedAt = DateTime.Now;
                // Timestamp to the second comes before the tag, so sorting files by name sorts
                // them by start time.
                var file = $"{_startedAt:yyyy-MM-dd_HHmmss}_{tag}.jsonl";
                // Path and core are replaced together, and every per-session counter and buffer is
                // cleared, so no count carries over from the previous session.
                lock (Gate)
                {
                    _path = Path.Combine(Dir, file);
                    _core = new LobbyLogCore();
                    _recent.Clear(); _joined.Clear(); _handshakes.Clear(); _blocksByName.Clear();
                    _joins = _refusedJoins = _bans = _kicks = _blocks = 0;
                }
                // Runs after _path is set, so the new file's path is what gets passed to ToDelete.
                Prune();

                // Lists only loaded plugins whose name starts with "Simple", as "Name Version"
                // entries, sorted and comma-joined.
                var mods = string.Join(",", Chainloader.PluginInfos.Values
                    .Where(p => p?.Metadata != null && p.Metadata.Name != null && p.Metadata.Name.StartsWith("Simple", StringComparison.Ordinal))
                    .Select(p => $"{p.Metadata.Name} {p.Metadata.Version}")
                    .OrderBy(s => s));

                // First line of every file. The game and save fields fall back to 0 and -1 when
                // the network manager is missing.
                Write("session_start", null, null,
                    F("v", Schema), F("lobby", lobby), F("host_steam", HostSteam()),
                    F("game", GameNetworkManager.Instance != null ? GameNetworkManager.Instance.gameVersionNum : 0),
                    F("save", GameNetworkManager.Instance != null ? GameNetworkManager.Instance.saveFileNum : -1),
                    F("simplelobby", PluginInfo.Version), F("mods", mods));

                // First tick comes after two seconds, then one every two seconds until SessionEnd
                // disposes the timer.
                _timer = new Timer(_ => FlushNow(), null, 2000, 2000);
                Plugin.Logger.LogInfo($"[LobbyLog] logging this session to {_path}");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[LobbyLog.SessionStart] {ex}"); }
        }

        /// <summary>
        /// Writes the summary line, stops the timer, flushes, then clears the core. The core is
        /// nulled last so the summary itself still goes through Write.
        /// </summary>
        internal static void SessionEnd(string why)
        {
            try
            {
                LobbyLogCore c;
                lock (Gate) { c = _core; }
                if (c == null) return;

                // Top offender is the name with the most blocks, written as "name xN". For
                // example, counts {PlayerA: 2, PlayerB: 5} give "PlayerB x5", and no blocks give
                // an empty string.
                var top = _blocksByName.Count == 0 ? ""
                    : _blocksByName.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} x{kv.Value}").First();
                // Whole minutes since SessionStart, truncated.
                var minutes = (int)(DateTime.Now - _startedAt).TotalMinutes;
                // The lines field adds one so the count includes this session_end line, which is
                // built before Write adds it.
                Write("session_end", null, null,
                    F("why", why), F("minutes", minutes),
                    F("joins", _joins), F("refused_joins", _refusedJoins), F("blocks", _blocks),
                    F("kicks", _kicks), F("bans", _bans), F("top", top),
                    F("lines", c.Lines + 1), F("suppressed", c.Suppressed),
                    F("flood_peak", NetGuard.PeakSummary()));

                // The timer is stopped before the last explicit flush, so no further ticks follow
                // it.
                _timer?.Dispose(); _timer = null;
                FlushNow();
                Plugin.Logger.LogInfo($"[LobbyLog] session ended ({why}, {minutes} min): {_joins} join(s), {_refusedJoins} refused, " +
                                      $"{_blocks} block(s), {_kicks} kick(s), {_bans} ban(s)" + (top.Length > 0 ? ", top offender " + top : "") +
                                      $"; busiest client {NetGuard.PeakSummary()}. {c.Lines} line(s) in {_path}" + (c.Suppressed > 0 ? $" ({c.Suppressed} throttled)." : "."));
                // Once the core is null, Write and FlushNow do nothing until the next
                // SessionStart.
                lock (Gate) { _core = null; }
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[LobbyLog.SessionEnd] {ex}"); }
        }

        /// <summary>
        /// Snapshots core and path under the lock, then writes outside it. A failed write is only
        /// logged as a warning.
        /// </summary>
        private static void FlushNow()
        {
            try
            {
                LobbyLogCore c; string p;
                lock (Gate) { c = _core; p = _path; }
                c?.Flush(p);
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[LobbyLog] write failed: " + ex.Message); }
        }

        /// <summary>
        /// Collects name, size and last-write time for every .jsonl in the log folder and deletes
        /// whatever LobbyLogCore.ToDelete returns for them and the current path. A failure is
        /// logged and does not stop the session from starting.
        /// </summary>
        private static void Prune()
        {
            try
            {
                var all = new DirectoryInfo(Dir).GetFiles("*.jsonl")
                    .Select(f => (f.FullName, length: f.Length, modified: f.LastWriteTimeUtc));
                foreach (var doomed in LobbyLogCore.ToDelete(all, _path))
                    File.Delete(doomed);
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[LobbyLog] cleanup failed: " + ex.Message); }
        }

        // ---------------------------------------------------------------- Writing

        internal static KeyValuePair<string, object> F(string k, object v) => new KeyValuePair<string, object>(k, v);

        /// <summary>
        /// One event: into the file and, for the notable kinds, into the /lobby log buffer.
        /// Never throws — logging must not be able to break a join.
        /// </summary>
        internal static void Write(string e, ulong? client, string key, params KeyValuePair<string, object>[] fields)
        {
            try
            {
                // Reads the core under the lock and returns quietly when no session is open.
                LobbyLogCore c;
                lock (Gate) { c = _core; }
                if (c == null) return;

                var fs = new List<KeyValuePair<string, object>>();
                string known = null;
                // Client events get the client id and the best known name: the live player's name
                // first, then the name recorded at join, which still works for leave lines. They
                // also get the real Steam id, and the claimed one only when it is non-zero and
                // differs.
                if (client.HasValue)
                {
                    var cid = client.Value;
                    var p = LobbyGuard.FindByClientId(cid);
                    known = p != null && !string.IsNullOrEmpty(p.playerUsername) ? p.playerUsername
                            : (_joined.TryGetValue(cid, out var n) ? n : null);     // last known, for evict/leave lines
                    fs.Add(F("c", cid));
                    if (known != null) fs.Add(F("name", known));
                    var real = TrueSteamId.For(cid);
                    var claimed = TrueSteamId.Reported(cid, p);
                    if (real != 0) fs.Add(F("steam", real));
                    if (claimed != 0 && claimed != real) fs.Add(F("steam_claimed", claimed));
                }
                // Fields with null values are dropped, so callers can pass optional data without
                // checking it.
                fs.AddRange(fields.Where(f => f.Value != null));

                // When no key is given, the client id is used as the key, or null for events
                // without a client.
                var r = c.Add(DateTimeOffset.Now, Time.realtimeSinceStartupAsDouble, e, key ?? (client.HasValue ? client.Value.ToString() : null), fs);
                if (r == null) return;              // throttled this interval

                // Buffer for /lobby log.
                switch (e)
                {
                    // Only these kinds reach the /lobby log buffer; cmd and ship lines go to the
                    // file only.
                    case "guard": case "unban": case "leave": case "flood": case "kick":
                    case "join": case "rate": case "ban": case "join_refused": case "permaban": case "handshake":
                        // The buffer text joins the values of the rpc, why, tier, mods, by, reason
                        // and count fields, in the order the caller passed them.
                        var text = string.Join(" ", fields.Where(f => f.Value != null
                            && f.Key is "rpc" or "why" or "tier" or "mods" or "by" or "reason" or "count").Select(f => f.Value.ToString()));
                        lock (Gate)
                        {
                            // Events without a client store ulong.MaxValue as C and an empty name.
                            _recent.Add(new Recent { T = DateTime.Now, E = e, C = client ?? ulong.MaxValue, Name = known ?? "", Text = RichText.Strip(text) });
                            // When the 401st entry arrives, the oldest 100 are dropped, leaving
                            // 301.
                            if (_recent.Count > 400) _recent.RemoveRange(0, 100);
                        }
                        break;
                }
            }
            catch (Exception ex) { Plugin.Logger.LogError("[LobbyLog.Write] " + ex.Message); }
        }

        private static ulong HostSteam()
        {
            // Any failure or missing local player yields 0.
            try { return GameNetworkManager.Instance?.localPlayerController?.playerSteamId ?? 0; } catch { return 0; }
        }

        // ---------------------------------------------------------------- Event points (called from patches)

        internal static void Guard(string tier, string rpc, string why, ulong sender, PlayerControllerB p = null)
        {
            // Counts the block and credits it to the player's name, falling back to LobbyGuard's
            // lookup by sender. The key joins sender, rpc and tier, so each distinct kind of block
            // from a client has its own key.
            _blocks++;
            var name = (p != null && !string.IsNullOrEmpty(p.playerUsername)) ? p.playerUsername : LobbyGuard.ResolveName(sender);
            _blocksByName[name] = _blocksByName.TryGetValue(name, out var n) ? n + 1 : 1;
            Write("guard", sender, $"{sender}|{rpc}|{tier}", F("tier", tier), F("rpc", rpc), F("why", why));
        }

        internal static void Joined(ulong clientId, PlayerControllerB p)
        {
            // Null players and clients already recorded this session are ignored, so repeated
            // calls from hooks and NoteLobbyPlayers count each client once.
            if (p == null || _joined.ContainsKey(clientId)) return;
            _joined[clientId] = p.playerUsername;
            _joins++;
            var wl = WhitelistPerks.IsWhitelistedClient(clientId, p);
            Write("join", clientId, null, F("slot", (int)p.playerClientId), F("whitelisted", wl));
        }

        /// <summary>Logs a join for every controlled remote player not yet recorded this session.</summary>
        internal static void NoteLobbyPlayers()
        {
            // Skips the host by comparing against the local client id, and skips slots that are
            // not player-controlled or have no username.
            try
            {
                if (!Open) return;
                var round = StartOfRound.Instance;
                var nm = NetworkManager.Singleton;
                if (round?.allPlayerScripts == null || nm == null) return;
                foreach (var p in round.allPlayerScripts)
                    if (p != null && p.isPlayerControlled && p.actualClientId != nm.LocalClientId && !string.IsNullOrEmpty(p.playerUsername))
                        Joined(p.actualClientId, p);
            }
            catch (Exception ex) { Plugin.Logger.LogError("[LobbyLog.NoteLobbyPlayers] " + ex.Message); }
        }

        internal static void Left(ulong clientId)
        {
            // Leaves are logged only for clients recorded as joined. The line is written before
            // the name is removed from _joined, so Write can still resolve it.
            if (!_joined.ContainsKey(clientId)) return;
            Write("leave", clientId, null);
            _joined.Remove(clientId);
            NetGuard.Forget(clientId);
        }

        internal static void JoinRefused(ulong clientId, ulong real, ulong claimed, string reason)
        {
            // No client id goes to Write here; the id is passed as a plain field instead.
            // steam_claimed is written as 0 when it equals the real id, and the key combines real
            // id, claimed id and reason.
            _refusedJoins++;
            Write("join_refused", null, $"{real}|{claimed}|{reason}",
                F("c", clientId), F("steam", real), F("steam_claimed", claimed == real ? 0UL : claimed), F("reason", reason));
        }

        internal static void Handshake(ulong sender, string what, bool suite)
        {
            // HashSet.Add returns false for a pair already seen, which ends the call.
            if (!_handshakes.Add((sender, what))) return;       // once per marker per client
            Write("handshake", sender, null, F("suite", suite), F("mods", what));
        }

        internal static void Kick(ulong clientId, string reason)
        {
            // Kicks count toward the session totals shown in the summary and in /lobby log.
            _kicks++;
            Write("kick", clientId, null, F("reason", reason));
        }

        internal static void Ban(ulong steam, string name, string by, string reason)
        {
            // A ban has no client id; it is counted and keyed by the Steam id.
            _bans++;
            Write("ban", null, steam.ToString(), F("steam", steam), F("name", name), F("by", by), F("reason", reason));
        }

        /// <summary>
        /// Unbans are logged and buffered but not counted.
        /// </summary>
        internal static void Unban(ulong steam, string name)
            => Write("unban", null, steam.ToString(), F("steam", steam), F("name", name));

        /// <summary>
        /// Command use goes to the file only, keyed by who ran it and the verb.
        /// </summary>
        internal static void Cmd(string verb, string by)
            => Write("cmd", null, by + "|" + verb, F("cmd", verb), F("by", by));

        /// <summary>A ship event, with the moon and where the ship was at the time ("orbit"/"moving"/"landed").</summary>
        internal static void Ship(string what, ulong? by = null, params KeyValuePair<string, object>[] extra)
        {
            // Phase is "orbit" while in ship phase, otherwise "landed" or "moving" depending on
            // shipHasLanded. If reading the round state fails, only "what" and the extras remain.
            // The key starts with "host" when no client is named.
            var fields = new List<KeyValuePair<string, object>> { F("what", what) };
            try
            {
                var sor = StartOfRound.Instance;
                if (sor != null)
                {
                    fields.Add(F("moon", sor.currentLevel != null ? sor.currentLevel.PlanetName : null));
                    fields.Add(F("phase", sor.inShipPhase ? "orbit" : sor.shipHasLanded ? "landed" : "moving"));
                }
            }
            catch { }
            fields.AddRange(extra);
            Write("ship", by, (by.HasValue ? by.Value.ToString() : "host") + "|" + what, fields.ToArray());
        }

        /// <summary>/lobby log — what happened recently, host only.</summary>
        internal static void Command(string arg)
        {
            try
            {
                // Works only with a session open, and sessions open only on the host.
                if (!Open) { ChatUtil.Send("Lobby log: no session open (host only)."); return; }

                arg = (arg ?? "").Trim();
                // "file" prints the path to the BepInEx console and sends only a pointer to it in
                // chat.
                if (arg.Equals("file", StringComparison.OrdinalIgnoreCase))
                {
                    Plugin.Logger.LogInfo("[LobbyLog] this session's log: " + _path);
                    ChatUtil.SendPrivate("Log file path printed to the BepInEx console.");
                    return;
                }

                List<Recent> show;
                lock (Gate)
                {
                    // With no argument, shows guard, flood, kick, join, ban, join_refused and
                    // permaban entries. With an argument, it shows entries whose name contains it,
                    // ignoring case. For example, 20 matches show entries 13 to 20, oldest first.
                    IEnumerable<Recent> q = arg.Length == 0
                        ? _recent.Where(r => r.E is "guard" or "flood" or "kick" or "join" or "ban" or "join_refused" or "permaban")
                        : _recent.Where(r => r.Name.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0);
                    // Keep the 8 most recent, read oldest-first.
                    show = q.Reverse().Take(8).Reverse().ToList();
                }

                if (show.Count == 0)
                {
                    // The empty-filter reply still reports the join count, so a quiet session
                    // shows activity.
                    ChatUtil.Send(arg.Length == 0 ? $"Lobby log: nothing notable yet ({_joins} join(s))." : $"Lobby log: nothing for \"{arg}\".");
                    return;
                }

                ChatUtil.Send(arg.Length == 0
                    ? $"Lobby log, last {show.Count}: {_joins} join(s), {_blocks} block(s), {_kicks} kick(s), {_bans} ban(s)"
                    : $"Lobby log for \"{arg}\", last {show.Count}:");

                foreach (var r in show)
                {
                    // Long entries are clamped in chat; the full text is in the file.
                    var text = r.Text.Length > 60 ? r.Text.Substring(0, 60) + "…" : r.Text;
                    // Trim drops the trailing space left when the entry's text is empty.
                    ChatUtil.Send($"{r.T:HH:mm} {r.E} {r.Name} {text}".Trim());
                }
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[LobbyLog.Command] {ex}"); }
        }

        /// <summary>
        /// One buffered /lobby log entry: local time, event kind, client id, the name known when it
        /// was written, and short text.
        /// </summary>
        private struct Recent
        {
            internal DateTime T; internal string E; internal ulong C; internal string Name; internal string Text;
        }
    }
}
