using System;
using HarmonyLib;
using SimpleLobby.Features;
using Unity.Netcode;

namespace SimpleLobby.Patches
{
    /*
     * The host's own chat line that starts with CommandPrefix is a command:
     * CommandRouter runs it, and a line it claims never reaches the chat.
     * Verbs it hands back go on as ordinary chat.
     */
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SubmitChat_performed))]
    internal static class HostChatSubmitPatch
    {
        [HarmonyPrefix]
        static bool Prefix(HUDManager __instance)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsHost || __instance.chatTextField == null) return true;
                string text = __instance.chatTextField.text;
                string prefix = ModConfig.CommandPrefix.Value;
                if (string.IsNullOrEmpty(prefix) || string.IsNullOrEmpty(text)
                    || !text.StartsWith(prefix, StringComparison.Ordinal)) return true;

                string command = text.Substring(prefix.Length);
                if (!CommandRouter.Route(command)) return true;

                // Route only claims lines whose first word is a verb it knows.
                LobbyLog.Cmd(CommandRouter.CanonicalVerb(command.Trim().Split(' ')[0].ToLowerInvariant()), "host");
                // Cleared and closed as vanilla leaves the box after sending; the check above it
                // (shorter than 50) is skipped, so a command up to HostChatLimit still runs.
                __instance.chatTextField.text = "";
                __instance.typingIndicator = false;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[HostChatSubmitPatch] {ex}");
                return true;
            }
        }
    }

    /*
     * HostChatLimit: the host's chat box takes that many characters (vanilla
     * 49), set each time the host opens it. Other players' boxes are theirs.
     */
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.EnableChat_performed))]
    internal static class HostChatLimitPatch
    {
        [HarmonyPostfix]
        static void Postfix(HUDManager __instance)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsHost || __instance.chatTextField == null) return;
                __instance.chatTextField.characterLimit = ModConfig.HostChatLimit.Value;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[HostChatLimitPatch] {ex}");
            }
        }
    }
}
