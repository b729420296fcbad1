// Stand-in for the game's own classes (Assembly-CSharp): the players, their items and the RPCs they
// send. Plain fields and methods, with the parameter names that patches bind to; each server RPC that
// a guard or patch names has its netcode handler. No game rule beyond the flows SimpleLobby passes
// through.
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using static Unity.Netcode.NetworkBehaviour;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool sentPlayerValues;
        public bool disconnectedMidGame;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public bool isInsideFactory;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public SkinnedMeshRenderer thisPlayerModelArms;
        /// <summary>The item under the crosshair, and the tip shown for it.</summary>
        public GrabbableObject hoveringOverItem;
        public string cursorTip = "";

        /// <summary>The player dies: the game hides its body.</summary>
        public void KillPlayer()
        {
            isPlayerDead = true;
            // Marking the player dead and hiding every renderer is all this stub does; the game's
            // KillPlayer takes arguments such as the body's velocity and the cause of death,
            // spawns a body and sends the death over the network.
            foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>(true)) r.enabled = false;
        }

        public void BeginGrabObject()
        {
            // Takes the target from hoveringOverItem; the game's BeginGrabObject finds it with a
            // raycast from the player's camera and runs more checks before sending the RPC.
            GrabbableObject o = hoveringOverItem;
            if (o == null) return;
            if (!GameNetworkManager.Instance.gameHasStarted && !o.itemProperties.canBeGrabbedBeforeGameStart && StartOfRound.Instance.testRoom == null) return;
            GrabObjectServerRpc(o.NetworkObject);
        }

        public void SetHoverTipAndCurrentInteractTrigger()
        {
            GrabbableObject o = hoveringOverItem;
            if (o == null) { cursorTip = ""; return; }
            cursorTip = !GameNetworkManager.Instance.gameHasStarted && !o.itemProperties.canBeGrabbedBeforeGameStart
                ? "(Cannot hold until ship has landed)" : "Grab : [E]";
        }

        public void SendNewPlayerValuesServerRpc(ulong newPlayerSteamId)
        {
            if (ToServer(nameof(SendNewPlayerValuesServerRpc), newPlayerSteamId)) return;
            playerSteamId = newPlayerSteamId;
            playerUsername = Steamworks.SteamFriends.NameOf(newPlayerSteamId);
            sentPlayerValues = true;
            Object.FindObjectOfType<QuickMenuManager>()?.AddUserToPlayerList(playerSteamId, playerUsername, (int)playerClientId);
        }

        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            if (ToServer(nameof(GrabObjectServerRpc), grabbedObject)) return;
            // Any reference that resolves counts as a valid grab in this stub; the game's server
            // also refuses an object that is already held.
            GrabObjectClientRpc(grabbedObject.TryGet(out NetworkObject _), grabbedObject);
        }

        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (ClientRpcSent(nameof(GrabObjectClientRpc), grabValidated, grabbedObject)) return;
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject no)) return;
            GrabbableObject o = no.GetComponentInChildren<GrabbableObject>();
            o.isHeld = o.heldByPlayerOnServer = true;
            o.playerHeldBy = this;
            // Always fills slot 0 here, where the game uses the player's currently selected slot.
            currentlyHeldObjectServer = ItemSlots[0] = o;
            o.transform.SetParent(transform, false);
            o.transform.localPosition = Vector3.zero;
        }

        public void ThrowObjectServerRpc(NetworkObjectReference grabbedObject, bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, int floorYRot)
        {
            if (ToServer(nameof(ThrowObjectServerRpc), grabbedObject, droppedInElevator, droppedInShipRoom, targetFloorPosition, floorYRot)) return;
            ThrowObjectClientRpc(droppedInElevator, droppedInShipRoom, targetFloorPosition, grabbedObject, floorYRot);
        }

        public void ThrowObjectClientRpc(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, NetworkObjectReference grabbedObject, int floorYRot)
        {
            if (ClientRpcSent(nameof(ThrowObjectClientRpc), droppedInElevator, droppedInShipRoom, targetFloorPosition, grabbedObject, floorYRot)) return;
            if (!grabbedObject.TryGet(out NetworkObject no)) return;
            GrabbableObject o = no.GetComponentInChildren<GrabbableObject>();
            StartOfRound sor = StartOfRound.Instance;
            Release(o);
            o.transform.SetParent(droppedInElevator ? sor.elevatorTransform : sor.propsContainer, false);
            o.transform.localPosition = o.targetFloorPosition = targetFloorPosition;
            o.isInShipRoom = droppedInShipRoom;
        }

        public void PlaceObjectServerRpc(NetworkObjectReference grabbedObject, NetworkObjectReference parentObject, Vector3 placePositionOffset, bool matchRotationOfParent)
        {
            if (ToServer(nameof(PlaceObjectServerRpc), grabbedObject, parentObject, placePositionOffset, matchRotationOfParent)) return;
            PlaceObjectClientRpc(parentObject, placePositionOffset, matchRotationOfParent, grabbedObject);
        }

        public void PlaceObjectClientRpc(NetworkObjectReference parentObjectReference, Vector3 placePositionOffset, bool matchRotationOfParent, NetworkObjectReference grabbedObject)
        {
            if (ClientRpcSent(nameof(PlaceObjectClientRpc), parentObjectReference, placePositionOffset, matchRotationOfParent, grabbedObject)) return;
            if (!grabbedObject.TryGet(out NetworkObject no) || !parentObjectReference.TryGet(out NetworkObject parent)) return;
            GrabbableObject o = no.GetComponentInChildren<GrabbableObject>();
            Release(o);
            o.transform.SetParent(parent.transform, false);
            o.transform.localPosition = placePositionOffset;
        }

        // The item leaves its holder's hands and slots.
        internal void Release(GrabbableObject o)
        {
            PlayerControllerB holder = o.playerHeldBy != null ? o.playerHeldBy : this;
            for (int i = 0; i < holder.ItemSlots.Length; i++) if (holder.ItemSlots[i] == o) holder.ItemSlots[i] = null;
            if (holder.currentlyHeldObjectServer == o) holder.currentlyHeldObjectServer = null;
            o.isHeld = o.heldByPlayerOnServer = false;
            o.playerHeldBy = null;
        }

        public void DespawnHeldObjectServerRpc()
        {
            if (ToServer(nameof(DespawnHeldObjectServerRpc))) return;
            GrabbableObject o = currentlyHeldObjectServer;
            if (o == null) return;
            Release(o);
            o.NetworkObject.Despawn();
        }

        public void DestroyItemInSlotServerRpc(int itemSlot)
        {
            if (ToServer(nameof(DestroyItemInSlotServerRpc), itemSlot)) return;
            GrabbableObject o = itemSlot >= 0 && itemSlot < ItemSlots.Length ? ItemSlots[itemSlot] : null;
            if (o == null) return;
            Release(o);
            o.NetworkObject.Despawn();
        }

        static void __rpc_handler_2504133785(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out ulong newPlayerSteamId);
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((PlayerControllerB)target).SendNewPlayerValuesServerRpc(newPlayerSteamId);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        static void __rpc_handler_1554282707(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out NetworkObjectReference grabbedObject);
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((PlayerControllerB)target).GrabObjectServerRpc(grabbedObject);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        static void __rpc_handler_2376977494(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out NetworkObjectReference grabbedObject);
            reader.ReadValueSafe(out bool droppedInElevator);
            reader.ReadValueSafe(out bool droppedInShipRoom);
            reader.ReadValueSafe(out Vector3 targetFloorPosition);
            reader.ReadValueSafe(out int floorYRot);
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((PlayerControllerB)target).ThrowObjectServerRpc(grabbedObject, droppedInElevator, droppedInShipRoom, targetFloorPosition, floorYRot);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        static void __rpc_handler_3830452098(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out NetworkObjectReference grabbedObject);
            reader.ReadValueSafe(out NetworkObjectReference parentObject);
            reader.ReadValueSafe(out Vector3 placePositionOffset);
            reader.ReadValueSafe(out bool matchRotationOfParent);
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((PlayerControllerB)target).PlaceObjectServerRpc(grabbedObject, parentObject, placePositionOffset, matchRotationOfParent);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        static void __rpc_handler_1786952262(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((PlayerControllerB)target).DespawnHeldObjectServerRpc();
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }

        static void __rpc_handler_3656085789(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            reader.ReadValueSafe(out int itemSlot);
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((PlayerControllerB)target).DestroyItemInSlotServerRpc(itemSlot);
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }
    }
}

