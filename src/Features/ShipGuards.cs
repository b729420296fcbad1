/*
 * Host-side prefixes that vet ship RPCs sent by remote clients. Each guard resolves the sender
 * through RpcFirewall.Remote and lets the host's own calls straight through. It asks
 * RpcGuards.Basic for a general refusal reason, adds its own checks in order, and hands the first
 * reason to RpcGuards.Decide. Decide's answer is whether the game's RPC runs. LeverPullGuard
 * writes Pulls and LastPull and LandingGuard reads them, so a landing needs a lever pull within
 * LeverPullWindowSeconds. Any exception in a guard is logged and the RPC goes ahead.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SimpleLobby.Features
{
    /*
     * [Firewall]: the game's own server RPCs for landing, takeoff, purchases,
     * routing and furniture. Same shape as RpcGuards: a prefix on the host that
     * refuses what the remote sender could not honestly ask for.
     */
    internal static class ShipGuards
    {
        // Who pulled the lever and when (realtimeSinceStartup), and when anyone did, the host included.
        internal static readonly Dictionary<ulong, float> Pulls = new Dictionary<ulong, float>();
        /// <summary>
        /// Starts at negative infinity, so a landing before any pull always fails the window test;
        /// Reset puts it back there.
        /// </summary>
        internal static float LastPull = float.NegativeInfinity;

        /// <summary>
        /// Returns the sum of the counts from each RpcFirewall.Guard call, which goes into the
        /// plugin's load log.
        /// </summary>
        internal static int Install(Harmony h)
        {
            int n = 0;
            n += RpcFirewall.Guard(h, typeof(StartMatchLever), "PlayLeverPullEffectsServerRpc", typeof(LeverPullGuard), -1);
            n += RpcFirewall.Guard(h, typeof(StartOfRound), "StartGameServerRpc", typeof(LandingGuard), -1);
            n += RpcFirewall.Guard(h, typeof(StartOfRound), "EndGameServerRpc", typeof(TakeoffGuard), -1);
            n += RpcFirewall.Guard(h, typeof(Terminal), "BuyItemsServerRpc", typeof(BuyItemsGuard), -1);
            n += RpcFirewall.Guard(h, typeof(StartOfRound), "BuyShipUnlockableServerRpc", typeof(BuyUnlockableGuard), -1);
            n += RpcFirewall.Guard(h, typeof(StartOfRound), "ChangeLevelServerRpc", typeof(RouteGuard), -1);
            n += RpcFirewall.Guard(h, typeof(ShipBuildModeManager), "PlaceShipObjectServerRpc", typeof(PlaceFurnitureGuard), -1);
            n += RpcFirewall.Guard(h, typeof(ShipBuildModeManager), "StoreObjectServerRpc", typeof(StoreFurnitureGuard), -1);
            return n;
        }

        internal static void Reset()
        {
            Pulls.Clear();
            LastPull = float.NegativeInfinity;
        }

        /// <summary>
        /// Distance from the player to the first StartMatchLever found, searched on every call.
        /// With no lever it is float.MaxValue, so every range test fails.
        /// </summary>
        internal static float LeverDist(PlayerControllerB p)
        {
            StartMatchLever lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            return lever == null ? float.MaxValue : Vector3.Distance(p.transform.position, lever.transform.position);
        }

        // Lets the request through, logged with [Firewall] LogAllowed.
        internal static bool Allow(ulong s, PlayerControllerB p, string rpc, string what)
        {
            // Always returns true; the setting only controls whether the line is logged.
            if (ModConfig.FirewallLogAllowed.Value)
                Plugin.Logger.LogInfo($"[RpcFirewall] ALLOWED {rpc} from {RpcFirewall.Who(s, p)}: {what}");
            return true;
        }
    }

    // [StartMatchLever.PlayLeverPullEffectsServerRpc(bool)]: remembers the pull for the landing guard
    internal static class LeverPullGuard
    {
        internal static bool Prefix()
        {
            try
            {
                float now = Time.realtimeSinceStartup;
                ulong s; PlayerControllerB p;
                // The host's own pull counts for the leverless check too.
                if (!RpcFirewall.Remote(out s, out p)) { ShipGuards.LastPull = now; return true; }

                // A reason from Basic goes to Decide, whose answer is returned. A refused pull is
                // never recorded, so it cannot open the landing window.
                string why = RpcGuards.Basic(s, p, "lever", 6, 5f, false);
                if (why != null) { return RpcGuards.Decide(s, p, "PlayLeverPullEffectsServerRpc", why); }
                // Before the start, only whitelisted clients pass. Anyone else is reported through
                // RpcFirewall.Forged and the pull is dropped.
                if (!GameNetworkManager.Instance.gameHasStarted)
                {
                    // A vanilla client's lever does nothing before the game has started; only a
                    // whitelisted player running SimpleLobby (TrustedLeverPatch) can pull it then.
                    if (!WhitelistPerks.IsWhitelistedClient(s, p))
                    {
                        RpcFirewall.Forged(s, p, "PlayLeverPullEffectsServerRpc", "lever pulled before the host started the game");
                        return false;
                    }
                    Plugin.Logger.LogInfo($"[RpcFirewall] whitelisted {RpcFirewall.Who(s, p)} pulled the lever before the start: accepted.");
                }
                // The chained assignment gives the sender's entry and LastPull the same timestamp.
                ShipGuards.Pulls[s] = ShipGuards.LastPull = now;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[LeverPullGuard] {ex}");
                return true;
            }
        }
    }

    // [StartOfRound.StartGameServerRpc()]: a landing request
    internal static class LandingGuard
    {
        internal static bool Prefix()
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                string why = RpcGuards.Basic(s, p, "landing", 3, 5f, false);
                if (why != null) { return RpcGuards.Decide(s, p, "StartGameServerRpc", why); }
                // Example: with a 10 s window and the last pull at 100 s, a landing at 111 s gives
                // 11 > 10 and is refused. BanLeverlessStart chooses between RpcFirewall.Forged and
                // RpcFirewall.Refuse for this case.
                float now = Time.realtimeSinceStartup, window = ModConfig.LeverPullWindowSeconds.Value;
                if (now - ShipGuards.LastPull > window)
                {
                    why = "nobody pulled the lever in the last " + window.ToString("0") + " s";
                    if (ModConfig.BanLeverlessStart.Value) { RpcFirewall.Forged(s, p, "StartGameServerRpc", why); }
                    else { RpcFirewall.Refuse(s, p, "StartGameServerRpc", why); }
                    return false;
                }
                // A non-whitelisted player's pull before the start is refused, so the pull rule also
                // keeps them from landing before the host has started the game.
                float t;
                // The sender must have pulled within the window themselves and must stand within
                // LeverRange. For example, if someone else pulled at 100 s and the sender last
                // pulled at 80 s, a landing at 105 s gives 25 > 10 and is refused.
                why = !ShipGuards.Pulls.TryGetValue(s, out t) || now - t > window ? "sender did not pull the lever (someone else did)"
                    : ShipGuards.LeverDist(p) > ModConfig.LeverRange.Value ? "sender is not at the lever" : null;
                if (!RpcGuards.Decide(s, p, "StartGameServerRpc", why)) { return false; }
                // Reaching here before the host started the game means the sender's early pull was
                // accepted, which only a whitelisted client can do.
                if (!GameNetworkManager.Instance.gameHasStarted)
                {
                    Plugin.Logger.LogInfo($"[RpcFirewall] whitelisted {RpcFirewall.Who(s, p)} started the game before the host: accepted.");
                }
                return ShipGuards.Allow(s, p, "StartGameServerRpc", "landing");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[LandingGuard] {ex}");
                return true;
            }
        }
    }

    // [StartOfRound.EndGameServerRpc(int)]: takeoff
    internal static class TakeoffGuard
    {
        /// <summary>
        /// A takeoff must pass Basic and then RpcFirewall.Spoofed on playerClientId; a true answer
        /// from Spoofed drops the RPC without Decide. The sender must also be within LeverRange of
        /// the lever.
        /// </summary>
        internal static bool Prefix(int playerClientId)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                string why = RpcGuards.Basic(s, p, "takeoff", 3, 5f, false);
                if (why == null && RpcFirewall.Spoofed(s, p, "EndGameServerRpc", playerClientId)) { return false; }
                if (why == null && ShipGuards.LeverDist(p) > ModConfig.LeverRange.Value) { why = "sender is not at the lever"; }
                return RpcGuards.Decide(s, p, "EndGameServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[TakeoffGuard] {ex}");
                return true;
            }
        }
    }

    // [Terminal.BuyItemsServerRpc(int[], int, int)]
    internal static class BuyItemsGuard
    {
        internal static bool Prefix(Terminal __instance, int[] boughtItems)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                // A null array counts as 0 items.
                int n = boughtItems?.Length ?? 0;
                // Reasons are tried in order and the first wins: Basic, then distance to this
                // terminal, then order size. With MaxItemsPerOrder 20, an order of 25 items gives
                // "25 items in one order (max 20)".
                string why = RpcGuards.Basic(s, p, "buy-items", 10, 5f, false)
                    ?? (RpcFirewall.TerminalDist(p, __instance) > ModConfig.TerminalRange.Value ? "sender is not at the terminal"
                    : n > ModConfig.MaxItemsPerOrder.Value ? n + " items in one order (max " + ModConfig.MaxItemsPerOrder.Value + ")" : null);
                if (!RpcGuards.Decide(s, p, "BuyItemsServerRpc", why)) { return false; }
                return ShipGuards.Allow(s, p, "BuyItemsServerRpc", n + " item(s)");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[BuyItemsGuard] {ex}");
                return true;
            }
        }
    }

    // [StartOfRound.BuyShipUnlockableServerRpc(int, int)]
    internal static class BuyUnlockableGuard
    {
        /// <summary>
        /// Checks Basic and the distance to the first Terminal found in the scene; unlockableID
        /// itself only appears in the allowed log line.
        /// </summary>
        internal static bool Prefix(int unlockableID)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                string why = RpcGuards.Basic(s, p, "buy-unlockable", 5, 5f, false)
                    ?? (RpcFirewall.TerminalDist(p, UnityEngine.Object.FindObjectOfType<Terminal>()) > ModConfig.TerminalRange.Value ? "sender is not at the terminal" : null);
                if (!RpcGuards.Decide(s, p, "BuyShipUnlockableServerRpc", why)) { return false; }
                return ShipGuards.Allow(s, p, "BuyShipUnlockableServerRpc", "unlockable #" + unlockableID);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[BuyUnlockableGuard] {ex}");
                return true;
            }
        }
    }

    // [StartOfRound.ChangeLevelServerRpc(int, int)]: routing
    internal static class RouteGuard
    {
        internal static bool Prefix(StartOfRound __instance, int levelID)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                // n is 0 when levels is null, and then every levelID is refused. With 10 levels,
                // ids 0 to 9 pass and 10 is refused.
                int n = __instance.levels?.Length ?? 0;
                string why = RpcGuards.Basic(s, p, "route", 5, 5f, false)
                    ?? (RpcFirewall.TerminalDist(p, UnityEngine.Object.FindObjectOfType<Terminal>()) > ModConfig.TerminalRange.Value ? "sender is not at the terminal"
                    : levelID < 0 || levelID >= n ? "no level #" + levelID + " (has " + n + ")" : null);
                if (!RpcGuards.Decide(s, p, "ChangeLevelServerRpc", why)) { return false; }
                return ShipGuards.Allow(s, p, "ChangeLevelServerRpc", "route to " + __instance.levels[levelID].PlanetName);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[RouteGuard] {ex}");
                return true;
            }
        }
    }

    // [ShipBuildModeManager.PlaceShipObjectServerRpc(Vector3, Vector3, NetworkObjectReference, int)]
    internal static class PlaceFurnitureGuard
    {
        /// <summary>
        /// playerWhoMoved goes through RpcFirewall.Spoofed first. The placement is then refused
        /// when RpcGuards.InsideShipRoomBy rejects newPosition with the FurnitureBoundsMargin
        /// setting.
        /// </summary>
        internal static bool Prefix(Vector3 newPosition, int playerWhoMoved)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                string why = RpcGuards.Basic(s, p, "place-furniture", 10, 5f, false);
                if (why == null && RpcFirewall.Spoofed(s, p, "PlaceShipObjectServerRpc", playerWhoMoved)) { return false; }
                if (why == null && !RpcGuards.InsideShipRoomBy(newPosition, ModConfig.FurnitureBoundsMargin.Value)) { why = "placed outside the ship room at " + newPosition; }
                return RpcGuards.Decide(s, p, "PlaceShipObjectServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[PlaceFurnitureGuard] {ex}");
                return true;
            }
        }
    }

    // [ShipBuildModeManager.StoreObjectServerRpc(NetworkObjectReference, int)]
    internal static class StoreFurnitureGuard
    {
        /// <summary>
        /// UnstorableName runs only after Basic and the spoof check have passed. A non-null name
        /// becomes the refusal reason.
        /// </summary>
        internal static bool Prefix(NetworkObjectReference objectRef, int playerWhoStored)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!RpcFirewall.Remote(out s, out p)) { return true; }

                string why = RpcGuards.Basic(s, p, "store-furniture", 10, 5f, false);
                if (why == null && RpcFirewall.Spoofed(s, p, "StoreObjectServerRpc", playerWhoStored)) { return false; }
                // UnstorableName names the terminal too (RpcGuards.IsTerminal).
                string name = why == null ? RpcGuards.UnstorableName(objectRef) : null;
                if (name != null) { why = name + " can't be stored"; }
                return RpcGuards.Decide(s, p, "StoreObjectServerRpc", why);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[StoreFurnitureGuard] {ex}");
                return true;
            }
        }
    }
}
