using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace SimpleLobby.Features
{
    // Puts items down for everyone.
    internal static class ItemPlacer
    {
        // The floor under a point, or the point itself when there is none within 80 m.
        internal static Vector3 SnapToFloor(Vector3 at)
        {
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            return Physics.Raycast(at + new Vector3(0f, 0.5f, 0f), Vector3.down, out RaycastHit hit, 80f, mask) ? hit.point : at;
        }

        // Drops each item on the ship's floor, sent to every client as the host's own drop.
        internal static int ReturnToShip(IEnumerable<GrabbableObject> items)
        {
            StartOfRound sor = StartOfRound.Instance;
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            if (sor == null || local == null) return 0;
            Vector3 floor = sor.elevatorTransform.InverseTransformPoint(SnapToFloor(sor.elevatorTransform.position + new Vector3(0f, 2f, 0f)));
            int n = 0;
            foreach (GrabbableObject o in items)
            {
                if (o == null || o.NetworkObject == null || !o.NetworkObject.IsSpawned) continue;
                local.ThrowObjectClientRpc(true, true, floor, o.NetworkObject, -1);
                n++;
            }
            return n;
        }
    }
}
