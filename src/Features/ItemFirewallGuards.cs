/*
 * Prefixes for the grab and throw server RPCs. Each returns true to let the vanilla handler run
 * and false to stop it, and an exception is logged and lets the handler run. Both prefixes pass
 * calls that aren't from a remote sender, or that name no resolvable item. GrabGuard refuses early
 * grabs outside the allowed cases, and grabs beyond reach, and answers the client with a failed
 * grab. ThrowGuard refuses throws of items the thrower doesn't possess and throws that would land
 * too far away, dropping the item at the thrower's feet instead.
 */
using System;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
using SimpleLobby.Core;

namespace SimpleLobby.Features
{
    /// Grab range, widened for ragdolls, and vanilla's no-grab-before-the-game-starts rule.
    internal static class GrabGuard
    {
        internal static bool Prefix(PlayerControllerB __instance, NetworkObjectReference grabbedObject)
        {
            try
            {
                // When the firewall is off, or the call isn't from a remote client, the call
                // passes through unchecked.
                if (!ItemFirewall.On || !RpcFirewall.Remote(out ulong sender, out PlayerControllerB p)) return true;
                GrabbableObject o = ItemFirewall.Item(grabbedObject);
                if (o == null) return true;
                // Before the game starts, only items that opt in with canBeGrabbedBeforeGameStart
                // may be picked up.
                if (GameNetworkManager.Instance != null && !GameNetworkManager.Instance.gameHasStarted &&
                    o.itemProperties != null && !o.itemProperties.canBeGrabbedBeforeGameStart &&
                    StartOfRound.Instance != null && StartOfRound.Instance.testRoom == null &&
                    !TournamentGate.Active)
                {
                    // Whitelisted clients may pick up early equipment only.
                    if (!WhitelistPerks.IsEarlyEquipment(o.itemProperties) ||
                        !WhitelistPerks.IsWhitelistedClient(sender, p))
                    {
                        RpcFirewall.Refuse(sender, __instance, "GrabObjectServerRpc",
                            "grabbed " + ItemFirewall.Name(o) + " before the game started (vanilla doesn't let anyone pick it up yet)");
                        RpcFirewall.ToSendStage(__instance);
                        // The false flag answers the client with a failed grab, since the vanilla
                        // handler won't run.
                        __instance.GrabObjectClientRpc(false, grabbedObject);
                        return false;
                    }
                }
                float d = ItemFirewall.Dist(__instance, o.transform.position);
                // With ItemReach at 5 m, a ragdoll can be grabbed from up to 15 m. A ragdoll 12 m
                // away passes, while a normal item 12 m away is refused. The limit itself is
                // allowed.
                float reach = ModConfig.ItemReach.Value * ItemFirewall.Slack(o);
                if (d <= reach) return true;
                RpcFirewall.Refuse(sender, __instance, "GrabObjectServerRpc",
                    $"{ItemFirewall.Name(o)} is {d:F0} m away (reach {reach:F0} m)");
                // The refused grab is answered so the client's hand isn't left waiting.
                RpcFirewall.ToSendStage(__instance);
                __instance.GrabObjectClientRpc(false, grabbedObject);
                return false;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[GrabGuard] {e}"); return true; }
        }
    }

    /// The item has to be the one the client says it is carrying, and the floor
    /// position it nominates has to be next to the thrower.
    internal static class ThrowGuard
    {
        internal static bool Prefix(PlayerControllerB __instance, NetworkObjectReference grabbedObject,
            bool droppedInElevator, Vector3 targetFloorPosition)
        {
            try
            {
                if (!ItemFirewall.On || !RpcFirewall.Remote(out ulong sender, out PlayerControllerB p)) return true;
                GrabbableObject o = ItemFirewall.Item(grabbedObject);
                if (o == null) return true;
                // An item the thrower doesn't possess goes through NotHeld, which either reports a
                // forgery or refuses with a warning. The server's copy stays put because the
                // vanilla handler is skipped.
                if (!ItemFirewall.Possesses(__instance, o))
                {
                    ItemFirewall.NotHeld(sender, __instance, "ThrowObjectServerRpc", o);
                    ItemFirewall.QueueResync(o);                 // the client COPY is parked elsewhere too
                    return false;
                }
                StartOfRound sor = StartOfRound.Instance;
                Transform parent = droppedInElevator ? sor?.elevatorTransform : sor?.propsContainer;
                // Without the chosen parent the landing point can't be measured, so the throw is
                // allowed.
                if (parent == null) return true;
                // targetFloorPosition is local to the elevator or the props container, so it is
                // converted to world space before the comparison.
                Vector3 landing = parent.TransformPoint(targetFloorPosition);
                // Only horizontal distance counts. With ItemThrowReach at 8, a landing 6 m across
                // and 20 m below passes.
                float flat = ItemFirewall.Flat(__instance.transform.position, landing);
                if (flat <= ModConfig.ItemThrowReach.Value) return true;
                RpcFirewall.Refuse(sender, __instance, "ThrowObjectServerRpc",
                    $"{ItemFirewall.Name(o)} would land {flat:F0} m away (max {ModConfig.ItemThrowReach.Value:F0} m)");
                ItemFirewall.DropAtFeet(__instance, o);
                return false;
            }
            catch (Exception e) { Plugin.Logger.LogError($"[ThrowGuard] {e}"); return true; }
        }
    }
}
