/*
 * Protects the host from abusive clients at the netcode level. Install patches
 * ServerRpcMessage.Deserialize so that oversized RPCs are dropped and each remote sender is fed
 * into one shared FloodMeter. The meter's verdict can warn about a sender, drop the message, or
 * kick the sender through Flooded. Wrapped handlers call CountFromHandler to count only while the
 * Deserialize hook is not both installed and seen running. Separate prefixes on
 * NetworkObject.SpawnInternal and Despawn keep per-sender sliding-window queues and cancel
 * anything over the cap. Reset clears all of this state, and Forget clears one client's entries.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using BepInEx.Bootstrap;
using UnityEngine;
using SimpleLobby.Core;

namespace SimpleLobby.Features
{
    /// <summary>Server-side protection for the network layer itself.</summary>
    internal static class NetGuard
    {
        // Anything bigger than this is treated as a crafted packet aimed at the buffer
        // or the server.
        internal const int MaxServerRpcBytes = 16 * 1024;

        // Ceiling for named custom messages; anything larger is dropped.
        internal const int MaxCustomMessageBytes = 64 * 1024;

        /// <summary>
        /// Shared by DeserializePrefix and CountFromHandler, which both go through Count. It holds
        /// per-sender rates, peaks and drop counts.
        /// </summary>
        private static readonly FloodMeter Meter = new FloodMeter();
        /// <summary>
        /// Lets Flooded act at most once per client. Only Reset empties it, since Forget leaves it
        /// alone, so a client stays marked until the next Reset.
        /// </summary>
        private static readonly HashSet<ulong> _kicked = new HashSet<ulong>();

        /// <summary>
        /// HookLive is set once the Deserialize patch is applied, and HookSeen the first time that
        /// prefix actually runs. CountFromHandler stops counting only when both are true, so a
        /// patch that never fires does not leave the meter blind.
        /// </summary>
        internal static bool HookLive { get; private set; }
        internal static bool HookSeen { get; private set; }

        internal static void Reset()
        {
            Meter.Reset();
            _kicked.Clear();
            _spawns.Clear();
            _despawns.Clear();
        }

        /// <summary>
        /// Clears one client's meter entry and spawn/despawn queues, but not its _kicked entry.
        /// </summary>
        internal static void Forget(ulong c)
        {
            Meter.Forget(c);
            _spawns.Remove(c);
            _despawns.Remove(c);
        }

        /// <summary>
        /// Each queue holds the realtimeSinceStartup stamps of one sender's recent spawns or
        /// despawns, pruned and checked in OverCap.
        /// </summary>
        private static readonly Dictionary<ulong, Queue<float>> _spawns = new Dictionary<ulong, Queue<float>>();
        private static readonly Dictionary<ulong, Queue<float>> _despawns = new Dictionary<ulong, Queue<float>>();

        // Per-sender limits on spawns and despawns within the window.
        internal const int SpawnCap = 30;
        /// <summary>
        /// With these values, a 31st attributed spawn, or a 21st attributed despawn, inside 10
        /// seconds is refused.
        /// </summary>
        internal const int DespawnCap = 20;
        internal const float CapWindow = 10f;

        internal static string PeakSummary()
        {
            // The hottest sender this round, in the same name(steamid) shape the flood
            // line uses, or "none" when nobody came close.
            ulong who = 0;
            // With no senders, or all peaks at zero, peak stays 0 and "none" is returned. The
            // strict > keeps the first sender found on a tie.
            int peak = 0;
            foreach (var c in Meter.Senders)
            {
                if (Meter.Peak(c) > peak) { peak = Meter.Peak(c); who = c; }
            }
            return peak == 0
                ? "none"
                : string.Format("{0} {1}/s", LobbyGuard.ResolveName(who), peak);
        }

        internal static int Install(Harmony harmony)
        {
            // Counts the patches applied, from 0 to 3. A failed RPC hook does not stop the spawn
            // and despawn caps from being tried.
            int installed = 0;
            try
            {
                var t = AccessTools.TypeByName("Unity.Netcode.ServerRpcMessage");
                var m = t != null ? AccessTools.Method(t, "Deserialize") : null;
                // Turns a missing type or method into the logged error path. HookLive then stays
                // false, so the wrapped handlers keep counting.
                if (m == null) throw new MissingMethodException("ServerRpcMessage.Deserialize");
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(NetGuard), nameof(DeserializePrefix)));
                HookLive = true;
                installed++;
                Plugin.Logger.LogInfo("[NetGuard] flood/size hook installed (ServerRpcMessage.Deserialize).");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[NetGuard] flood/size hook NOT installed (" + e.Message
                    + "); counting on the wrapped handlers only.");
            }

            // The spawn and despawn caps are installed separately from the RPC hook.
            try
            {
                var spawn = AccessTools.Method(typeof(NetworkObject), "SpawnInternal");
                if (spawn != null)
                {
                    harmony.Patch(spawn, prefix: new HarmonyMethod(typeof(NetGuard), nameof(SpawnPrefix)));
                    installed++;
                }
                // Both patches share one try, so if patching SpawnInternal throws, Despawn is
                // never patched. A method that is not found is skipped without a log line.
                var despawn = AccessTools.Method(typeof(NetworkObject), "Despawn");
                if (despawn != null)
                {
                    harmony.Patch(despawn, prefix: new HarmonyMethod(typeof(NetGuard), nameof(DespawnPrefix)));
                    installed++;
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[NetGuard] spawn cap NOT installed: " + e.Message);
            }
            return installed;
        }

        private static bool IsServer(out NetworkManager nm)
        {
            nm = NetworkManager.Singleton;
            return nm != null && nm.IsServer;
        }

        // Prefix on ServerRpcMessage.Deserialize, which runs on the server for every
        // incoming ServerRpc. False drops the message without executing it.
        private static bool DeserializePrefix(ref NetworkContext context, ref bool __result)
        {
            try
            {
                HookSeen = true;
                // Traffic is only judged on the server. Sender 0 and the host's own client id are
                // exempt, so local calls are never limited.
                if (!IsServer(out var nm)) return true;
                var sender = context.SenderId;
                if (sender == 0UL || sender == nm.LocalClientId) return true;

                // If the size check passes, the message still goes through the flood meter below.
                var bytes = (int)context.MessageSize;
                if (bytes > MaxServerRpcBytes)
                {
                    Plugin.Logger.LogWarning(string.Format(
                        "[NetGuard] DROPPED a {0}-byte RPC from {1} (max {2}).",
                        bytes, RpcFirewall.Who(sender), MaxServerRpcBytes));
                    LobbyLog.Guard("drop", "ServerRpc", bytes + " bytes (max " + MaxServerRpcBytes + ")", sender);
                    // Setting __result to false and skipping the original makes Deserialize report
                    // failure, so the RPC is not executed.
                    __result = false;
                    return false;
                }

                if (!Count(sender)) { __result = false; return false; }
                return true;
            }
            catch (Exception e) { Plugin.Logger.LogError("[NetGuard.Deserialize] " + e.Message); return true; }
        }

        // Every wrapped handler calls this, so the meter stays correct even on a game
        // build where the Deserialize seam moved.
        internal static void CountFromHandler(ulong sender)
        {
            // Prevents counting the same message twice once Deserialize has been confirmed to
            // count it.
            if (HookLive && HookSeen) return;             // Deserialize already counted it
            if (!IsServer(out var nm)) return;
            if (sender == 0UL || sender == nm.LocalClientId) return;
            Count(sender);
        }

        private static bool Count(ulong s)
        {
            // Warn still lets the message through, Drop discards it, and Kick discards it and
            // starts the kick path.
            var v = Meter.Note(s, Time.realtimeSinceStartupAsDouble);
            if (v == FloodMeter.Verdict.Warn)
            {
                Plugin.Logger.LogWarning(string.Format(
                    "[NetGuard] {0} is sending over {1} RPCs a second.",
                    RpcFirewall.Who(s), FloodMeter.WarnPerSec));
                LobbyLog.Write("rate", s, null,
                    LobbyLog.F("count", Meter.CountThisSecond(s)), LobbyLog.F("per", "1s"), LobbyLog.F("level", "warn"));
                return true;
            }
            if (v == FloodMeter.Verdict.Drop) return false;
            // Once flooded, the sender's later messages are still judged by the meter, while
            // Flooded itself returns early on repeats.
            if (v == FloodMeter.Verdict.Kick) { Flooded(s); return false; }
            return true;
        }

        private static void Flooded(ulong s)
        {
            // HashSet.Add returns false for a client already handled, so the log, chat notice and
            // kick happen once per client.
            if (!_kicked.Add(s)) { return; }
            var pc = LobbyGuard.FindByClientId(s);
            var name = LobbyGuard.ResolveName(s);
            var why = string.Format(
                "RPC flood: {0}+ in one second (kick at {1}/s, or {2}/s for {3} s)",
                Meter.CountThisSecond(s), FloodMeter.KickPerSec, FloodMeter.DropPerSec, FloodMeter.KickSustainSeconds);
            LobbyLog.Write("flood", s, null,
                LobbyLog.F("why", why), LobbyLog.F("dropped", Meter.Dropped(s)));
            // A whitelisted client is also recorded in _kicked, so its warning is sent only once,
            // while the meter keeps dropping its excess.
            if (WhitelistPerks.IsWhitelistedClient(s, pc))
            {
                // Whitelisted players are not kicked; their excess messages are still dropped.
                Plugin.Logger.LogWarning("[NetGuard] whitelisted " + name + " flooded (" + why
                    + "); excess dropped, not kicked.");
                ChatUtil.SendPrivate("⚠ Whitelisted " + name + " is flooding the host with RPCs; extra ones are dropped.");
                return;
            }
            Plugin.Logger.LogWarning("[NetGuard] KICKING " + RpcFirewall.Who(s, pc) + ": " + why + ".");
            ChatUtil.SendPrivate("⚠ Kicked " + name + ": flooding the host with network requests.");
            LobbyGuard.Flag(s);
            LobbyGuard.Kick(s, "rpc flood");
        }

        private static bool OverCap(Dictionary<ulong, Queue<float>> d, ulong s, int cap)
        {
            // Sliding window over the last CapWindow seconds, with stamps pruned only for this
            // sender. Every call enqueues, including refused attempts, so a sender that keeps
            // trying stays over the cap. Example: 30 spawns in the first 3 s, then one at t=4
            // gives 31 > 30, which is refused. At t=13.5, the stamps from before 3.5 are pruned
            // first.
            if (!d.TryGetValue(s, out var q)) { d[s] = q = new Queue<float>(); }
            float now = Time.realtimeSinceStartup;
            // The strict > keeps a stamp that is exactly 10 s old inside the window.
            while (q.Count > 0 && now - q.Peek() > CapWindow) { q.Dequeue(); }
            q.Enqueue(now);
            return q.Count > cap;
        }

        // Prefix on NetworkObject.SpawnInternal: the server-side place every spawn
        // actually ends in.
        private static bool SpawnPrefix(NetworkObject __instance)
        {
            try
            {
                // Only spawns attributed to a remote sender are counted. Anything CurrentRemote
                // cannot attribute passes without limit.
                if (!RpcFirewall.CurrentRemote(out var sender, out var via)
                    || !OverCap(_spawns, sender, SpawnCap)) return true;
                string what = __instance != null ? __instance.name : "?";
                Plugin.Logger.LogWarning(string.Format(
                    "[NetGuard] CANCELLED spawn of {0}: {1} caused over {2} spawns in {3:0} s (via {4}).",
                    what, RpcFirewall.Who(sender), SpawnCap, CapWindow, via != null ? via.Name : null));
                // The logged count is the threshold crossed (SpawnCap + 1), not the actual queue
                // length.
                LobbyLog.Write("spawn_big", sender, null,
                    LobbyLog.F("count", SpawnCap + 1), LobbyLog.F("top", what),
                    LobbyLog.F("via", via != null ? via.Name : null));
                LobbyLog.Guard("refuse", "Spawn", "over " + SpawnCap + " spawns in " + CapWindow.ToString("0") + " s", sender);
                LobbyGuard.OnModdedTraffic(sender, "mass spawn");
                // The cancelled object is destroyed on the server rather than left in the scene
                // unspawned.
                if (__instance != null) { UnityEngine.Object.Destroy(__instance.gameObject); }
                return false;
            }
            catch (Exception e) { Plugin.Logger.LogError("[NetGuard.Spawn] " + e.Message); return true; }
        }

        private static bool DespawnPrefix(NetworkObject __instance)
        {
            try
            {
                // Despawns with no remote sender behind them are neither counted nor limited.
                if (!RpcFirewall.CurrentRemote(out var sender, out var via)) return true;
                // The desk's own per-deposit despawns are not counted, so a large
                // cash-out cannot trip the cap.
                if (via == typeof(DepositItemsDesk)) return true;
                // The desk check comes before OverCap, so desk despawns never enter the queue at
                // all.
                if (!OverCap(_despawns, sender, DespawnCap)) return true;
                string what = __instance != null ? __instance.name : "?";
                Plugin.Logger.LogWarning(string.Format(
                    "[NetGuard] CANCELLED despawn of {0}: {1} caused over {2} despawns in {3:0} s (via {4}).",
                    what, RpcFirewall.Who(sender), DespawnCap, CapWindow, via != null ? via.Name : null));
                LobbyLog.Guard("refuse", "Despawn", "over " + DespawnCap + " despawns in " + CapWindow.ToString("0")
                    + " s (" + what + ")", sender);
                LobbyGuard.OnModdedTraffic(sender, "mass despawn");
                // Unlike SpawnPrefix, the object is not destroyed here; skipping Despawn leaves it
                // spawned.
                return false;
            }
            catch (Exception e) { Plugin.Logger.LogError("[NetGuard.Despawn] " + e.Message); return true; }
        }

        // Size check for named custom messages. False drops the message.
        internal static bool AllowCustomMessage(ulong sender, FastBufferReader reader, string kind)
        {
            try
            {
                if (!IsServer(out var nm)) return true;
                if (sender == nm.LocalClientId || sender == 0UL) return true;
                // An uninitialized reader counts as 0 bytes and is allowed. A message of exactly
                // MaxCustomMessageBytes also passes.
                int bytes = reader.IsInitialized ? reader.Length : 0;
                if (bytes <= MaxCustomMessageBytes) return true;
                Plugin.Logger.LogWarning(string.Format(
                    "[NetGuard] DROPPED a {0}-byte {1} from {2} (max {3}).",
                    bytes, kind, RpcFirewall.Who(sender), MaxCustomMessageBytes));
                LobbyLog.Guard("drop", kind, bytes + " bytes (max " + MaxCustomMessageBytes + ")", sender);
                // Unlike the RPC size drop, an oversized custom message is also reported to
                // LobbyGuard as modded traffic.
                LobbyGuard.OnModdedTraffic(sender, "oversized " + kind);
                return false;
            }
            catch { return true; }
        }
    }
}
