/*
 * Keeps host-side state for checking chat against what a sender's player could have seen.
 * ResetSession clears that state and, on the host only, restarts a coroutine that calls Sample
 * every two real seconds. Sample records, for each client id, a history of outside-enemy counts
 * taken while that player stands in the hangar room of a landed ship. Check loads interior and
 * enemy names from game data into the shared InfoLeakCore on first use. It then builds a Context
 * from the landing time, the player names and the sender's snapshots, and passes the text to the
 * core for a verdict.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using SimpleLobby.Core;

namespace SimpleLobby.Features
{
    // Host-side check of chat for knowledge a sender's player couldn't have. While the ship is
    // landed, the outside enemies are sampled for every player standing in the ship; the names
    // compared against come from game data, never from the client.
    internal static class InfoLeakGuard
    {
        /// <summary>
        /// This is off when the config entry hasn't been bound yet, so Check returns null until
        /// config exists.
        /// </summary>
        internal static bool On => ModConfig.BlockInfoLeakChat != null && ModConfig.BlockInfoLeakChat.Value;
        internal static readonly InfoLeakCore Core = new InfoLeakCore();
        /// <summary>
        /// Maps a client id to its censuses, oldest first, where no two neighbours are equal. Each
        /// list is capped at 200 entries. The whole map is emptied whenever the ship leaves the
        /// landed state.
        /// </summary>
        private static readonly Dictionary<ulong, List<Dictionary<string, int>>> _snaps =
            new Dictionary<ulong, List<Dictionary<string, int>>>();
        /// <summary>
        /// Real time at which Sample last saw the ship land. It is -1 when no landing has been seen
        /// since the reset.
        /// </summary>
        private static float _landedAt = -1f;
        /// <summary>
        /// Set after a successful read and also after a read that threw, so a failing read isn't
        /// retried on every message. It is cleared only by ResetSession.
        /// </summary>
        private static bool _namesLoaded;

        internal static void ResetSession()
        {
            // All state is cleared before the host check, so a client also starts from empty
            // state, even though it never samples.
            Core.Reset(); _snaps.Clear(); _landedAt = -1f; _wasLanded = false; _namesLoaded = false;
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsHost) return;
                // The previous watcher is stopped first, so repeated resets leave only one
                // sampling loop.
                if (_watch != null) CoroutineRunner.Instance.StopCoroutine(_watch);
                _watch = CoroutineRunner.Instance.StartCoroutine(Watch());
            }
            catch (Exception e) { Plugin.Logger.LogError($"[InfoLeakGuard.ResetSession] {e}"); }
        }

        private static void LoadNames()
        {
            if (_namesLoaded) return;
            try
            {
                RoundManager rm = RoundManager.Instance; StartOfRound sor = StartOfRound.Instance;
                if (rm == null || sor == null) return;          // not in a lobby yet: ask again next time
                int ni = 0, ne = 0;
                // Every interior flow name, and every enemy entry of every level, is given to the
                // core. ne counts entries, so an enemy listed on three levels adds 3.
                if (rm.dungeonFlowTypes != null)
                    foreach (IndoorMapType t in rm.dungeonFlowTypes)
                    { if (t?.dungeonFlow != null) { Core.AddInterior(t.dungeonFlow.name); ni++; } }
                if (sor.levels != null)
                    foreach (SelectableLevel l in sor.levels)
                    {
                        if (l == null) continue;
                        foreach (SpawnableEnemyWithRarity e in l.Enemies ?? new List<SpawnableEnemyWithRarity>())
                            if (e?.enemyType != null) { Core.AddInside(e.enemyType.enemyName); ne++; }
                        // Daytime enemies are registered as outside enemies, together with the
                        // outside list.
                        foreach (SpawnableEnemyWithRarity e in (l.OutsideEnemies ?? new List<SpawnableEnemyWithRarity>())
                            .Concat(l.DaytimeEnemies ?? new List<SpawnableEnemyWithRarity>()))
                            if (e?.enemyType != null) { Core.AddOutside(e.enemyType.enemyName); ne++; }
                    }
                _namesLoaded = true;
                Plugin.Logger.LogInfo($"[InfoLeakGuard] knows {ni} interior flow(s) and {ne} enemy entries.");
            }
            catch (Exception e) { Plugin.Logger.LogWarning($"[InfoLeakGuard] couldn't read names: {e.Message}"); _namesLoaded = true; }
        }

        private static Coroutine _watch;
        private static bool _wasLanded;

        /// <summary>
        /// Loops until StartOfRound is gone. Real-time waits keep the two-second interval
        /// independent of the time scale. _watch is cleared on exit.
        /// </summary>
        private static IEnumerator Watch()
        {
            while (StartOfRound.Instance != null)
            {
                yield return new WaitForSecondsRealtime(2f);
                // A failing sample is logged, and the loop keeps running.
                try { Sample(); } catch (Exception e) { Plugin.Logger.LogError($"[InfoLeakGuard.Sample] {e}"); }
            }
            _watch = null;
        }

        private static void Sample()
        {
            StartOfRound sor = StartOfRound.Instance;
            // Landed means the ship has touched down and the game is not in its ship phase. Check
            // applies the same test.
            bool landed = sor != null && sor.shipHasLanded && !sor.inShipPhase;
            // Only the change into the landed state stamps _landedAt, so it holds the start of the
            // current landing.
            if (landed && !_wasLanded) _landedAt = Time.realtimeSinceStartup;
            // Leaving the landed state drops every player's history, so snapshots never carry over
            // from one landing to the next.
            if (!landed && _wasLanded) _snaps.Clear();
            _wasLanded = landed;
            if (!landed || sor.allPlayerScripts == null) return;
            // A fresh dictionary is made each sample, because the same instance may be stored in
            // several players' lists.
            var census = new Dictionary<string, int>();
            RoundManager rm = RoundManager.Instance;
            // Only living enemies flagged as outside enemies are counted, under the core's
            // normalized name. For example, two living instances of one type give that key a count
            // of 2.
            if (rm?.SpawnedEnemies != null)
                foreach (EnemyAI e in rm.SpawnedEnemies)
                    if (e != null && !e.isEnemyDead && e.enemyType != null && e.enemyType.isOutsideEnemy)
                    { string k = InfoLeakCore.Norm(e.enemyType.enemyName); census[k] = census.TryGetValue(k, out int c) ? c + 1 : 1; }
            foreach (PlayerControllerB p in sor.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || !p.isInHangarShipRoom) continue; // aboard, in the hangar
                if (!_snaps.TryGetValue(p.actualClientId, out List<Dictionary<string, int>> l))
                    _snaps[p.actualClientId] = l = new List<Dictionary<string, int>>();
                // A census is appended only when it differs from the player's last entry, so the
                // list records changes rather than ticks. At 201 entries, the oldest is removed.
                if (l.Count == 0 || !Same(l[l.Count - 1], census)) { l.Add(census); if (l.Count > 200) l.RemoveAt(0); }
            }
        }

        /// <summary>
        /// The two censuses are equal when they have the same size and every key of a has the same
        /// count in b. Two empty censuses are equal.
        /// </summary>
        private static bool Same(Dictionary<string, int> a, Dictionary<string, int> b)
            => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out int v) && v == kv.Value);

        internal static InfoLeakCore.Verdict Check(ulong sender, PlayerControllerB p, string text)
        {
            if (!On) return null;
            LoadNames();
            StartOfRound sor = StartOfRound.Instance;
            bool landed = sor != null && sor.shipHasLanded && !sor.inShipPhase;
            // If the ship is landed but Sample hasn't yet seen the landing, the landing time is
            // taken as now. When not landed, LandedAt is -1 and ScanSnapshots is null. A landed
            // sender with no history gets an empty list. OtherPlayerNames leaves out the sender
            // and any uncontrolled slots.
            var ctx = new InfoLeakCore.Context
            {
                Now      = Time.realtimeSinceStartup,
                LandedAt = landed ? (_wasLanded ? _landedAt : Time.realtimeSinceStartup) : -1f,
                SenderName = p?.playerUsername ?? "",
                OtherPlayerNames = sor?.allPlayerScripts == null ? new string[0]
                    : sor.allPlayerScripts.Where(x => x != null && x != p && x.isPlayerControlled).Select(x => x.playerUsername).ToArray(),
                ScanSnapshots = landed ? (_snaps.TryGetValue(sender, out var l) ? l : new List<Dictionary<string, int>>()) : null,
            };
            return Core.Check(sender, text, ctx);
        }
    }
}