public class Item
{
    public string itemName = "Item";
    public int itemId;
    public bool isScrap;
    public bool canBeGrabbedBeforeGameStart;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties = new Item();
    public int scrapValue;
    public bool isHeld;
    public bool heldByPlayerOnServer;
    public bool isHeldByEnemy;
    public bool isInShipRoom;
    public bool isInFactory;
    public Vector3 targetFloorPosition;
    public GameNetcodeStuff.PlayerControllerB playerHeldBy;
}

public class KeyItem : GrabbableObject { }
public class GunAmmo : GrabbableObject { }
public class RagdollGrabbableObject : GrabbableObject { }

public class BeltBagItem : GrabbableObject
{
    public List<GrabbableObject> objectsInBag = new List<GrabbableObject>();
    public BeltBagItem insideAnotherBeltBag;

    public void TryAddObjectToBagServerRpc(NetworkObjectReference netObjectRef, int playerWhoAdded)
    {
        if (ToServer(nameof(TryAddObjectToBagServerRpc), netObjectRef, playerWhoAdded)) return;
        if (!netObjectRef.TryGet(out NetworkObject no)) { CancelAddObjectToBagClientRpc(playerWhoAdded); return; }
        GrabbableObject o = no.GetComponentInChildren<GrabbableObject>();
        objectsInBag.Add(o);
        o.transform.SetParent(transform, false);
    }

