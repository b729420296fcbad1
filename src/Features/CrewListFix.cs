/*
 * Keeps the pause-menu player list matched to the round's player table. Three Harmony postfixes,
 * on GameNetworkManager's lobby-join, lobby-leave and client-disconnect handlers, each call
 * Reconcile. Reconcile compares each menu slot with the player script at the same index and either
 * re-adds the name or clears the slot. It looks up StartOfRound and QuickMenuManager again on
 * every call and keeps no state between calls, so repeated or overlapping events are harmless.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SimpleLobby.Features
{
    // the game's pause-menu player list is a fixed pool of slots that is not
    // kept in step when players leave and join; this rebuilds it from the
    // host's ground truth (StartOfRound's player list) whenever a lobby member
    // joins or leaves or a client disconnects.
    internal static class CrewListFix
    {
        /// <summary>
        /// Returns without changes when the config toggle is off or when the round or menu is
        /// missing. Any exception is logged rather than thrown back into the patched game handler.
        /// </summary>
        internal static void Reconcile()
        {
            try
            {
                if (!ModConfig.FixCrewList.Value)
                {
                    return;
                }

                StartOfRound round = StartOfRound.Instance;
                if (round?.allPlayerScripts == null || round.ClientPlayerList == null)
                {
                    return;
                }

                QuickMenuManager menu = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
                if (menu?.playerListSlots == null)
                {
                    return;
                }

                // The dictionary's values are used as slot indexes, so a slot counts as occupied
                // only when some entry maps to it.
                HashSet<int> occupied = new HashSet<int>(round.ClientPlayerList.Values);
                // Only indexes present in both arrays are visited. For example, 4 menu slots
                // against 8 player scripts checks slots 0 to 3 only.
                int count = Mathf.Min(menu.playerListSlots.Length, round.allPlayerScripts.Length);
                int restored = 0;
                int cleared = 0;

                for (int slot = 0; slot < count; slot++)
                {
                    PlayerListSlot entry = menu.playerListSlots[slot];
                    if (entry == null)
                    {
                        continue;
                    }

                    GameNetcodeStuff.PlayerControllerB ground = round.allPlayerScripts[slot];

                    // A Steam id of zero is treated as no player, so such a slot falls through to
                    // the removal branch.
                    if (occupied.Contains(slot) && ground != null && ground.playerSteamId != 0UL)
                    {
                        // A correct slot is not rewritten; it is re-added only when marked
                        // disconnected or showing another Steam id, so restored counts real
                        // changes.
                        if (!entry.isConnected || entry.playerSteamId != ground.playerSteamId)
                        {
                            menu.AddUserToPlayerList(ground.playerSteamId, ground.playerUsername, slot);
                            restored++;
                        }
                    }
                    else if (entry.isConnected
                             || (entry.slotContainer != null && entry.slotContainer.activeSelf))
                    {
                        // Either a connected flag or a still-visible container on an unowned slot
                        // is enough to clear it.
                        menu.RemoveUserFromPlayerList(slot);
                        cleared++;
                    }
                }

                // Events that change nothing leave no log line.
                if (restored + cleared > 0)
                {
                    Plugin.Logger.LogInfo(
                        $"[CrewList] tidied the pause menu list: {restored} restored, {cleared} leftover name(s) removed.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[CrewListFix.Reconcile] {ex}");
            }
        }

        /// <summary>
        /// A postfix runs after the game's own handler, so Reconcile sees the player table as that
        /// handler left it.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), "SteamMatchmaking_OnLobbyMemberJoined")]
        private static class LobbyMemberJoinedPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                CrewListFix.Reconcile();
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), "SteamMatchmaking_OnLobbyMemberLeave")]
        private static class LobbyMemberLeavePatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                CrewListFix.Reconcile();
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), "Singleton_OnClientDisconnectCallback")]
        private static class ClientDisconnectPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                CrewListFix.Reconcile();
            }
        }
    }
}
