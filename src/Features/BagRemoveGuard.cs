using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleLobby.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleLobby.Features
{
// One predicate for both remove-from-bag RPCs.
internal static class BagRemove
{
    // null = ok to hand over, otherwise the refusal reason.
    internal static string Check(BeltBagItem bag, PlayerControllerB p, int playerWhoRemoved)
    {
        // The order is sender unknown, then claimed id mismatch, then distance. The first failure
        // is the reason returned.
        if (p == null) return "sender is not a registered player yet";
        if (playerWhoRemoved != (int)p.playerClientId) return "claimed player #" + playerWhoRemoved;
        if (ItemFirewall.Dist(p, bag.transform.position) > ModConfig.ItemReach.Value) return "the bag isn't with them";
        return null;
    }
}

internal static class BagRemoveGuard
{
    internal static bool Prefix(BeltBagItem __instance, bool setInElevator, Vector3 targetPosition, int playerWhoRemoved)
    {
        try
        {
            ulong from; PlayerControllerB sender;
            if (!ItemFirewall.On || !RpcFirewall.Remote(out from, out sender)) return true;
            StartOfRound sor = StartOfRound.Instance;
            // targetPosition is local to the elevator when setInElevator is set, otherwise local
            // to the props container.
            Transform space = setInElevator ? (sor != null ? sor.elevatorTransform : null) : (sor != null ? sor.propsContainer : null);
            // How far the item itself lands from the bag, in the room it was put down in.
            float landing = space != null ? ItemFirewall.Flat(__instance.transform.position, space.TransformPoint(targetPosition)) : 0f;
            // The landing distance is only tested once the shared check has passed.
            string why = BagRemove.Check(__instance, sender, playerWhoRemoved) ?? (landing > ModConfig.ItemThrowReach.Value ? string.Format("item would land {0:F0} m from the bag", landing) : null);
            if (why == null) return true;
            RpcFirewall.Refuse(from, sender, "RemoveFromBagServerRpc", why);
            return false;
        }
        catch (Exception e) { Plugin.Logger.LogError(string.Format("[BagRemoveGuard] {0}", e)); return true; }
    }
}

// The other exit: removing onto a non-elevator parent, which must not be the sell desk.
internal static class BagRemoveParentGuard
{
    internal static bool Prefix(BeltBagItem __instance, NetworkObjectReference nonElevatorParent, int playerWhoRemoved)
    {
        try
        {
            ulong from; PlayerControllerB sender;
            if (!ItemFirewall.On || !RpcFirewall.Remote(out from, out sender)) return true;
            string why = BagRemove.Check(__instance, sender, playerWhoRemoved);
            NetworkObject dest;
            // Only a parent that resolves and belongs to the desk is refused. Any other parent
            // goes through.
            if (why == null && nonElevatorParent.TryGet(out dest) && dest != null
                && ItemFirewall.IsDeskPart(UnityEngine.Object.FindObjectOfType<DepositItemsDesk>(), dest.transform))
                why = "tried to drop an item out of the bag onto the sell desk";
            if (why == null) return true;
            RpcFirewall.Refuse(from, sender, "RemoveFromBagNonElevatorParentServerRpc", why);
            return false;
        }
        catch (Exception e) { Plugin.Logger.LogError(string.Format("[BagRemoveParentGuard] {0}", e)); return true; }
    }
}
}
