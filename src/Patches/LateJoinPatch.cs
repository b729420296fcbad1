/*
 * Patches StartOfRound around players joining a running game. Around OnPlayerConnectedClientRpc,
 * the weather prefix records every level's weather and the current level weather, and the postfix
 * writes back any value that changed, carrying the record through Harmony's __state. A second
 * postfix on the same RPC clears a leftover disconnected-mid-game mark on the assigned slot while
 * in orbit. Start, orbit and ship-leave postfixes refresh LateJoin silently, and the connect
 * postfix passes the new client to LateJoinSync and then WhitelistPerks unless JoinGuard refused
 * it.
 */
using System;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SimpleLobby.Patches
{
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerConnectedClientRpc))]
    internal static class LateJoinWeatherPatch
    {
        /// <summary>
        /// Priority.First takes the snapshot before other prefixes can touch weather. Priority.Last
        /// on the postfix restores after other postfixes have run.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static void Prefix(StartOfRound __instance, ulong clientId, out Snapshot __state)
        {
            // The out parameter must be set on every path; its default leaves Levels null, which
            // the postfix reads as nothing to restore.
            __state = default(Snapshot);
            try
            {
                // Nothing is recorded before the game has started, so connects in the lobby keep
                // the game's own behaviour.
                if (GameNetworkManager.Instance == null || !GameNetworkManager.Instance.gameHasStarted)
                {
                    return;
                }

                NetworkManager nm = NetworkManager.Singleton;
                // The local client's own connect is skipped; only other clients' joins are
                // guarded.
                if (nm != null && nm.LocalClientId == clientId)
                {
                    return;
                }

                if (__instance.levels == null)
                {
                    return;
                }

                // Indexed like levels. A null level is recorded as None, but the postfix skips
                // null levels, so that placeholder is never written.
                LevelWeatherType[] snapshot = new LevelWeatherType[__instance.levels.Length];
                for (int i = 0; i < snapshot.Length; i++)
                {
                    snapshot[i] = __instance.levels[i] != null
                        ? __instance.levels[i].currentWeather
                        : LevelWeatherType.None;
                }

                __state = new Snapshot
                {
                    Levels = snapshot,
                    Current = TimeOfDay.Instance != null
                        ? TimeOfDay.Instance.currentLevelWeather
                        : LevelWeatherType.None
                };
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[LateJoinWeatherPatch.Prefix] {ex}");
            }
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(StartOfRound __instance, Snapshot __state)
        {
            try
            {
                // Covers every early return in the prefix and a levels array that has since become
                // null.
                if (__state.Levels == null || __instance.levels == null)
                {
                    return;
                }

                bool restored = false;
                // If the levels array changed length, only indexes in both arrays are restored;
                // extra levels keep their current weather.
                int count = Math.Min(__state.Levels.Length, __instance.levels.Length);
                for (int i = 0; i < count; i++)
                {
                    if (__instance.levels[i] == null)
                    {
                        continue;
                    }

                    // If a level held one weather before the RPC and another after it, the
                    // recorded value is written back and restored is set.
                    if (__instance.levels[i].currentWeather != __state.Levels[i])
                    {
                        __instance.levels[i].currentWeather = __state.Levels[i];
                        restored = true;
                    }
                }

                if (TimeOfDay.Instance != null && TimeOfDay.Instance.currentLevelWeather != __state.Current)
                {
                    TimeOfDay.Instance.currentLevelWeather = __state.Current;
                    restored = true;
                }

                if (restored)
                {
                    Plugin.Logger.LogInfo(
                        "[LateJoin] restored weather after a mid-run join (vanilla re-rolls it on connect).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[LateJoinWeatherPatch.Postfix] {ex}");
            }
        }

        /// <summary>
        /// Because this is a struct, default(Snapshot) has null Levels, which is how the postfix
        /// tells that no snapshot was taken.
        /// </summary>
        internal struct Snapshot
        {
            internal LevelWeatherType[] Levels;
            internal LevelWeatherType Current;
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    internal static class LateJoinLandingPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            SimpleLobby.Features.LateJoin.Refresh(announce: false);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
    internal static class LateJoinOrbitPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            SimpleLobby.Features.LateJoin.Refresh(announce: false);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
    internal static class LateJoinDepartPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            SimpleLobby.Features.LateJoin.Refresh(announce: false);
        }
    }

    /// <summary>
    /// This postfix has default priority, so it runs before the weather postfix marked
    /// Priority.Last on the same RPC.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerConnectedClientRpc))]
    internal static class LateJoinSlotPatch
    {
        [HarmonyPostfix]
        static void Postfix(StartOfRound __instance, int assignedPlayerObjectId)
        {
            /*
             * A slot handed to a new player in orbit must not keep the
             * 'disconnected mid game' mark its previous occupant left behind.
             */
            try
            {
                // Acts only in the ship phase, and the bounds check turns negative or too-large
                // slot ids into a no-op.
                if (!__instance.inShipPhase
                    || __instance.allPlayerScripts == null
                    || assignedPlayerObjectId < 0
                    || assignedPlayerObjectId >= __instance.allPlayerScripts.Length)
                {
                    return;
                }

                GameNetcodeStuff.PlayerControllerB player
                    = __instance.allPlayerScripts[assignedPlayerObjectId];
                // Only a mark that is actually set is cleared and logged.
                if (player != null && player.disconnectedMidGame)
                {
                    player.disconnectedMidGame = false;
                    Plugin.Logger.LogInfo(
                        $"[LateJoin] cleared a stale 'disconnected mid game' mark on slot {assignedPlayerObjectId}.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[LateJoinSlotPatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnClientConnect))]
    internal static class LateJoinConnectPatch
    {
        [HarmonyPostfix]
        static void Postfix(ulong clientId)
        {
            // a client the join guard refused gets none of the late-join state
            if (SimpleLobby.Features.JoinGuard.WasRefused(clientId))
            {
                return;
            }

            // LateJoinSync is notified before WhitelistPerks for the same client.
            SimpleLobby.Features.LateJoinSync.OnHostClientConnected(clientId);

            SimpleLobby.Features.WhitelistPerks.OnHostClientConnected(clientId);
        }
    }

}
