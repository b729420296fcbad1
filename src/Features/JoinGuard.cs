/*
 * Decides on the host whether each connecting client gets in. The ConnectionApproval postfix does
 * one of three things: it refuses the joiner, admits them at once, or marks the approval pending
 * and keeps it in _held while _queue lines the joiner up. The StartOfRound.Update postfix Tick
 * then promotes from the line and completes held approvals. It also drops joiners who time out or
 * stay stuck, and every 3 s it kicks banned players and logs the lobby. Admitted joiners stay
 * stamped in _letIn until their PlayerLoadedServerRpc arrives, and that map also feeds the
 * full-lobby count and the lever block. The three report prefixes forward each joiner's RPCs to
 * _queue.Mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleLobby.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleLobby.Features
{
    /*
     * The join guard: who may join is decided at connection approval, before
     * the player spawns ([Lobby] and [JoinQueue] in the config). Bans, forged
     * Steam ids, full lobbies and the late-join window refuse; the join queue
     * lets players in one at a time as each joiner's game reports in.
     */
    internal static class JoinGuard
    {
        /// <summary>
        /// Client ids turned away at approval or at the slot check. Only Reset removes an id, so
        /// WasRefused keeps answering true after the client has left.
        /// </summary>
        private static readonly HashSet<ulong> _refused = new HashSet<ulong>();
        /// <summary>
        /// The join line. Approval calls Arrive, the reports call Mark, Tick calls Tick and
        /// Promote, the lever block reads AllIds and Left calls Forget.
        /// </summary>
        private static readonly JoinQueueCore _queue = new JoinQueueCore();
        // Approvals held back while the joiner waits in line.
        private static readonly Dictionary<ulong, ConnectionApprovalResponse> _held = new Dictionary<ulong, ConnectionApprovalResponse>();
        // When each joiner was let in, until its game has loaded the level.
        private static readonly Dictionary<ulong, float> _letIn = new Dictionary<ulong, float>();
        /// <summary>
        /// Time of the next ban and lobby sweep, in realtimeSinceStartup. It starts at 0, so the
        /// first host Tick sweeps at once.
        /// </summary>
        private static float _nextSweep;

        /// <summary>
        /// Returns how many patches and guards went in, for the load log. The five direct patches
        /// add 5 only when none of them throws, and each RpcFirewall.Guard call adds its own count.
        /// </summary>
        internal static int Install(Harmony h)
        {
            int n = 0;
            try
            {
                h.Patch(AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.ConnectionApproval)),
                    prefix: new HarmonyMethod(typeof(JoinGuard), nameof(ApprovalPrefix)),
                    postfix: new HarmonyMethod(typeof(JoinGuard), nameof(ApprovalPostfix)));
                h.Patch(AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.OnClientConnect)),
                    prefix: new HarmonyMethod(typeof(JoinGuard), nameof(SlotPrefix)));
                h.Patch(AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.StartGame)),
                    prefix: new HarmonyMethod(typeof(JoinGuard), nameof(LeverPrefix)));
                h.Patch(AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.Update)),
                    postfix: new HarmonyMethod(typeof(JoinGuard), nameof(Tick)));
                h.Patch(AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.Singleton_OnClientDisconnectCallback)),
                    prefix: new HarmonyMethod(typeof(JoinGuard), nameof(Left)));
                n += 5;
            }
            catch (Exception e) { Plugin.Logger.LogError("[JoinGuard] NOT installed: " + e.Message); }
            // The joiner's reports: player values, held objects, level loaded.
            n += RpcFirewall.Guard(h, typeof(PlayerControllerB), "SendNewPlayerValuesServerRpc", typeof(PlayerValuesReport), 0);
            n += RpcFirewall.Guard(h, typeof(StartOfRound), "SyncAlreadyHeldObjectsServerRpc", typeof(HeldObjectsReport), 0);
            n += RpcFirewall.Guard(h, typeof(StartOfRound), "PlayerLoadedServerRpc", typeof(LevelsReport), 0);
            return n;
        }

        /// <summary>
        /// Empties the refused set, the line, the held responses and the admission stamps together.
        /// </summary>
        internal static void Reset()
        {
            _refused.Clear();
            _queue.Clear();
            _held.Clear();
            _letIn.Clear();
        }

        // Whether the join guard refused that client.
        internal static bool WasRefused(ulong clientId) => _refused.Contains(clientId);

        /// <summary>
        /// False when no NetworkManager exists, so on a client every patch below returns at once or
        /// leaves vanilla to run.
        /// </summary>
        private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

        // Within the late-join window vanilla's "game has already started" is lifted for this
        // approval; its other checks still run.
        private static void ApprovalPrefix(out bool __state)
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            // __state is Harmony's per-call value handed to ApprovalPostfix. It is true only on
            // the host, with the game started and LateJoin.WindowOpen() true, and only then is
            // gameHasStarted cleared so vanilla's started check passes.
            __state = IsHost && gnm != null && gnm.gameHasStarted && LateJoin.WindowOpen();
            if (__state) gnm.gameHasStarted = false;
        }

        private static void ApprovalPostfix(ConnectionApprovalRequest request, ConnectionApprovalResponse response, bool __state)
        {
            GameNetworkManager gnm = GameNetworkManager.Instance;
            // Restored before anything else in the postfix, so the flag is back to true even if
            // the checks below throw.
            if (__state) gnm.gameHasStarted = true;
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                ulong clientId = request.ClientNetworkId;
                // The host's own connection keeps vanilla's answer and is never refused or queued
                // here.
                if (!IsHost || clientId == nm.LocalClientId) return;

                // The claimed id comes from the approval payload. It is recorded and logged before
                // real is read through TrueSteamId.For, and the two are then compared by the
                // forged-id check.
                ulong claimed = TrueSteamId.Claimed(request.Payload);
                TrueSteamId.RememberClaim(clientId, claimed);
                TrueSteamId.LogJoin(clientId, claimed);
                ulong real = TrueSteamId.For(clientId);
                if (!response.Approved)
                {
                    // Vanilla refused; a joiner refused as the game has started, outside the
                    // late-join window, is told why.
                    string late = response.Reason == "Game has already started!" ? LateJoin.RefusalReason() : null;
                    Refuse(clientId, real, claimed, response, late ?? response.Reason);
                    return;
                }

                // A non-zero result means the real or the claimed id matched a permanent ban.
                ulong permanent = HardBan.Match(real, claimed);
                StartOfRound sor = StartOfRound.Instance;
                // Counts admitted joiners that have no player slot yet. When StartOfRound is
                // missing, every admitted joiner counts.
                int joining = _letIn.Keys.Count(id => sor == null || !sor.ClientPlayerList.ContainsKey(id));
                // Checks run in order and the first match wins: ban, then forged id (skipped when
                // real is 0), then the reserved-slot count. For example, 4 player scripts, 2
                // connected and 1 joining give 2 + 1 + 1 = 4 >= 4, so the answer is "Lobby is
                // full!".
                string why = permanent != 0 || PersistedIdList.Bans.Contains(real) || PersistedIdList.Bans.Contains(claimed)
                        ? "You are banned from this lobby."
                    : ModConfig.RefuseForgedSteamId.Value && real != 0 && claimed != real
                        ? "Your game reported a different Steam ID than Steam did."
                    : ModConfig.ReserveJoinSlots.Value && sor != null && sor.connectedPlayersAmount + 1 + joining >= sor.allPlayerScripts.Length
                        ? "Lobby is full!"
                    : null;
                // A permanent match is written to the lobby log as well as refused by the next
                // line.
                if (permanent != 0) LobbyLog.Write("permaban", clientId, null, LobbyLog.F("why", "refused at the door"));
                if (why != null) { Refuse(clientId, real, claimed, response, why); return; }

                // Arrive gets the arrival time and the OneJoinAtATime and MaxJoinQueue settings,
                // and answers Admit, Queue or any other value, which refuses.
                switch (_queue.Arrive(clientId, Time.realtimeSinceStartup, ModConfig.OneJoinAtATime.Value, ModConfig.MaxJoinQueue.Value))
                {
                    case JoinQueueCore.Arrival.Admit:
                        LetIn(clientId);
                        break;
                    case JoinQueueCore.Arrival.Queue:
                        // Pending stops Netcode from answering the approval yet. Tick completes
                        // the stored response when Promote reaches this client.
                        response.Pending = true;
                        _held[clientId] = response;
                        Plugin.Logger.LogInfo($"[JoinGuard] client {clientId} waits in line ({_queue.Waiting} waiting).");
                        break;
                    default:
                        Refuse(clientId, real, claimed, response, "Too many players are joining right now. Try again in a moment.");
                        break;
                }
            }
            catch (Exception e) { Plugin.Logger.LogError($"[JoinGuard.Approval] {e}"); }
        }

        private static void Refuse(ulong clientId, ulong real, ulong claimed, ConnectionApprovalResponse response, string reason)
        {
            // Pending is cleared too, so the refusal is sent at once.
            response.Approved = false;
            response.Pending = false;
            response.Reason = reason;
            _refused.Add(clientId);
            LobbyLog.JoinRefused(clientId, real, claimed, reason);
            Plugin.Logger.LogInfo($"[JoinGuard] refused client {clientId} (steam {real}, claims {claimed}): {reason}");
        }

        private static void LetIn(ulong clientId)
        {
            // The timestamp starts the stuck-joiner timer in Tick and keeps the lever blocked
            // until the level report arrives.
            _letIn[clientId] = Time.realtimeSinceStartup;
            if (ModConfig.RepairJoinSync.Value) RepairStaleParents();
        }

        // Spawned objects whose parent object no longer exists would make the world fail to reach
        // the joiner: their link is dropped.
        private static void RepairStaleParents()
        {
            // m_LatestParent is read and written by reflection as a nullable ulong. A null value
            // boxes to null, so the is-ulong test skips objects without a parent, and a link is
            // cleared only when its parent id is missing from SpawnedObjects.
            var field = AccessTools.Field(typeof(NetworkObject), "m_LatestParent");
            var spawned = NetworkManager.Singleton.SpawnManager.SpawnedObjects;
            int n = 0;
            foreach (NetworkObject o in spawned.Values.ToList())
            {
                if (o == null || !(field.GetValue(o) is ulong parent) || spawned.ContainsKey(parent)) continue;
                field.SetValue(o, null);
                n++;
            }
            if (n > 0) Plugin.Logger.LogInfo($"[JoinGuard] unlinked {n} object(s) from a parent that no longer exists.");
        }

        // The safety net behind ReserveJoinSlots: no free slot means "Lobby is full!" for this
        // joiner alone, not the host's own player.
        private static bool SlotPrefix(StartOfRound __instance, ulong clientId)
        {
            try
            {
                if (!IsHost || !ModConfig.RefuseJoinWithoutSlot.Value) return true;
                // A slot is free when its player script is not controlled and no client in
                // ClientPlayerList maps to its index. For example, with scripts 0–3, scripts 0 and
                // 1 controlled and a client mapped to 2, slot 3 is free.
                bool free = __instance.allPlayerScripts.Where((p, i) => !p.isPlayerControlled && !__instance.ClientPlayerList.ContainsValue(i)).Any();
                if (free) return true;
                _refused.Add(clientId);
                LobbyLog.JoinRefused(clientId, TrueSteamId.For(clientId), TrueSteamId.Reported(clientId, null), "no free player slot");
                Plugin.Logger.LogWarning($"[JoinGuard] client {clientId} got through with no free player slot: turned away.");
                // Disconnecting and then returning false skips vanilla OnClientConnect for this
                // client, so it never takes a slot. Any exception returns true and lets vanilla
                // run.
                NetworkManager.Singleton.DisconnectClient(clientId, "Lobby is full!");
                return false;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[JoinGuard.Slot] {e}"); return true; }
        }

        // BlockLeverWhileJoining: the ship doesn't start while someone is joining or waiting.
        private static bool LeverPrefix()
        {
            try
            {
                if (!IsHost || !ModConfig.BlockLeverWhileJoining.Value) return true;
                // Queued ids plus admitted joiners whose level report hasn't arrived, each listed
                // once, so a client in both is named once in the chat message.
                var joining = _queue.AllIds().Concat(_letIn.Keys).Distinct().ToList();
                if (joining.Count == 0) return true;
                StartMatchLever lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
                // The lever is set back to unpulled so it can be pulled again, and returning false
                // skips StartGame.
                if (lever != null) lever.leverHasBeenPulled = false;
                ChatUtil.Send("Not yet: " + string.Join(", ", joining.Select(LobbyGuard.ResolveName)) + " still connecting. Pull the lever again once they're in.");
                return false;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[JoinGuard.Lever] {e}"); return true; }
        }

        /// <summary>
        /// Called by the three report prefixes. When RpcFirewall.CurrentRemote yields no sender,
        /// nothing is marked. The last argument to Mark is whether Steam is on. The Levels report
        /// also removes the client's _letIn stamp, which ends its lever block and stuck timer.
        /// </summary>
        internal static void Report(JoinQueueCore.Report r)
        {
            if (!RpcFirewall.CurrentRemote(out ulong sender, out _)) return;
            _queue.Mark(sender, r, Time.realtimeSinceStartup, !GameNetworkManager.Instance.disableSteam);
            if (r == JoinQueueCore.Report.Levels) _letIn.Remove(sender);
        }

        // Every frame on the host: the line moves on, stuck joiners go, and every few seconds banned
        // players in the lobby are kicked and new players are logged.
        private static void Tick()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                StartOfRound sor = StartOfRound.Instance;
                // Runs only on the host, and only once StartOfRound exists.
                if (!IsHost || sor == null) return;
                float now = Time.realtimeSinceStartup;
                // The queue gets the time, whether Steam is on, the JoinTimeoutSeconds setting and
                // a test for whether an id already has a player slot. who is the client the
                // outcome concerns.
                var outcome = _queue.Tick(now, !GameNetworkManager.Instance.disableSteam, ModConfig.JoinTimeoutSeconds.Value,
                    id => sor.ClientPlayerList.ContainsKey(id), out ulong who);
                if (outcome == JoinQueueCore.Outcome.TimedOutDrop)
                {
                    // The message tells the two timeouts apart by whether the client reached
                    // ClientPlayerList.
                    string what = sor.ClientPlayerList.ContainsKey(who) ? "got a player slot but never reported in" : "never got into a player slot";
                    Plugin.Logger.LogWarning($"[JoinGuard] client {who} {what}: disconnected so they can retry.");
                    LobbyLog.Kick(who, "join timed out: " + what);
                    // Removed before disconnecting, so the stuck sweep below doesn't drop the same
                    // client again.
                    _letIn.Remove(who);
                    nm.DisconnectClient(who, "Joining timed out. Try again.");
                }
                else if (outcome != JoinQueueCore.Outcome.None)
                    Plugin.Logger.LogInfo($"[JoinGuard] {LobbyGuard.ResolveName(who)} is in ({outcome}).");
                // Promote may hand back a joiner with no held response, such as one admitted
                // directly. In that case nothing is completed.
                JoinQueueCore.Joiner next = _queue.Promote(now);
                if (next != null && _held.TryGetValue(next.Id, out ConnectionApprovalResponse held))
                {
                    _held.Remove(next.Id);
                    LetIn(next.Id);
                    // Approved with Pending cleared lets Netcode finish the held approval, and the
                    // client connects.
                    held.Approved = true;
                    held.Pending = false;
                    Plugin.Logger.LogInfo($"[JoinGuard] client {next.Id} let in from the line.");
                }

                // The stuck limit never goes below 15 s: a setting of 5 gives 15, while 40 stays
                // 40.
                float stuck = Mathf.Max(15f, ModConfig.StuckJoinSeconds.Value);
                // ToList snapshots the expired entries because the loop removes from _letIn.
                foreach (var kv in _letIn.Where(kv => now - kv.Value >= stuck).ToList())
                {
                    _letIn.Remove(kv.Key);
                    // With DropStuckJoiners off, the stamp is still removed, so the joiner stops
                    // blocking the lever and counting toward a full lobby but stays connected.
                    if (!ModConfig.DropStuckJoiners.Value) continue;
                    Plugin.Logger.LogWarning($"[JoinGuard] {LobbyGuard.ResolveName(kv.Key)} was stuck joining for {stuck:F0} s: dropped so they can try again.");
                    LobbyLog.Kick(kv.Key, "stuck joining");
                    nm.DisconnectClient(kv.Key, "Joining took too long. Try again.");
                }

                // Everything below runs at most once every 3 s of real time.
                if (now < _nextSweep) return;
                _nextSweep = now + 3f;
                LobbyGuard.KickAnyBanned();
                LobbyLog.NoteLobbyPlayers();
                PlayerJoinLog.LogLobbyPlayers();
            }
            catch (Exception e) { Plugin.Logger.LogError($"[JoinGuard.Tick] {e}"); }
        }

        // Before the game clears the leaver's slot: a visit shorter than the sweep is logged too.
        private static void Left(ulong clientId)
        {
            try
            {
                LobbyLog.NoteLobbyPlayers();
                PlayerJoinLog.LogLobbyPlayers();
                // The leaver leaves the line and _letIn, so they no longer block the lever. Their
                // _refused entry is kept.
                _queue.Forget(clientId);
                _letIn.Remove(clientId);
                LobbyLog.Left(clientId);
            }
            catch (Exception e) { Plugin.Logger.LogError($"[JoinGuard.Left] {e}"); }
        }
    }

    /// <summary>
    /// Installed by RpcFirewall.Guard on SendNewPlayerValuesServerRpc. It only marks the report and
    /// always returns true, so the game's RPC runs even when marking throws.
    /// </summary>
    internal static class PlayerValuesReport
    {
        internal static bool Prefix()
        {
            try { JoinGuard.Report(JoinQueueCore.Report.PlayerValues); }
            catch (Exception e) { Plugin.Logger.LogError($"[PlayerValuesReport] {e}"); }
            return true;
        }
    }

    /// <summary>
    /// Same shape for SyncAlreadyHeldObjectsServerRpc, marking the HeldObjects report.
    /// </summary>
    internal static class HeldObjectsReport
    {
        internal static bool Prefix()
        {
            try { JoinGuard.Report(JoinQueueCore.Report.HeldObjects); }
            catch (Exception e) { Plugin.Logger.LogError($"[HeldObjectsReport] {e}"); }
            return true;
        }
    }

    /// <summary>
    /// Same shape for PlayerLoadedServerRpc. Its Levels report is the one that ends a joiner's
    /// _letIn stamp.
    /// </summary>
    internal static class LevelsReport
    {
        internal static bool Prefix()
        {
            try { JoinGuard.Report(JoinQueueCore.Report.Levels); }
            catch (Exception e) { Plugin.Logger.LogError($"[LevelsReport] {e}"); }
            return true;
        }
    }
}
