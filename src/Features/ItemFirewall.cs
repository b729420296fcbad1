/*
 * Installs host-side prefixes on the item RPCs through RpcFirewall.Guard, plus postfixes on the
 * StartOfRound and desk Update methods, and returns how many hooks went in. It also gives the
 * guards shared helpers: resolving a reference to an item, tests for possession and distance, and
 * the reply to a refused move. A refusal that leaves client copies out of place adds the item to a
 * pending set. The first such refusal starts one coroutine, which waits 0.3 s and then
 * rebroadcasts each item's current place through client RPCs sent by the local player's
 * controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
using SimpleLobby.Core;

namespace SimpleLobby.Features
{
    // Host-side checks on the item RPCs clients send: grab, throw, place, the desk and the belt bag.
    internal static class ItemFirewall
    {
        /// <summary>
        /// Items waiting for a resync. It is a set, so several refusals for one item before the
        /// flush send it once.
        /// </summary>
        private static readonly HashSet<GrabbableObject> _pending = new HashSet<GrabbableObject>();
        internal const string DeskWarning = "Your sell mod's teleporting won't work here: carry items to the desk, or ask the host to /sell.";
        internal const string ItemWarning = "Your item mod's moves are blocked in this lobby: only items in your hands can be dropped or placed.";

        /// <summary>
        /// Each Guard call adds its result to n, and each postfix that patches without throwing
        /// adds one. A postfix that fails is logged and left out of the count.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            int n = 0;
            n += RpcFirewall.Guard(harmony, typeof(PlayerControllerB), "GrabObjectServerRpc", typeof(GrabGuard), -1);
            n += RpcFirewall.Guard(harmony, typeof(PlayerControllerB), "ThrowObjectServerRpc",
                typeof(ThrowGuard), -1);
            n += RpcFirewall.Guard(harmony, typeof(PlayerControllerB), "PlaceObjectServerRpc",
                typeof(PlaceGuard), -1);
            n += RpcFirewall.Guard(harmony, typeof(DepositItemsDesk), "AddObjectToDeskServerRpc",
                typeof(DeskAddGuard), -1);
            n += RpcFirewall.Guard(harmony, typeof(BeltBagItem), "TryAddObjectToBagServerRpc",
                typeof(BagAddGuard), -1);
            n += RpcFirewall.Guard(harmony, typeof(BeltBagItem), "RemoveFromBagServerRpc",
                typeof(BagRemoveGuard), -1);
            n += RpcFirewall.Guard(harmony, typeof(BeltBagItem), "RemoveFromBagNonElevatorParentServerRpc",
                typeof(BagRemoveParentGuard), -1);
            try
            {
                harmony.Patch(AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.Update)),
                    postfix: new HarmonyMethod(typeof(BagRule), nameof(BagRule.Tick)));
                n++;
            }
            catch (Exception e) { Plugin.Logger.LogError("[ItemFirewall] belt bag clean-up NOT installed: " + e.Message); }
            try
            {
                harmony.Patch(AccessTools.Method(typeof(DepositItemsDesk), nameof(DepositItemsDesk.Update)),
                    postfix: new HarmonyMethod(typeof(DeskJanitor), nameof(DeskJanitor.Postfix)));
                n++;
            }
            catch (Exception e) { Plugin.Logger.LogError("[ItemFirewall] desk janitor NOT installed: " + e.Message); }
            return n;
        }

        /// <summary>
        /// Clears the desk janitor and the pending items. A flush that is already waiting still
        /// runs, over whatever has been queued since.
        /// </summary>
        internal static void Reset() { DeskJanitor.Reset(); _pending.Clear(); }

        // The master toggle is checked by the guards themselves, not at install time.
        internal static bool On => ModConfig.ItemFirewall.Value;

        /// <summary>
        /// Returns null when the reference doesn't resolve. Otherwise it returns the first
        /// GrabbableObject on that network object or its children.
        /// </summary>
        internal static GrabbableObject Item(NetworkObjectReference r)
        {
            if (!r.TryGet(out NetworkObject no) || no == null) return null;
            return no.GetComponentInChildren<GrabbableObject>();
        }

        /// <summary>
        /// Uses the item's display name, falls back to the GameObject name, and gives "?" for null.
        /// </summary>
        internal static string Name(GrabbableObject o) =>
            o == null ? "?" : (o.itemProperties == null ? o.name : o.itemProperties.itemName);

        // The server's slot list is the real one.
        internal static bool Possesses(PlayerControllerB p, GrabbableObject o)
        {
            // An item is possessed when it is held by the player, is the server's current held
            // object, is in the item-only slot, or is in any inventory slot. A null player or a
            // null item is never possession.
            if (p == null || o == null) return false;
            if (o.playerHeldBy == p || p.currentlyHeldObjectServer == o ||
                p.ItemOnlySlot == o) return true;
            if (p.ItemSlots != null) foreach (var s in p.ItemSlots) if (s == o) return true;
            return false;
        }

        /// <summary>
        /// A missing player gives float.MaxValue, so every range check against it fails.
        /// </summary>
        internal static float Dist(PlayerControllerB p, Vector3 pos) =>
            p == null ? float.MaxValue : Vector3.Distance(p.transform.position, pos);

        /// <summary>
        /// Measures horizontal distance only. For example, from (0,0,0) to (3,10,4) the result is
        /// 5.
        /// </summary>
        internal static float Flat(Vector3 a, Vector3 b) =>
            Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        /// <summary>
        /// Ragdoll bodies get three times the configured reach and forgery distance, while other
        /// items use the plain value.
        /// </summary>
        internal static float Slack(GrabbableObject o) =>
            o is RagdollGrabbableObject ? 3f : 1f;

        // Where a place-down lands: the parent's physics region when it allows dropping items,
        // else the parent itself.
        internal static Transform PlaceParent(Transform parent)
        {
            if (parent == null) return null;
            PlayerPhysicsRegion r = parent.GetComponentInChildren<PlayerPhysicsRegion>();
            if (r != null && r.allowDroppingItems && r.physicsTransform != null) return r.physicsTransform;
            return parent;
        }

        /// <summary>
        /// True for anything inside the desk's own hierarchy or under its objects container.
        /// </summary>
        internal static bool IsDeskPart(DepositItemsDesk desk, Transform t) =>
            desk != null && t != null && (t.IsChildOf(desk.transform) ||
                (desk.deskObjectsContainer != null && t.IsChildOf(desk.deskObjectsContainer.transform)));

        // A move of an item the sender isn't holding: from beyond the forged distance it is a
        // forgery; closer by it is refused with a one-time warning.
        internal static void NotHeld(ulong s, PlayerControllerB p, string rpc, GrabbableObject o)
        {
            // With ItemForgedDistance at 10, the cut-off is 10 m for a normal item and 30 m for a
            // ragdoll. At 25 m, a normal item is reported as forged, while a ragdoll is only
            // refused and warned.
            float d = Dist(p, o.transform.position);
            float forged = ModConfig.ItemForgedDistance.Value * Slack(o);
            if (d > forged)
            {
                RpcFirewall.Forged(s, p, rpc,
                    $"moved {Name(o)}, which they aren't holding, from {d:F0} m away");
                return;
            }
            RpcFirewall.Refuse(s, p, rpc, $"{Name(o)} isn't in their hands ({d:F0} m away)");
            Strikes.WarnOnce(s, p, "items", ItemFirewall.ItemWarning);
        }

        // Gives the object back at the player's feet instead of where the refused throw aimed.
        internal static void DropAtFeet(PlayerControllerB p, GrabbableObject o)
        {
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                if (p == null || o?.NetworkObject == null || sor == null) return;
                // The foot position is made local to the elevator transform when the player is in
                // it, and to the props container otherwise. This matches the elevator flag sent in
                // the RPC.
                bool elevator = p.isInElevator;
                Transform parent = elevator ? sor.elevatorTransform : sor.propsContainer;
                Vector3 at = parent.InverseTransformPoint(
                    ItemPlacer.SnapToFloor(p.transform.position));
                RpcFirewall.ToSendStage(p);
                // The throw is rebroadcast from the player's own controller to the snapped floor
                // point under them. A resync is then queued as well.
                p.ThrowObjectClientRpc(elevator, p.isInHangarShipRoom, at, o.NetworkObject, -1);
                QueueResync(o);
                Plugin.Logger.LogInfo($"[ItemFirewall] {Name(o)} dropped at {p.playerUsername}'s feet instead.");
            }
            catch (Exception e) { Plugin.Logger.LogError($"[ItemFirewall.DropAtFeet] {e}"); }
        }

        /// <summary>
        /// True while a Flush is waiting, so later refusals only add to the set.
        /// </summary>
        private static bool _flushQueued;

        // A refused move leaves the client copy of the object wherever the rejected RPC put it.
        // Coalesced: one sweep shortly after the refusals.
        internal static void QueueResync(GrabbableObject o)
        {
            if (o == null) return;
            _pending.Add(o);
            if (_flushQueued) return;
            _flushQueued = true;
            CoroutineRunner.Instance.StartCoroutine(Flush());
        }

        /// <summary>
        /// The flag is cleared before the set is copied and emptied, so an item queued during the
        /// sweep's yields starts a new flush and is not lost. The sweep yields a frame after every
        /// 15 items. A failure on one item is logged, and the rest continue.
        /// </summary>
        private static IEnumerator Flush()
        {
            yield return new WaitForSeconds(0.3f);
            _flushQueued = false;
            List<GrabbableObject> objects = _pending.ToList();
            _pending.Clear();
            int n = 0;
            foreach (GrabbableObject o in objects)
            {
                try { ResyncInPlace(o); }
                catch (Exception e) { Plugin.Logger.LogError($"[ItemFirewall.Resync] {e}"); }
                if (++n % 15 == 0) yield return null;
            }
        }

        // Sends an unheld object's current place to the clients so their copies match the server's.
        internal static void ResyncInPlace(GrabbableObject o)
        {
            // The RPCs are sent through the local player's controller, so nothing is sent without
            // one. Unspawned objects, ragdolls and anything held by a player or an enemy are
            // skipped.
            StartOfRound sor = StartOfRound.Instance;
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            NetworkObject no = o != null ? o.NetworkObject : null;
            if (sor == null || local == null || no == null || !no.IsSpawned) return;
            if (o is RagdollGrabbableObject) return;
            if (o.isHeld || o.heldByPlayerOnServer || o.playerHeldBy != null || o.isHeldByEnemy) return;

            Transform cur = o.transform.parent;
            // An item parented to the elevator is resent with its stored floor position, which is
            // local to the elevator.
            if (cur == sor.elevatorTransform)
            {
                local.ThrowObjectClientRpc(true, o.isInShipRoom, o.targetFloorPosition, no, -1);
                return;
            }
            if (cur == null || cur == sor.propsContainer)
            {
                // A root object is placed where it actually is, not at its stored floor position.
                Vector3 at = cur == null ? sor.propsContainer.InverseTransformPoint(o.transform.position) : o.targetFloorPosition;
                local.ThrowObjectClientRpc(false, false, at, no, -1);
                return;
            }
            // The nearest NetworkObject at or above the current parent is the candidate surface.
            // It counts only when PlaceParent of that object gives back exactly the current
            // parent.
            NetworkObject parentNo = cur.GetComponentInParent<NetworkObject>();
            if (parentNo != null && PlaceParent(parentNo.transform) == cur)
            {
                // Placed on a surface: resent as a vanilla place-down.
                local.PlaceObjectClientRpc(parentNo, o.transform.localPosition, false, no);
                return;
            }
            // For any other parent, the item is resent as a throw into the ship or into the props
            // container, depending on whether its world position lies inside the ship bounds. The
            // in-room flag is set only inside the inner room bounds.
            bool inShip = sor.shipBounds != null && sor.shipBounds.bounds.Contains(o.transform.position);
            Transform dest = inShip ? sor.elevatorTransform : sor.propsContainer;
            local.ThrowObjectClientRpc(inShip, inShip && sor.shipInnerRoomBounds.bounds.Contains(o.transform.position),
                dest.InverseTransformPoint(o.transform.position), no, -1);
        }
    }
}
