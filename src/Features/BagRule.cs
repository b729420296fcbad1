using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleLobby.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleLobby.Features
{
internal static class BagRule
{
    internal const int Capacity = 15;
    // The two item ids kept out of belt bags regardless of scrap status.
    internal const int ManeaterBabyId = 123984;
    internal const int ExcludedId2 = 819501;
    internal const string Warning = "Your belt bag mod won't work in this lobby — vanilla belt bag rules are enforced. Further attempts will result in a ban.";

    private static List<(int id, string name)> _allow = new List<(int, string)>();
    private static string _allowRaw;
    private static float _next;

    internal static bool On { get { return ModConfig.BeltBagVanillaRule.Value; } }

    // Parsed once per change of the config string, not per RPC.
    internal static bool AllowedScrap(Item props)
    {
        if (props == null) return false;
        string raw = ModConfig.BeltBagAllowedScrap?.Value ?? "";
        // Compares the instance, not the text, so the list is rebuilt only when the config value
        // is replaced.
        if (!ReferenceEquals(raw, _allowRaw))
        {
            var list = new List<(int, string)>();
            foreach (string part in raw.Split(','))
            {
                string s = part.Trim();
                if (s.Length == 0) continue;
                int eq = s.IndexOf('=');
                string id = eq >= 0 ? s.Substring(0, eq).Trim() : s;
                string name = eq >= 0 ? s.Substring(eq + 1).Trim() : null;
                // "5=Foo, 7, Bar" gives id 5 named Foo, id 7 with any name, and any id named Bar.
                if (int.TryParse(id, out int n)) list.Add((n, string.IsNullOrEmpty(name) ? null : name));
                else list.Add((int.MinValue, string.IsNullOrEmpty(name) ? s : name)); // typo'd id: still matchable by name
            }
            _allow = list; _allowRaw = raw;
        }
        string itemName = (props.itemName ?? "").Trim();
        foreach ((int id, string want) in _allow)
            if ((id == int.MinValue || props.itemId == id)
                && (want == null || string.Equals(itemName, want, StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }

    // What, if anything, keeps `o` out of a belt bag under the vanilla rule.
    internal static string Forbidden(BeltBagItem bag, GrabbableObject o)
    {
        if (!On || o == null) return null;
        if (o == bag) return "tried to put a belt bag inside itself";
        Item props = o.itemProperties;
        // Without item properties nothing is forbidden.
        if (props == null) return null;
        if (props.isScrap && !AllowedScrap(props))
            return "tried to put scrap (" + ItemFirewall.Name(o) + ", $" + o.scrapValue + ") in a belt bag (vanilla bags refuse scrap)";
        if (props.itemId == ManeaterBabyId || props.itemId == ExcludedId2)
            return "tried to put " + ItemFirewall.Name(o) + " (item id " + props.itemId + ", excluded by vanilla) in a belt bag";
        return null;
    }

    // Every couple of seconds, drop out of each bag whatever the vanilla rule
    // forbids, and whatever is over capacity (newest first).
    internal static void Tick()
    {
        try
        {
            if (!On || !ItemFirewall.On || Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + 2f;
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || StartOfRound.Instance == null) return;

            foreach (BeltBagItem bag in UnityEngine.Object.FindObjectsOfType<BeltBagItem>())
            {
                if (bag == null || bag.NetworkObject == null || !bag.NetworkObject.IsSpawned || bag.objectsInBag == null) continue;

                List<GrabbableObject> bad = new List<GrabbableObject>();
                foreach (GrabbableObject o in bag.objectsInBag)
                    if (o != null && !(o is RagdollGrabbableObject) && Forbidden(bag, o) != null) bad.Add(o);

                // Forbidden items are already leaving, so they don't count toward capacity. With
                // 18 items, 2 of them forbidden: 18 − 2 − 15 = 1 more is dropped.
                int over = bag.objectsInBag.Count(o => o != null) - bad.Count - Capacity;
                if (over > 0)
                    bad.AddRange(bag.objectsInBag.Where(o => o != null && !bad.Contains(o) && !(o is RagdollGrabbableObject)).Reverse().Take(over));
                if (bad.Count == 0) continue;

                int dropped = 0;
                foreach (GrabbableObject o in bad)
                    if (Eject(bag, o)) dropped++;
                // No log or chat message when every eject failed.
                if (dropped == 0) continue;

                string whose = bag.playerHeldBy != null ? bag.playerHeldBy.playerUsername + "'s belt bag" : "a belt bag";
                Plugin.Logger.LogWarning(string.Format("[ItemFirewall] dropped {0} item(s) out of {1} that vanilla bags can't hold: ", dropped, whose) + string.Join(", ", bad.Select(ItemFirewall.Name)));
                ChatUtil.Send(string.Format("Dropped {0} item(s) out of {1} (belt bags don't hold those).", dropped, whose), true);
            }
        }
        catch (Exception e) { Plugin.Logger.LogError(string.Format("[BagRule.Tick] {0}", e)); }
    }

    // Takes `o` out of the bag and puts it on the floor where the outermost bag is.
    internal static bool Eject(BeltBagItem bag, GrabbableObject o)
    {
        StartOfRound sor = StartOfRound.Instance;
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        if (sor == null || local == null || o?.NetworkObject == null || !o.NetworkObject.IsSpawned) return false;

        BeltBagItem outer = bag;
        // Follows up to four levels of nesting to the outermost bag, which is the one actually
        // carried or lying somewhere.
        for (int depth = 0; depth < 4 && outer.insideAnotherBeltBag != null; depth++) outer = outer.insideAnotherBeltBag;

        Vector3 origin = outer.playerHeldBy != null ? outer.playerHeldBy.transform.position : outer.transform.position;
        // An origin far below the map falls back to the host player's position.
        if (origin.y < -300f) origin = local.transform.position;
        Vector3 floor = ItemPlacer.SnapToFloor(origin);
        bool inShip = sor.shipBounds != null && sor.shipBounds.bounds.Contains(floor);
        bool inRoom = sor.shipInnerRoomBounds != null && sor.shipInnerRoomBounds.bounds.Contains(floor);
        bool inElevator = inShip | inRoom;
        // The target is expressed in the same space as the inElevator flag sent with it.
        Vector3 target = (inElevator ? sor.elevatorTransform : sor.propsContainer).InverseTransformPoint(floor);
        bool inFactory = outer.playerHeldBy != null ? outer.playerHeldBy.isInsideFactory : outer.isInFactory;

        NetworkObjectReference reference = o.NetworkObject;
        // Applied on the host first, then broadcast to clients under the host's own player id.
        bag.RemoveFromBagLocalClient(reference, inElevator, inRoom, target, inFactory);
        RpcFirewall.ToSendStage(bag);
        bag.RemoveFromBagClientRpc(reference, inElevator, inRoom, target, (int)local.playerClientId, inFactory);
        return true;
    }
}
}
