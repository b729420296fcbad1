/*
 * Harmony prefixes on both custom-message dispatchers decide whether each message is dispatched.
 * Returning false skips the original method and drops the message; returning true passes it on. A
 * named message that NetGuard allows is handled in one of three ways: a suite hash is logged as a
 * handshake and passed, a known mod hash is logged and offered to ScrapGuard, and anything else is
 * reported to LobbyGuard. If an exception is thrown, both prefixes log it and return true, so the
 * message still goes through.
 */
using System;
using HarmonyLib;
using SimpleLobby.Features;
using Unity.Netcode;

namespace SimpleLobby.Patches
{
    /*
     * Both custom-message dispatchers: every mod's named and unnamed traffic
     * passes through here. A message the net guard refuses is dropped; the
     * rest is recorded and passed on.
     */
    [HarmonyPatch(typeof(CustomMessagingManager), nameof(CustomMessagingManager.InvokeNamedMessage))]
    internal static class NamedMessageGuardPatch
    {
        [HarmonyPrefix]
        static bool Prefix(ulong sender, ulong hash, FastBufferReader reader)
        {
            try
            {
                // NetGuard sees every message first; its refusal drops the message before any hash
                // check.
                if (!NetGuard.AllowCustomMessage(sender, reader, "named message"))
                {
                    return false;
                }

                // Suite messages return here and are never reported to LobbyGuard as modded
                // traffic.
                if (LobbyGuard.IsSuiteMessage(hash))
                {
                    LobbyLog.Handshake(sender, "suite", true);
                    return true;
                }

                string known = KnownMods.Describe(hash);
                if (known != null)
                {
                    LobbyLog.Handshake(sender, known, false);
                }

                // When ScrapGuard accepts a known mod, the message passes unreported; otherwise it
                // is reported with the mod's name attached.
                if (known != null && ScrapGuard.OnKnownInfoMod(sender, hash, known))
                {
                    return true;
                }

                LobbyGuard.OnModdedTraffic(
                    sender,
                    known != null ? "named message: " + known : "named message");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[NamedMessageGuardPatch] {ex}");
            }

            // Also reached after an exception, so failed checks let the message through.
            return true;
        }
    }

    [HarmonyPatch(typeof(CustomMessagingManager), nameof(CustomMessagingManager.InvokeUnnamedMessage))]
    internal static class UnnamedMessageGuardPatch
    {
        [HarmonyPrefix]
        static bool Prefix(ulong clientId, FastBufferReader reader)
        {
            try
            {
                // no hash here, so the suite cannot be told apart from any other mod
                if (!NetGuard.AllowCustomMessage(clientId, reader, "unnamed message"))
                {
                    return false;
                }

                // Every unnamed message NetGuard allows is reported, suite traffic included.
                LobbyGuard.OnModdedTraffic(clientId, "unnamed message");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[UnnamedMessageGuardPatch] {ex}");
            }

            return true;
        }
    }
}