    public void CancelAddObjectToBagClientRpc(int playerWhoAdded)
    {
        if (ClientRpcSent(nameof(CancelAddObjectToBagClientRpc), playerWhoAdded)) return;
    }

    public void RemoveFromBagServerRpc(NetworkObjectReference netObjectRef, bool setInElevator, bool setInShipRoom, Vector3 targetPosition, int playerWhoRemoved, bool isInFactory)
    {
        if (ToServer(nameof(RemoveFromBagServerRpc), netObjectRef, setInElevator, setInShipRoom, targetPosition, playerWhoRemoved, isInFactory)) return;
        RemoveFromBagClientRpc(netObjectRef, setInElevator, setInShipRoom, targetPosition, playerWhoRemoved, isInFactory);
    }

    public void RemoveFromBagNonElevatorParentServerRpc(NetworkObjectReference netObjectRef, NetworkObjectReference nonElevatorParent, Vector3 targetPosition, int playerWhoRemoved)
    {
        if (ToServer(nameof(RemoveFromBagNonElevatorParentServerRpc), netObjectRef, nonElevatorParent, targetPosition, playerWhoRemoved)) return;
        if (!netObjectRef.TryGet(out NetworkObject no) || !nonElevatorParent.TryGet(out NetworkObject parent)) return;
        GrabbableObject o = no.GetComponentInChildren<GrabbableObject>();
        objectsInBag.Remove(o);
        o.transform.SetParent(parent.transform, false);
        o.transform.localPosition = targetPosition;
    }

    public void RemoveFromBagClientRpc(NetworkObjectReference netObjectRef, bool setInElevator, bool setInShipRoom, Vector3 targetPosition, int playerWhoRemoved, bool isInFactory)
    {
        if (ClientRpcSent(nameof(RemoveFromBagClientRpc), netObjectRef, setInElevator, setInShipRoom, targetPosition, playerWhoRemoved, isInFactory)) return;
        if ((int)GameNetworkManager.Instance.localPlayerController.playerClientId != playerWhoRemoved)
            RemoveFromBagLocalClient(netObjectRef, setInElevator, setInShipRoom, targetPosition, isInFactory);
    }

