using System;
using System.Collections;
using System.Collections.Generic;
using SimpleLobby.Core;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace SimpleLobby.Features
{
    /// <summary>
    /// Host-side enforcement of the lobby rules: bans, clients flagged for modded traffic, and kicks.
    /// All methods act on the host only.
    /// </summary>
    internal static class LobbyGuard
    {
        // Clients seen sending modded traffic this session.
        private static readonly HashSet<ulong> _flagged = new HashSet<ulong>();

        internal static IReadOnlyCollection<ulong> Flagged => _flagged;

        // Clients with a kick already pending, so a deferred kick does not stack a new
        // coroutine every time the same client is seen again.
        private static readonly HashSet<ulong> _kicking = new HashSet<ulong>();

        internal static bool IsFlagged(ulong clientId) => _flagged.Contains(clientId);
        internal static void Flag(ulong clientId) => _flagged.Add(clientId);

        // KickWhenReady waits for NGO to fully process a new client's join before kicking. A
        // DisconnectClient fired while they are still mid-connect leaves NGO holding the
        // connection, and the banned player gets an unexplained disconnect instead.
        private static bool ReadyToKick(ulong clientId)
        {
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                return sor?.ClientPlayerList != null && sor.ClientPlayerList.ContainsKey(clientId);
            }
            catch { return true; }
        }

        private static IEnumerator KickWhenReady(ulong clientId, string name)
        {
            float until = Time.realtimeSinceStartup + 10f;
            while (!ReadyToKick(clientId) && Time.realtimeSinceStartup < until)
                yield return new WaitForSecondsRealtime(0.25f);
            // After the 10-second wait the kick happens whether or not the join completed, so a
            // client that never appears in ClientPlayerList is still dropped rather than left in
            // the lobby.
            if (!ReadyToKick(clientId))
                Plugin.Logger.LogWarning($"[Ban] {name} never finished connecting; kicking anyway.");
            ChatUtil.Send($"⚠ {name} is banned: kicked.");
            Kick(clientId, "banned");
            // The pending mark is cleared only after the kick call, so KickAnyBanned cannot start
            // a second coroutine for this client while the first is still waiting.
            _kicking.Remove(clientId);
        }

        /// <summary>Host, every few seconds: id-list bans already in the lobby get kicked. This is
        /// what makes a ban actually take effect for players who are already in the lobby.</summary>
        internal static void KickAnyBanned()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                StartOfRound sor = StartOfRound.Instance;
                if (nm == null || !nm.IsHost || sor?.allPlayerScripts == null) return;
                PlayerControllerB mainPlayer = GameNetworkManager.Instance?.localPlayerController;
                foreach (PlayerControllerB p in sor.allPlayerScripts)
                {
                    // The local player is skipped so the host never queues a kick against their
                    // own slot.
                    if (p == null || !p.isPlayerControlled || p == mainPlayer) continue;
                    ulong sid = TrueSteamId.Best(p.actualClientId, p);
                    // HardBan is the permanent arm: checked on both the transport id and the
                    // reported id, whatever name the slot is wearing this time.
                    ulong permanent = HardBan.Match(TrueSteamId.For(p.actualClientId),
                                                   TrueSteamId.Reported(p.actualClientId, p));
                    // A permanent match skips the id-list check below, so a player on both lists
                    // gets one kick and a "permaban" log entry, not two.
                    if (permanent != 0)
                    {
                        if (_kicking.Add(p.actualClientId))
                        {
                            Plugin.Logger.LogWarning($"[Ban] {p.playerUsername} ({permanent}) is PERMANENTLY banned ({HardBan.NameOf(permanent)}): kicking.");
                            LobbyLog.Write("permaban", p.actualClientId, null, LobbyLog.F("why", "in lobby: kicked"));
                            CoroutineRunner.Instance.StartCoroutine(KickWhenReady(p.actualClientId, p.playerUsername));
                        }
                        continue;
                    }
                    // A zero id means no Steam id was resolved; such a player cannot match the
                    // id-list bans and is left alone here.
                    if (sid == 0 || !PersistedIdList.Bans.Contains(sid)) continue;
                    if (_kicking.Add(p.actualClientId))
                    {
                        Plugin.Logger.LogInfo($"[Ban] {p.playerUsername} ({sid}) is banned: kicking.");
                        CoroutineRunner.Instance.StartCoroutine(KickWhenReady(p.actualClientId, p.playerUsername));
                    }
                }
            }
            catch (Exception e) { Plugin.Logger.LogError($"[LobbyGuard.KickAnyBanned] {e}"); }
        }

        // Both wire hashes (32- and 64-bit XXHash) of every message the companion mods speak.
        // Computed once on first use.
        private static HashSet<ulong> _suiteHashes;

        /// <summary>
        /// True for any message a SimpleSuite-family mod sends.
        /// </summary>
        internal static bool IsSuiteMessage(ulong hash)
        {
            try
            {
                if (_suiteHashes == null)
                {
                    // The set is assigned before it is filled; if hashing throws partway, later
                    // calls keep the partial set and never rebuild it.
                    _suiteHashes = new HashSet<ulong>();
                    string[] names =
                    {
                        // the peer handshakes, their lobby-join verdicts and other messages
                        "SimpleSuite.Hello",     "SimpleSuite.Verdict",      "SimpleSuite.Spray",
                        "SimpleSuite.SprayMine", "SimpleSuite.SprayWho",
                        "SimpleBlackBox.Hello",  "SimpleBlackBox.Verdict",
                        "SimpleHQ.Hello",        "SimpleHQ.Place",           "SimpleHQ.PlaceAck",
                        "SimpleHQ.ChatClear",    "SimpleHQ.Pvp",
                        "SimpleWeather.Hello",   "SimpleWeather.Verdict"
                    };
                    foreach (string n in names)
                    {
                        // Both the 32- and 64-bit hashes of each name are stored, so a message
                        // matches whichever width it arrives with.
                        _suiteHashes.Add(XXHash.Hash32(n));
                        _suiteHashes.Add(XXHash.Hash64(n));
                    }
                }
                // The catch returns false, so any failure makes a message count as not belonging
                // to the companion mods.
                return _suiteHashes.Contains(hash);
            }
            catch (Exception e) { Plugin.Logger.LogError($"[LobbyGuard.IsSuiteMessage] {e}"); return false; }
        }

        /// <summary>
        /// Host: send this client a private message.
        /// </summary>
        internal static bool Whisper(ulong clientId, string text) => SimpleLobby.Features.Whisper.To(clientId, text, true);

        internal static void Reset()
        {
            // Reset clears session state only; persisted bans and the whitelist stay as they are.
            _flagged.Clear();
            _beamBlockedSinceAlert = 0;
            // Clearing _kicking here means a kick coroutine still running from before the reset
            // will remove an id that is no longer in the set, which does nothing.
            _kicking.Clear();
            RpcFirewall.Reset();
            NetGuard.Reset();
            ScrapGuard.Reset();
            TrueSteamId.ResetSession();
        }

        // ── RPC firewall actions (host) ───────────────────────────────────────────────

        // AutoBan bans a client by Steam id and kicks them. It is used while
        // [Firewall] BanForgedRpc is on.
        internal static void AutoBan(ulong clientId, PlayerControllerB p, string reason)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsHost || clientId == nm.LocalClientId) return;
                string name = p != null && !string.IsNullOrEmpty(p.playerUsername) ? p.playerUsername : ResolveName(clientId);
                // The whitelist is the per-player grant: a listed id is NOT auto-banned, a forged
                // RPC included. Checked on both the transport id and the reported id.
                ulong real = TrueSteamId.For(clientId);           // transport id
                ulong claimed = TrueSteamId.Reported(clientId, p); // the claimed (rejoin) id
                // The transport id wins when present; the claimed id is the key only when the
                // transport gives none, which keeps the ban tied to the connection rather than to
                // what the client says.
                ulong key = real != 0 ? real : claimed;            // true-id ban keys off the transport id
                // A whitelist hit on either id stops the ban and the kick alike; the forged call
                // is refused elsewhere, this only logs and tells the host.
                if ((real != 0 && PersistedIdList.Whitelist.Contains(real))
                    || (claimed != 0 && PersistedIdList.Whitelist.Contains(claimed)))
                {
                    Plugin.Logger.LogWarning($"[RpcFirewall] NOT banning {name} ({key}): whitelisted. Refused only. Reason: {reason}");
                    ChatUtil.SendPrivate($"⚠ Whitelisted {name} sent a forged RPC ({reason}). Refused, not banned.");
                    return;
                }
                if (key != 0)
                {
                    // Ban the key id; the claimed (rejoin) id is banned too when it differs.
                    PersistedIdList.Bans.Add(key, name + " (auto: forged RPC)");
                    // Banning the claimed id as well stops a rejoin under the same claimed id from
                    // getting past a ban on the transport id.
                    if (claimed != 0 && claimed != key)
                        PersistedIdList.Bans.Add(claimed, name + " (auto: forged RPC, claimed id)");
                    LobbyLog.Ban(key, name, "auto", reason);
                    Plugin.Logger.LogWarning($"[RpcFirewall] AUTO-BAN {name} steam {key}" +
                        (claimed != 0 && claimed != key ? $" (+claimed {claimed})" : "") +
                        $" client {clientId}: {reason}. /unban {name} to lift; [Firewall] BanForgedRpc = false to stop auto-bans.");
                    ChatUtil.SendPrivate($"⚠ Auto-banned {name}: {reason}. /unban {name} to lift.");
                }
                else
                {
                    // No Steam id (P2P/no-auth). Cannot persist-ban by id; just kick and log.
                    Plugin.Logger.LogWarning($"[RpcFirewall] {name} (client {clientId}) has no Steam id: kicking without a persistent ban. {reason}");
                    ChatUtil.SendPrivate($"⚠ Kicked {name}: {reason} (no Steam id to ban).");
                }
                // The client is flagged and kicked on both branches, so a client with no Steam id
                // is still dropped even though nothing persists.
                _flagged.Add(clientId);
                // _kicking.Add returning false means a kick is already waiting, so a second forged
                // call adds to the bans but starts no second coroutine.
                if (_kicking.Add(clientId)) CoroutineRunner.Instance.StartCoroutine(KickWhenReady(clientId, name));
            }
            catch (Exception e) { Plugin.Logger.LogError($"[LobbyGuard.AutoBan] {e}"); }
        }

        // Desk-beam alerts are throttled; blocks in between are counted for the next alert.
        private static float _lastBeamAlert;
        private static int _beamBlockedSinceAlert;

        /// <summary>
        /// Host: an item beamed to the sell desk was blocked. Logs it, flags the sender if known,
        /// and alerts the room at most once every five seconds.
        /// </summary>
        internal static void OnDeskBeamBlocked(GrabbableObject obj, float dist, ulong? sender = null)
        {
            // Let the sell bridge know this item was blocked.
            SellBridge.NoteDeskBlocked(obj);

            // The count grows on every block, throttled or not, so the next alert reports the full
            // total, e.g. three blocks within five seconds give one alert saying "3 item(s)".
            _beamBlockedSinceAlert++;
            var offender = sender.HasValue
                ? $" by {ResolveName(sender.Value)} (client {sender.Value}, steam {TrueSteamId.For(sender.Value)})"
                : "";
            Plugin.Logger?.LogWarning($"[LobbyGuard] blocked desk beam{offender}: {(obj != null ? obj.name : "?")} from {dist:F0}m away.");
            if (sender.HasValue) OnModdedTraffic(sender.Value, "desk beam");
            // _lastBeamAlert starts at zero, so the first block after startup alerts at once
            // unless the game has been running under five seconds.
            if (Time.realtimeSinceStartup - _lastBeamAlert < 5f) return;
            _lastBeamAlert = Time.realtimeSinceStartup;
            ChatUtil.Send($"⚠ Blocked {_beamBlockedSinceAlert} item(s) beamed to the sell desk by a modded client. " +
                          "/players to review. They go back on the ship by themselves.");
            // The counter is reset only after an alert goes out; blocks held back by the throttle
            // carry over to the next one.
            _beamBlockedSinceAlert = 0;
        }

        /// <summary>
        /// Host-side: someone sent us modded traffic. Warn the room, kick instantly if mode=kick.
        /// </summary>
        internal static void OnModdedTraffic(ulong sender, string kind)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsHost) return;
                if (sender == nm.LocalClientId) return; // our own message echoed back? (shouldn't)

                // HashSet.Add returns true only on the first sighting, so the room is warned once
                // per client per session while later sightings only go to the log.
                bool firstTime = _flagged.Add(sender);
                // Every sighting lands in the log, not just the first ping.
                LobbyLog.Guard("flag", kind, "modded traffic", sender, FindByClientId(sender));
                if (firstTime)
                {
                    string who = ResolveName(sender);
                    ChatUtil.Send($"⚠ {who} is running networked mods ({kind}).");
                    if (ModConfig.GuardMode.Value == GuardEnforcement.Kick)
                    {
                        if (Kick(sender))
                            ChatUtil.Send($"Auto-kicked {who} (guard mode: kick).");
                    }
                    else
                    {
                        ChatUtil.Send($"Guard mode is warn — /kick {who} or /guard kick to enforce.");
                    }
                }
                else if (ModConfig.GuardMode.Value == GuardEnforcement.Kick)
                {
                    // Later sightings in kick mode retry with no chat message, so a client that
                    // keeps sending does not flood the room.
                    Kick(sender); // they survived a kick attempt (e.g. stale session) — try again quietly
                }
            }
            catch (Exception e) { Plugin.Logger.LogError($"[LobbyGuard.OnModdedTraffic] {e}"); }
        }

        internal static string ResolveName(ulong clientId)
        {
            var p = FindByClientId(clientId);
            // When no controlled player matches, the fallback "client N" text is used in chat and
            // logs so messages never show an empty name.
            return p != null && !string.IsNullOrEmpty(p.playerUsername) ? p.playerUsername : $"client {clientId}";
        }

        internal static PlayerControllerB FindByClientId(ulong clientId)
        {
            // Walk StartOfRound.allPlayerScripts and match on each player's actualClientId.
            StartOfRound sor = StartOfRound.Instance;
            if (sor?.allPlayerScripts == null) return null;
            foreach (PlayerControllerB p in sor.allPlayerScripts)
            {
                if (p == null) continue;
                // Uncontrolled slots can still hold an old actualClientId, so they are skipped to
                // avoid matching a player who has left.
                if (!p.isPlayerControlled) continue;
                if (p.actualClientId == clientId) return p;
            }
            return null;
        }

        /// <summary>Host-only: drop a client. Never kicks the host.</summary>
        internal static bool Kick(ulong clientId, string reason = null)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // The LocalClientId check is what keeps every caller from kicking the host;
                // AutoBan and OnModdedTraffic rely on it as well as making their own checks.
                if (nm == null || clientId == nm.LocalClientId) return false; // never kick the host

                LobbyLog.Kick(clientId, reason ?? "kick");

                // Prefer the game's own sequence: drops ownership, bodies, timers the right way.
                StartOfRound sor = StartOfRound.Instance;
                if (sor?.allPlayerScripts != null)
                {
                    for (int i = 0; i < sor.allPlayerScripts.Length; i++)
                    {
                        PlayerControllerB p = sor.allPlayerScripts[i];
                        if (p != null && p.isPlayerControlled && p.actualClientId == clientId)
                        {
                            // The slot index is passed on, not the client id, so the loop must
                            // look at every slot including empty ones to keep i matching the
                            // game's indexing.
                            sor.KickPlayer(i);
                            return true;
                        }
                    }
                }
                // If no controlled slot holds this client (for example still mid-join) the
                // transport drops it directly, and the call still returns true.
                nm.DisconnectClient(clientId, "Rejected by host.");
                return true;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[LobbyGuard.Kick] {e}"); return false; }
        }
    }
}
