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
// ------------------------------------------------------------------------
//  PlaceObjectServerRpc from a remote client: the item has to be in the
//  player's hands, a place onto the sell desk has to be one the desk itself
//  accepted, and the destination has to be within place reach.
// ------------------------------------------------------------------------
internal static class PlaceGuard
{
    /// <summary>
    /// Harmony prefix: returning false skips the game's RPC body on the host, and returning true
    /// lets it run unchanged.
    /// </summary>
    internal static bool Prefix(PlayerControllerB __instance, NetworkObjectReference grabbedObject,
        NetworkObjectReference parentObject, Vector3 placePositionOffset)
    {
        // Any exception lets the original RPC run, so an error in these checks never stops normal
        // play.
        try
        {
            ulong from; PlayerControllerB sender;
            // A disabled firewall or a host-originated call passes straight through, so only
            // remote senders are checked.
            if (!ItemFirewall.On || !RpcFirewall.Remote(out from, out sender)) return true;

            GrabbableObject item = ItemFirewall.Item(grabbedObject);
            // A reference that doesn't resolve to an item is left to the game's own handling.
            if (item == null) return true;

            if (!ItemFirewall.Possesses(__instance, item))
            {
                ItemFirewall.NotHeld(from, __instance, "PlaceObjectServerRpc", item);
                // The sender's client may already show the item as placed, so its state is queued
                // to be sent again.
                ItemFirewall.QueueResync(item);
                return false;
            }

            NetworkObject parent;
            // A place with no resolvable parent has nothing more to check here.
            if (!parentObject.TryGet(out parent) || parent == null) return true;

            string reason = null;
            DepositItemsDesk d = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            if (ItemFirewall.IsDeskPart(d, parent.transform))
            {
                // Only the counter itself may receive an item, and only one
                // the desk has already registered.
                if (parent != d.deskObjectsContainer)
                    reason = "tried to put " + ItemFirewall.Name(item) + " on a part of the desk that isn't the counter";
                else if (d.itemsOnCounter == null || !d.itemsOnCounter.Contains(item))
                    reason = "put " + ItemFirewall.Name(item) + " on the counter, but the desk never accepted it";
            }

            // Whatever it's being parented onto must be within the sender's reach.
            if (reason == null)
            {
                // The offset is local to this transform, so TransformPoint turns it into world
                // space before measuring. With an unrotated, unscaled parent at (10,0,0), an
                // offset of (0,0,2) gives (10,0,2).
                Transform where = ItemFirewall.PlaceParent(parent.transform);
                Vector3 world = where.TransformPoint(placePositionOffset);
                float dist = ItemFirewall.Dist(__instance, world);
                if (dist > ModConfig.ItemPlaceReach.Value)
                    reason = string.Format("tried to place {0} {1:F0} m away (max {2:F0} m)",
                        ItemFirewall.Name(item), dist, ModConfig.ItemPlaceReach.Value);
            }
            if (reason == null) return true;

            RpcFirewall.Refuse(from, __instance, "PlaceObjectServerRpc", reason);
            // The refused place would leave the item nowhere: put it back at
            // the holder's feet.
            ItemFirewall.DropAtFeet(__instance, item);
            // Returning false after the drop keeps the game from running the refused place.
            return false;
        }
        catch (Exception e) { Plugin.Logger.LogError(string.Format("[PlaceGuard] {0}", e)); return true; }
    }
}