    public void RemoveFromBagLocalClient(NetworkObjectReference netObjectRef, bool setInElevator, bool setInShipRoom, Vector3 targetPosition, bool isInFactory)
    {
        if (!netObjectRef.TryGet(out NetworkObject no)) return;
        GrabbableObject o = no.GetComponentInChildren<GrabbableObject>();
        objectsInBag.Remove(o);
        StartOfRound sor = StartOfRound.Instance;
        o.transform.SetParent(setInElevator ? sor.elevatorTransform : sor.propsContainer, false);
        o.transform.localPosition = o.targetFloorPosition = targetPosition;
        o.isInShipRoom = setInShipRoom;
        o.isInFactory = isInFactory;
    }

    static void __rpc_handler_2988305002(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out NetworkObjectReference netObjectRef);
        reader.ReadValueSafe(out int playerWhoAdded);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((BeltBagItem)target).TryAddObjectToBagServerRpc(netObjectRef, playerWhoAdded);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_2988305003(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out NetworkObjectReference netObjectRef);
        reader.ReadValueSafe(out bool setInElevator);
        reader.ReadValueSafe(out bool setInShipRoom);
        reader.ReadValueSafe(out Vector3 targetPosition);
        reader.ReadValueSafe(out int playerWhoRemoved);
        reader.ReadValueSafe(out bool isInFactory);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((BeltBagItem)target).RemoveFromBagServerRpc(netObjectRef, setInElevator, setInShipRoom, targetPosition, playerWhoRemoved, isInFactory);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_2988305004(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out NetworkObjectReference netObjectRef);
        reader.ReadValueSafe(out NetworkObjectReference nonElevatorParent);
        reader.ReadValueSafe(out Vector3 targetPosition);
        reader.ReadValueSafe(out int playerWhoRemoved);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((BeltBagItem)target).RemoveFromBagNonElevatorParentServerRpc(netObjectRef, nonElevatorParent, targetPosition, playerWhoRemoved);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }
}

public class PlayerPhysicsRegion : MonoBehaviour
{
    public bool allowDroppingItems;
    public Transform physicsTransform;
}

public class DepositItemsDesk : NetworkBehaviour
{
    public Collider triggerCollider;
    public NetworkObject deskObjectsContainer;
    public List<GrabbableObject> itemsOnCounter = new List<GrabbableObject>();
    public int clientsRecievedSellItemsRPC;

    public void Update() { }

    public void AddObjectToDeskServerRpc(NetworkObjectReference grabbableObjectNetObject)
    {
        if (ToServer(nameof(AddObjectToDeskServerRpc), grabbableObjectNetObject)) return;
        if (!grabbableObjectNetObject.TryGet(out NetworkObject no)) return;
        GrabbableObject o = no.GetComponentInChildren<GrabbableObject>();
        GameNetworkManager.Instance.localPlayerController.Release(o);
        itemsOnCounter.Add(o);
        o.transform.SetParent(deskObjectsContainer.transform, false);
        o.transform.localPosition = Vector3.zero;
    }

    public void CheckAllPlayersSoldItemsServerRpc()
    {
        if (ToServer(nameof(CheckAllPlayersSoldItemsServerRpc))) return;
        clientsRecievedSellItemsRPC++;
    }

    static void __rpc_handler_4150038830(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        reader.ReadValueSafe(out NetworkObjectReference grabbableObjectNetObject);
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((DepositItemsDesk)target).AddObjectToDeskServerRpc(grabbableObjectNetObject);
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }

    static void __rpc_handler_3311079024(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        target.__rpc_exec_stage = __RpcExecStage.Execute;
        ((DepositItemsDesk)target).CheckAllPlayersSoldItemsServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.Send;
    }
}
