/*
 * Wraps the connected-player client RPC with a Harmony prefix and postfix. The prefix stores in
 * __state whether this call is the execute pass on a listening client or host. Only then, and only
 * with the setting enabled, does the postfix mark slots from connectedPlayersAmount+1 upward as
 * player-controlled. Slot 0, server-owned slots and slots already controlled are skipped, and the
 * count of changed slots is logged.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace SimpleLobby.Features
{
    [HarmonyPatch(typeof(StartOfRound), "OnPlayerConnectedClientRpc")]
    internal static class SlotGapFixPatch
    {
        [HarmonyPrefix]
        static void Prefix(StartOfRound __instance, out bool __state)
        {
            // Any exception leaves __state false, so the postfix does nothing.
            __state = false;
            try
            {
                NetworkManager nm = __instance.NetworkManager;
                __state = nm != null && nm.IsListening && (nm.IsClient || nm.IsHost) &&
                          __instance.__rpc_exec_stage == NetworkBehaviour.__RpcExecStage.Execute;
            }
            catch { }
        }

        [HarmonyPostfix]
        static void Postfix(StartOfRound __instance, bool __state)
        {
            if (!__state) return;
            try
            {
                if (ModConfig.FixSlotGaps == null || !ModConfig.FixSlotGaps.Value) return;

                PlayerControllerB[] arr = __instance.allPlayerScripts;
                if (arr == null) return;

                int fixedCount = 0;
                // With connectedPlayersAmount 2 the scan starts at slot 3; Max keeps slot 0 out
                // even for zero or negative counts.
                int from = Math.Max(1, __instance.connectedPlayersAmount + 1);
                for (int i = from; i < arr.Length; i++)
                {
                    PlayerControllerB s = arr[i];
                    if (s == null || s.IsOwnedByServer || s.isPlayerControlled) continue;
                    s.isPlayerControlled = true;
                    fixedCount++;
                }
                if (fixedCount > 0)
                    Plugin.Logger.LogInfo(
                        $"[SlotGapFix] marked {fixedCount} player(s) in higher slots as present (gap left by someone who left).");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[SlotGapFixPatch] {ex}");
            }
        }
    }
}
