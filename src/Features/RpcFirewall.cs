using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleLobby.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleLobby.Features
{
    /*
     * The host's firewall for the game's server RPCs. Guard puts a guard's
     * Prefix on an RPC and wraps that RPC's netcode handler, so that while
     * the RPC runs the remote sender is known (Remote / CurrentRemote).
     */
    internal static class RpcFirewall
    {
        // The remote sender of the server RPC being handled, and the type whose handler runs it.
        private static ulong? _sender;
        private static Type _via;
        private static readonly HashSet<MethodBase> _wrapped = new HashSet<MethodBase>();
        private static readonly Dictionary<(ulong, string), Queue<float>> _calls = new Dictionary<(ulong, string), Queue<float>>();

        internal static int Guard(Harmony h, Type type, string rpc, Type guard, int priority)
        {
            try
            {
                MethodInfo target = AccessTools.Method(type, rpc);
                if (target == null)
                {
                    Plugin.Logger.LogWarning($"[RpcFirewall] {type.Name}.{rpc} not found in this game build: not guarded.");
                    return 0;
                }
                h.Patch(target, prefix: new HarmonyMethod(AccessTools.Method(guard, "Prefix")) { priority = priority });
                MethodInfo handler = HandlerOf(type, target);
                if (handler == null)
                    Plugin.Logger.LogWarning($"[RpcFirewall] no netcode handler calls {type.Name}.{rpc}: its sender stays unknown.");
                else if (_wrapped.Add(handler))
                    h.Patch(handler, prefix: new HarmonyMethod(typeof(RpcFirewall), nameof(HandlerPrefix)),
                        finalizer: new HarmonyMethod(typeof(RpcFirewall), nameof(HandlerFinalizer)));
                return 1;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[RpcFirewall] {type.Name}.{rpc} NOT guarded: {e.Message}");
                return 0;
            }
        }

        // The static __rpc_handler_<number> whose body calls the RPC.
        private static MethodInfo HandlerOf(Type type, MethodInfo rpc)
        {
            for (Type t = type; t != null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name.StartsWith("__rpc_handler_", StringComparison.Ordinal)
                        && PatchProcessor.GetOriginalInstructions(m).Any(i => i.Calls(rpc)))
                        return m;
            return null;
        }

        private static void HandlerPrefix(__RpcParams rpcParams, MethodBase __originalMethod, out (ulong?, Type) __state)
        {
            __state = (_sender, _via);
            _sender = rpcParams.Server.Receive.SenderClientId;
            _via = __originalMethod.DeclaringType;
            NetGuard.CountFromHandler(_sender.Value);
        }

        private static Exception HandlerFinalizer(Exception __exception, (ulong?, Type) __state)
        {
            (_sender, _via) = __state;
            return __exception;
        }

        // The remote sender of the RPC being handled, and the type whose handler runs it; false for
        // the host's own calls and outside a handler.
        internal static bool CurrentRemote(out ulong sender, out Type via)
        {
            sender = 0;
            via = null;
            NetworkManager nm = NetworkManager.Singleton;
            if (_sender == null || nm == null || !nm.IsServer || _sender.Value == nm.LocalClientId) return false;
            sender = _sender.Value;
            via = _via;
            return true;
        }

        // A remote sender to check; false (nothing to check) for the host or with the firewall off.
        internal static bool Remote(out ulong sender, out PlayerControllerB p)
        {
            p = null;
            if (!CurrentRemote(out sender, out _) || !ModConfig.FirewallEnabled.Value) return false;
            p = LobbyGuard.FindByClientId(sender);
            return true;
        }

        // More than max calls of this kind from this sender within the window (seconds)?
        internal static bool OverRate(ulong s, string key, int max, float window)
        {
            if (!_calls.TryGetValue((s, key), out Queue<float> q)) _calls[(s, key)] = q = new Queue<float>();
            float now = Time.realtimeSinceStartup;
            while (q.Count > 0 && now - q.Peek() > window) q.Dequeue();
            q.Enqueue(now);
            return q.Count > max;
        }

        internal static bool InShip(PlayerControllerB p) => p.isInElevator || p.isInHangarShipRoom;

        internal static float TerminalDist(PlayerControllerB p, Terminal t) =>
            t == null ? float.MaxValue : Vector3.Distance(p.transform.position, t.transform.position);

        // A client RPC sent from inside a server RPC prefix must go out, not run as the executing copy.
        internal static void ToSendStage(NetworkBehaviour b) => b.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;

        internal static string Who(ulong s, PlayerControllerB p = null)
        {
            string name = p != null && !string.IsNullOrEmpty(p.playerUsername) ? p.playerUsername : LobbyGuard.ResolveName(s);
            return $"{name} (client {s}, steam {TrueSteamId.Best(s, p ?? LobbyGuard.FindByClientId(s))})";
        }

        internal static void Refuse(ulong s, PlayerControllerB p, string rpc, string why)
        {
            Plugin.Logger.LogWarning($"[RpcFirewall] REFUSED {rpc} from {Who(s, p)}: {why}");
            LobbyLog.Guard("refuse", rpc, why, s, p);
        }

        // An RPC no unmodded game can send: auto-ban with BanForgedRpc, else flag through GuardMode.
        internal static void Forged(ulong s, PlayerControllerB p, string rpc, string why)
        {
            Plugin.Logger.LogWarning($"[RpcFirewall] FORGED {rpc} from {Who(s, p)}: {why}");
            LobbyLog.Guard("forged", rpc, why, s, p);
            if (ModConfig.BanForgedRpc.Value) LobbyGuard.AutoBan(s, p, "forged " + rpc + ": " + why);
            else LobbyGuard.OnModdedTraffic(s, "forged " + rpc);
        }

        // A vanilla game always sends its own player slot; another one is a spoofed id (forged).
        internal static bool Spoofed(ulong s, PlayerControllerB p, string rpc, int playerId)
        {
            if (playerId == (int)p.playerClientId) return false;
            Forged(s, p, rpc, "spoofed player id " + playerId + " (theirs is " + p.playerClientId + ")");
            return true;
        }

        internal static void Reset()
        {
            _calls.Clear();
            Strikes.Reset();
            ShipGuards.Reset();
        }
    }
}
