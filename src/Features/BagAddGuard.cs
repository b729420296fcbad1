using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleLobby.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleLobby.Features
{
internal static class BagAddGuard
{
    internal static bool Prefix(BeltBagItem __instance, NetworkObjectReference netObjectRef, int playerWhoAdded)
    {
        try
        {
            ulong from; PlayerControllerB sender;
            if (!ItemFirewall.On || !RpcFirewall.Remote(out from, out sender)) return true;

            GrabbableObject o = ItemFirewall.Item(netObjectRef);
            // The vanilla rule needs a known sender. A rule hit takes precedence over every other
            // reason and is handled as a strike, not a plain refusal.
            string rule = sender != null ? BagRule.Forbidden(__instance, o) : null;
            float reach = ModConfig.ItemReach.Value;
            // The first matching reason wins, in order: unregistered sender, impersonated player,
            // item distance, bag distance, bag not in hand, bag full.
            string lie = rule != null ? null
                : sender == null ? "sender is not a registered player yet"
                : playerWhoAdded != (int)sender.playerClientId ? "claimed player #" + playerWhoAdded
                : o != null && ItemFirewall.Dist(sender, o.transform.position) > reach * ItemFirewall.Slack(o) ? string.Format("{0} is {1:F0} m away", ItemFirewall.Name(o), ItemFirewall.Dist(sender, o.transform.position))
                : ItemFirewall.Dist(sender, __instance.transform.position) > reach ? "the bag isn't with them"
                // Under the vanilla rule the bag has to be in the sender's hands.
                : BagRule.On && __instance.playerHeldBy != sender ? "the bag isn't in their hands"
                : BagRule.On && __instance.objectsInBag != null && __instance.objectsInBag.Count >= BagRule.Capacity ? "the bag is full (" + __instance.objectsInBag.Count + ")"
                : null;
            if (rule == null && lie == null) return true;

            if (rule != null)
                Strikes.Offense(from, sender, "beltbag", "TryAddObjectToBagServerRpc", rule, BagRule.Warning, ModConfig.BeltBagStrikes.Value);
            else
                RpcFirewall.Refuse(from, sender, "TryAddObjectToBagServerRpc", lie);
            // Tell the client the add was cancelled so its bag isn't left waiting.
            if (sender != null) { RpcFirewall.ToSendStage(__instance); __instance.CancelAddObjectToBagClientRpc((int)sender.playerClientId); }
            // Only items that nobody holds are resynced.
            if (o != null && !o.isHeld && !o.heldByPlayerOnServer) ItemFirewall.QueueResync(o);
            return false;
        }
        catch (Exception e) { Plugin.Logger.LogError(string.Format("[BagAddGuard] {0}", e)); return true; }
    }
}
}
