using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace SimpleLobby.Features
{
    /*
     * RPC-firewall guards for the server RPCs below, and the checks that
     * all the guards share.
     *
     * Every one of these RPCs runs with RequireOwnership = false, so every
     * parameter is supplied by the client that sent it. Each guard is a
     * prefix on the host that refuses a request the sender could not
     * honestly make.
     */
    internal static class RpcGuards
    {
        /// <summary>
        /// Returns how many guards were installed; each Guard call adds its own count.
        /// </summary>
        internal static int Install(HarmonyLib.Harmony h)
        {
            int n = 0;
            n += RpcFirewall.Guard(h, typeof(Terminal), "SetTerminalInUseServerRpc", typeof(TerminalInUseGuard), -1);
            n += RpcFirewall.Guard(h, typeof(Terminal), "SyncTerminalValuesServerRpc", typeof(TerminalValuesGuard), -1);
            n += RpcFirewall.Guard(h, typeof(Terminal), "PlayTerminalAudioServerRpc", typeof(TerminalAudioGuard), -1);
            n += RpcFirewall.Guard(h, typeof(RoundManager), "DespawnEnemyServerRpc", typeof(DespawnEnemyGuard), -1);
            n += RpcFirewall.Guard(h, typeof(PlayerControllerB), "DespawnHeldObjectServerRpc", typeof(DespawnHeldGuard), -1);
            n += RpcFirewall.Guard(h, typeof(PlayerControllerB), "DestroyItemInSlotServerRpc", typeof(DestroySlotGuard), -1);
            n += RpcFirewall.Guard(h, typeof(DepositItemsDesk), "CheckAllPlayersSoldItemsServerRpc", typeof(SoldItemsGuard), -1);
            n += RpcFirewall.Guard(h, typeof(StartOfRound), "SetDoorsClosedServerRpc", typeof(DoorsGuard), -1);
            n += RpcFirewall.Guard(h, typeof(StartOfRound), "SetMagnetOnServerRpc", typeof(MagnetGuard), -1);
            n += RpcFirewall.Guard(h, typeof(StartOfRound), "SyncShipUnlockablesServerRpc", typeof(SyncUnlockablesGuard), -1);
            n += RpcFirewall.Guard(h, typeof(StartOfRound), "SyncSuitsServerRpc", typeof(SyncSuitsGuard), -1);
            n += RpcFirewall.Guard(h, typeof(ShipLights), "SetShipLightsServerRpc", typeof(LightsGuard), -1);
            n += RpcFirewall.Guard(h, typeof(ShipTeleporter), "PressTeleportButtonServerRpc", typeof(TeleporterGuard), -1);
            n += RpcFirewall.Guard(h, typeof(HUDManager), "AlarmHornServerRpc", typeof(AlarmGuard), -1);

            return n;
        }

        /* ------------ shared checks ------------ */

        internal static bool TryGet(NetworkObjectReference r, out NetworkObject no)
        {
            no = null;
            // A reference that throws or resolves to null counts as unresolved.
            try { return r.TryGet(out no) && no != null; }
            catch { return false; }
        }

        /*
         * The referenced object is the terminal if it holds the Terminal, is
         * a parent of it, or is the placeable unlockable named "Terminal".
         */
        internal static bool IsTerminal(NetworkObjectReference r)
        {
            NetworkObject no;
            if (!TryGet(r, out no)) { return false; }
            // With includeInactive true, a disabled Terminal child still counts.
            if (no.GetComponentInChildren<Terminal>(true) != null) { return true; }
            // This finds the scene's first Terminal only.
            Terminal t = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (t != null && t.transform.IsChildOf(no.transform))
            {
                return true;
            }
            PlaceableShipObject pso = no.GetComponentInChildren<PlaceableShipObject>(true);
            var list = StartOfRound.Instance?.unlockablesList?.unlockables;
            return pso != null && list != null
                && pso.unlockableID >= 0 && pso.unlockableID < list.Count
                && string.Equals(list[pso.unlockableID].unlockableName, "Terminal", StringComparison.OrdinalIgnoreCase);
        }

        /*
         * The name of a ship object that cannot be put into storage, or null
         * when it can be stored or is not a ship object.
         */
        internal static string UnstorableName(NetworkObjectReference r)
        {
            NetworkObject no;
            if (!TryGet(r, out no)) { return null; }
            PlaceableShipObject pso = no.GetComponentInChildren<PlaceableShipObject>(true);
            var list = StartOfRound.Instance?.unlockablesList?.unlockables;
            // The terminal is checked before the storable flag, so it is always reported as
            // unstorable.
            if (IsTerminal(r)) { return "the terminal"; }
            if (pso == null || list == null || pso.unlockableID < 0 || pso.unlockableID >= list.Count)
            {
                return null;
            }
            return list[pso.unlockableID].canBeStored ? null : list[pso.unlockableID].unlockableName;
        }

        internal static bool InsideShipRoomBy(Vector3 pos, float margin)
        {
            Collider c = StartOfRound.Instance?.shipInnerRoomBounds;
            // Returning true here means an unknown room never leads to a refusal.
            if (c == null) { return true; }   // the room is unknown: do not claim a reason to refuse
            Bounds b = c.bounds;
            // Example: a margin of 1 grows the box by 2 in total, 1 on each side.
            b.Expand(margin * 2f);            // Expand takes the full size, so the margin applies on each side
            return b.Contains(pos);
        }

        // no reason lets the request through; a reason refuses it
        internal static bool Decide(ulong s, PlayerControllerB p, string rpc, string why)
        {
            // A null reason lets the request through, while any reason refuses it and logs the
            // refusal.
            if (why == null) { return true; }
            RpcFirewall.Refuse(s, p, rpc, why);
            return false;
        }

        // the questions every simple check below asks
        internal static string Basic(ulong s, PlayerControllerB p, string key, int max, float window, bool needInShip)
        {
            // An unregistered sender is refused before the rate counter is touched.
            if (p == null) { return "sender is not a registered player yet"; }
            if (RpcFirewall.OverRate(s, key, max, window)) { return "rate limit " + max + " / " + window.ToString("0") + " s"; }
            if (p.isPlayerDead) { return "sender is dead"; }
            if (needInShip && !RpcFirewall.InShip(p)) { return "sender is not in the ship"; }
            return null;
        }
    }

    // [Terminal.SetTerminalInUseServerRpc(bool)]
    internal static class TerminalInUseGuard
    {
        internal static bool Prefix(Terminal __instance, bool inUse)
        {
            try
            {
                ulong s; PlayerControllerB p;
                // Remote returns false for the host's own calls, which pass without checks.
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                string why = p == null ? "sender is not a registered player yet"
                    : RpcFirewall.OverRate(s, "term-inuse", 8, 5f) ? "rate limit 8 / 5 s"
                    : !inUse ? null   // letting go needs no checks
                    : p.isPlayerDead ? "sender is dead"
                    : RpcFirewall.TerminalDist(p, __instance) > ModConfig.TerminalRange.Value
                        ? "sender is not at the terminal" : null;
                return RpcGuards.Decide(s, p, "SetTerminalInUseServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[TerminalInUseGuard] {ex}");
                return true;
            }
        }
    }

    // [Terminal.SyncTerminalValuesServerRpc()]
    internal static class TerminalValuesGuard
    {
        internal static bool Prefix()
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }
                string why = p == null ? "sender is not a registered player yet"
                    : RpcFirewall.OverRate(s, "term-values", 3, 60f) ? "rate limit 3 / 60 s (vanilla sends it once a session)" : null;
                return RpcGuards.Decide(s, p, "SyncTerminalValuesServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[TerminalValuesGuard] {ex}");
                return true;
            }
        }
    }

    // [Terminal.PlayTerminalAudioServerRpc(int)]
    internal static class TerminalAudioGuard
    {
        internal static bool Prefix(Terminal __instance, int clipIndex)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                // A missing syncedAudios array counts as zero clips, so any index is refused.
                int n = __instance.syncedAudios?.Length ?? 0;
                string why = p == null ? "sender is not a registered player yet"
                    : clipIndex < 0 || clipIndex >= n ? "no terminal sound #" + clipIndex + " (has " + n + ")"
                    : RpcFirewall.OverRate(s, "term-audio", 8, 5f) ? "rate limit 8 / 5 s"
                    : RpcFirewall.TerminalDist(p, __instance) > ModConfig.TerminalRange.Value ? "sender is not at the terminal" : null;
                return RpcGuards.Decide(s, p, "PlayTerminalAudioServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[TerminalAudioGuard] {ex}");
                return true;
            }
        }
    }

    // [RoundManager.DespawnEnemyServerRpc(NetworkObjectReference)]: clients
    // never despawn enemies
    internal static class DespawnEnemyGuard
    {
        internal static bool Prefix(NetworkObjectReference enemyNetworkObject)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                // name what was asked for, for the log
                string what; NetworkObject no;
                // The name is for the log only; the request is refused either way.
                what = RpcGuards.TryGet(enemyNetworkObject, out no) ? no.name : "unknown object";

                // More than 3 in 10 s from a registered player is reported as forged, and anything
                // less is a plain refusal.
                if (p != null && RpcFirewall.OverRate(s, "despawn-enemy", 3, 10f))
                {
                    // many at once is reported as forged, apart from a single refusal
                    RpcFirewall.Forged(s, p, "DespawnEnemyServerRpc", "mass enemy despawn (" + what + ")");
                    return false;
                }
                RpcFirewall.Refuse(s, p, "DespawnEnemyServerRpc", "clients can't despawn enemies (" + what + ")");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[DespawnEnemyGuard] {ex}");
                // Even for this always-refused RPC, an exception lets the request through.
                return true;
            }
        }
    }

    // [PlayerControllerB.DespawnHeldObjectServerRpc()]: only a used key is
    // removed this way
    internal static class DespawnHeldGuard
    {
        internal static bool Prefix(PlayerControllerB __instance)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                GrabbableObject g = __instance.currentlyHeldObjectServer;
                // An empty hand or a held key passes, and anything else held is refused.
                string why = RpcFirewall.OverRate(s, "despawn-held", 4, 10f) ? "rate limit 4 / 10 s"
                    : g != null && !(g is KeyItem) ? "tried to delete " + ItemFirewall.Name(g) + " (only a used key is removed this way)" : null;
                // Without a registered sender, the owner of the instance is named in the refusal.
                return RpcGuards.Decide(s, p ?? __instance, "DespawnHeldObjectServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[DespawnHeldGuard] {ex}");
                return true;
            }
        }
    }

    // [PlayerControllerB.DestroyItemInSlotServerRpc(int)]: only shotgun shells
    // are used up this way
    internal static class DestroySlotGuard
    {
        internal static bool Prefix(PlayerControllerB __instance, int itemSlot)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                // Slot 50 means the item-only slot; any other out-of-range slot gives null, which
                // passes.
                GrabbableObject g = itemSlot == 50 ? __instance.ItemOnlySlot
                    : __instance.ItemSlots != null && itemSlot >= 0 && itemSlot < __instance.ItemSlots.Length ? __instance.ItemSlots[itemSlot] : null;
                string why = RpcFirewall.OverRate(s, "destroy-slot", 6, 10f) ? "rate limit 6 / 10 s"
                    : g != null && !(g is GunAmmo) ? "tried to destroy " + ItemFirewall.Name(g) + " in slot " + itemSlot + " (only shotgun shells are used up this way)" : null;
                return RpcGuards.Decide(s, p ?? __instance, "DestroyItemInSlotServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[DestroySlotGuard] {ex}");
                return true;
            }
        }
    }

    // [DepositItemsDesk.CheckAllPlayersSoldItemsServerRpc()]: each client
    // confirms a sale once
    internal static class SoldItemsGuard
    {
        private static readonly System.Collections.Generic.HashSet<ulong> _thisSale = new System.Collections.Generic.HashSet<ulong>();

        internal static bool Prefix(DepositItemsDesk __instance)
        {
            try
            {
                // A counter of zero marks a new sale, so the host's own call also clears the set
                // before any remote check.
                if (__instance.clientsRecievedSellItemsRPC == 0) { _thisSale.Clear(); }
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                // HashSet.Add fails on a repeat, so a second confirmation from the same client in
                // one sale is refused.
                string why = _thisSale.Add(s) ? null : "already confirmed this sale";
                return RpcGuards.Decide(s, p, "CheckAllPlayersSoldItemsServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[SoldItemsGuard] {ex}");
                return true;
            }
        }
    }

    // [StartOfRound.SetDoorsClosedServerRpc(bool)]
    internal static class DoorsGuard
    {
        internal static bool Prefix(bool closed)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                string why = RpcGuards.Basic(s, p, "doors", 12, 5f, true);
                // Only an accepted request is logged, so a refused one never shows as a ship
                // event.
                if (why == null) { LobbyLog.Ship(closed ? "doors closed" : "doors opened", s); }
                return RpcGuards.Decide(s, p, "SetDoorsClosedServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[DoorsGuard] {ex}");
                return true;
            }
        }
    }

    // [StartOfRound.SetMagnetOnServerRpc(bool)]
    internal static class MagnetGuard
    {
        internal static bool Prefix(bool on)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                string why = RpcGuards.Basic(s, p, "magnet", 6, 5f, true);
                if (why == null) { LobbyLog.Ship(on ? "magnet on" : "magnet off", s); }
                return RpcGuards.Decide(s, p, "SetMagnetOnServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[MagnetGuard] {ex}");
                return true;
            }
        }
    }

    // [ShipLights.SetShipLightsServerRpc(bool)]
    internal static class LightsGuard
    {
        internal static bool Prefix(bool setLightsOn)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                string why = RpcGuards.Basic(s, p, "lights", 15, 5f, true);
                if (why == null) { LobbyLog.Ship(setLightsOn ? "lights on" : "lights off", s); }
                return RpcGuards.Decide(s, p, "SetShipLightsServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[LightsGuard] {ex}");
                return true;
            }
        }
    }

    // [ShipTeleporter.PressTeleportButtonServerRpc()]
    internal static class TeleporterGuard
    {
        internal static bool Prefix()
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                string why = RpcGuards.Basic(s, p, "teleporter", 4, 5f, true);
                if (why == null) { LobbyLog.Ship("teleporter", s); }
                return RpcGuards.Decide(s, p, "PressTeleportButtonServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[TeleporterGuard] {ex}");
                return true;
            }
        }
    }

    // [HUDManager.AlarmHornServerRpc()]
    internal static class AlarmGuard
    {
        internal static bool Prefix()
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                // The alarm allows 4 per 3 s, a shorter window than the other ship controls' 5 s.
                string why = RpcGuards.Basic(s, p, "alarm", 4, 3f, true);
                return RpcGuards.Decide(s, p, "AlarmHornServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[AlarmGuard] {ex}");
                return true;
            }
        }
    }
}
