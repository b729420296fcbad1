/*
 * Two Harmony postfixes pass a player slot to InvisibleJoinerFix.Restore. After a disconnect, this
 * happens only if the slot's player is no longer controlled. After the connect RPC, it always
 * happens, and that postfix runs last. Restore re-enables every disabled skinned mesh renderer on
 * that slot's body except the first-person arms, turns the arms off, and logs a line when it
 * showed anything.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace SimpleLobby.Features
{
    // A body left hidden in a player slot is shown again when that slot is freed or taken.
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerDC))]
    internal static class InvisibleJoinerDcPatch
    {
        [HarmonyPostfix]
        private static void Postfix(int playerObjectNumber)
        {
            StartOfRound sor = StartOfRound.Instance;
            // The slot index is checked against the player array before indexing, and an index out
            // of range does nothing.
            if (sor?.allPlayerScripts == null || playerObjectNumber < 0 ||
                playerObjectNumber >= sor.allPlayerScripts.Length) return;
            PlayerControllerB p = sor.allPlayerScripts[playerObjectNumber];
            if (p != null && !p.isPlayerControlled) InvisibleJoinerFix.Restore(playerObjectNumber, "slot freed");
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "OnPlayerConnectedClientRpc")]
    internal static class InvisibleJoinerConnectPatch
    {
        /// <summary>
        /// Priority.Last orders this postfix after the other postfixes on the same RPC.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Postfix(int assignedPlayerObjectId)
            => InvisibleJoinerFix.Restore(assignedPlayerObjectId, "slot taken");
    }

    internal static class InvisibleJoinerFix
    {
        internal static void Restore(int slot, string why)
        {
            try
            {
                // Nothing happens unless the config entry exists and is switched on.
                if (ModConfig.FixInvisibleJoiners == null || !ModConfig.FixInvisibleJoiners.Value) return;
                StartOfRound sor = StartOfRound.Instance;
                if (sor?.allPlayerScripts == null || slot < 0 || slot >= sor.allPlayerScripts.Length) return;
                PlayerControllerB p = sor.allPlayerScripts[slot];
                // Dead players' bodies are left hidden, and the local player's own body is never
                // touched.
                if (p == null || p.isPlayerDead) return;
                if (p == GameNetworkManager.Instance?.localPlayerController) return;

                int shown = 0;
                // Passing true also reaches renderers under inactive children. Only disabled
                // renderers are switched on and counted, so a fully visible body logs nothing.
                foreach (SkinnedMeshRenderer m in p.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (m == null || m == p.thisPlayerModelArms || m.enabled) continue;
                    m.enabled = true; shown++;
                }
                // The arms are turned off even when they were already off, so another player's
                // first-person arms never show on their body.
                if (p.thisPlayerModelArms != null) p.thisPlayerModelArms.enabled = false;

                if (shown > 0)
                    Plugin.Logger.LogInfo($"[LateJoin] slot {slot}: body was still hidden from a player who left while dead; " +
                        $"showed {shown} renderer(s) again ({why}).");
            }
            catch (Exception e) { Plugin.Logger.LogError($"[InvisibleJoinerFix] {e}"); }
        }
    }
}
