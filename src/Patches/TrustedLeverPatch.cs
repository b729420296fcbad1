using System;
using HarmonyLib;

namespace SimpleLobby.Patches
{
    /*
     * Hands every start-lever update to the whitelist perks, which decide
     * whether a trusted player may pull the lever.
     */
    [HarmonyPatch(typeof(StartMatchLever), "Update")]
    internal static class TrustedLeverPatch
    {
        /// <summary>
        /// Runs on every frame's lever Update, so whatever WhitelistPerks.LeverUpdate does is
        /// repeated each frame.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(StartMatchLever __instance)
        {
            try
            {
                // An exception is logged and swallowed, so the lever keeps working as the game
                // intends.
                SimpleLobby.Features.WhitelistPerks.LeverUpdate(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[TrustedLeverPatch] {ex}");
            }
        }
    }

    /*
     * Lets the whitelist perks prepare the lever before the game is started
     * from it.
     */
    [HarmonyPatch(typeof(StartMatchLever), "StartGame")]
    internal static class TrustedLeverStartPatch
    {
        /// <summary>
        /// As a prefix, this runs before the game's own StartGame logic reads the lever.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(StartMatchLever __instance)
        {
            try
            {
                SimpleLobby.Features.WhitelistPerks.BeforeClientStartGame(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[TrustedLeverStartPatch] {ex}");
            }
        }
    }
}