// AddObjectToDeskServerRpc from a remote client: the item has to be in the
// sender's hands and the sender near the desk.
internal static class DeskAddGuard
{
    internal static bool Prefix(DepositItemsDesk __instance, NetworkObjectReference grabbableObjectNetObject)
    {
        try
        {
            ulong from; PlayerControllerB sender;
            if (!ItemFirewall.On || !RpcFirewall.Remote(out from, out sender)) return true;

            GrabbableObject item = ItemFirewall.Item(grabbableObjectNetObject);
            // The centre of the trigger collider is used when there is one, otherwise the desk's
            // own origin.
            Vector3 deskPos = __instance.triggerCollider != null ? __instance.triggerCollider.bounds.center : __instance.transform.position;
            // The check is on the resolved sender rather than __instance, and an unregistered
            // sender is refused outright.
            if (sender == null)
            {
                RpcFirewall.Refuse(from, null, "AddObjectToDeskServerRpc", "sender is not a registered player yet");
                return false;
            }
            if (item == null)
            {
                RpcFirewall.Refuse(from, sender, "AddObjectToDeskServerRpc", "not an item");
                return false;
            }

            // This is measured before the checks so that both refusal paths can pass the item's
            // distance from the desk to the blocked-beam handler.
            float itemDist = Vector3.Distance(item.transform.position, deskPos);
            if (!ItemFirewall.Possesses(sender, item))
            {
                // WarnOnce is keyed on "desk", so repeated attempts share one warning.
                Strikes.WarnOnce(from, sender, "desk", ItemFirewall.DeskWarning);
                ItemFirewall.NotHeld(from, sender, "AddObjectToDeskServerRpc", item);
                LobbyGuard.OnDeskBeamBlocked(item, itemDist, from);
                return false;
            }

            float dist = ItemFirewall.Dist(sender, deskPos);
            if (dist > ModConfig.DeskGuardRange.Value)
            {
                RpcFirewall.Refuse(from, sender, "AddObjectToDeskServerRpc",
                    string.Format("sender is {0:F0} m from the desk (max {1:F0} m)", dist, ModConfig.DeskGuardRange.Value));
                Strikes.WarnOnce(from, sender, "desk", ItemFirewall.DeskWarning);
                LobbyGuard.OnDeskBeamBlocked(item, itemDist, from);
                return false;
            }
            return true;
        }
        catch (Exception e) { Plugin.Logger.LogError(string.Format("[DeskAddGuard] {0}", e)); return true; }
    }
}

// Postfix on the DepositItemsDesk: items that sit on the desk, neither held
// nor registered on the counter, for a few seconds are put back on the ship.
internal static class DeskJanitor
{
    /// <summary>
    /// This is the earliest time of the next scan. It throttles this per-frame postfix to one scan
    /// every 3 s.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Maps a NetworkObjectId to the realtime at which the item was first seen loose on the desk.
    /// </summary>
    private static readonly Dictionary<ulong, float> _seen = new Dictionary<ulong, float>();

    internal static void Reset()
    {
        _seen.Clear();
    }

    internal static void Postfix(DepositItemsDesk __instance)
    {
        try
        {
            if (!ModConfig.DeskJanitor.Value || Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + 3f;
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer) return;

            // A set, so items found under both the desk and its container are counted once.
            HashSet<GrabbableObject> items = new HashSet<GrabbableObject>(__instance.GetComponentsInChildren<GrabbableObject>());
            if (__instance.deskObjectsContainer != null)
                items.UnionWith(__instance.deskObjectsContainer.GetComponentsInChildren<GrabbableObject>());

            float now = Time.realtimeSinceStartup;
            List<GrabbableObject> suspects = new List<GrabbableObject>();
            HashSet<ulong> live = new HashSet<ulong>();
            foreach (GrabbableObject o in items)
            {
                // Held items, ragdolls and unspawned objects are never candidates.
                if (o == null || o.NetworkObject == null || !o.NetworkObject.IsSpawned || o.isHeld || o.heldByPlayerOnServer || o is RagdollGrabbableObject) continue;
                if (__instance.itemsOnCounter != null && __instance.itemsOnCounter.Contains(o)) continue;

                ulong id = o.NetworkObject.NetworkObjectId;
                live.Add(id);
                float first;
                if (!_seen.TryGetValue(id, out first)) { _seen[id] = first = now; }
                // An item must stay 2.5 s. With scans 3 s apart, it is returned on the second scan
                // that finds it.
                if (now - first >= 2.5f) suspects.Add(o);
            }
            // Ids no longer found loose on the desk are forgotten, so an item that comes back
            // restarts its timer.
            foreach (ulong gone in _seen.Keys.Where(k => !live.Contains(k)).ToList()) _seen.Remove(gone);
            if (suspects.Count == 0) return;
            // Cleared before the return, so a later reappearance starts a fresh timer.
            foreach (GrabbableObject o in suspects) _seen.Remove(o.NetworkObject.NetworkObjectId);

            int n = ItemPlacer.ReturnToShip(suspects);
            // Only scrap counts toward the reported value.
            int value = suspects.Where(o => o.itemProperties != null && o.itemProperties.isScrap).Sum(o => o.scrapValue);
            Plugin.Logger.LogWarning(string.Format("[ItemFirewall] desk janitor: {0} unregistered item(s) on the sell desk put back on the ship (${1}): ", n, value) + string.Join(", ", suspects.Select(ItemFirewall.Name)));
            ChatUtil.Send(string.Format("Put {0} stuck item(s) from the sell desk back on the ship", n) + (value > 0 ? string.Format(" (${0}).", value) : "."), true);
        }
        catch (Exception e) { Plugin.Logger.LogError(string.Format("[DeskJanitor] {0}", e)); }
    }
}
}
