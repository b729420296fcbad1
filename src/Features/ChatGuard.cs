using System;
using GameNetcodeStuff;
using HarmonyLib;

namespace SimpleLobby.Features
{
    /*
     * Other players' chat as it reaches the host: player lines
     * (AddPlayerChatMessageServerRpc) and system lines (AddTextMessageServerRpc).
     * In each guard: the firewall's checks first, then a whitelisted player's
     * command, then the scrap and info-leak guard. A line refused here is
     * never relayed, so it reaches nobody.
     */
    internal static class ChatGuard
    {
        // True while a whitelisted player's command runs: its replies are the host's own lines,
        // though they are sent from inside that player's RPC, whose sender is still the current one.
        private static bool _running;

        internal static int Install(Harmony h)
        {
            int n = 0;
            n += RpcFirewall.Guard(h, typeof(HUDManager), "AddPlayerChatMessageServerRpc", typeof(PlayerChatGuard), -1);
            n += RpcFirewall.Guard(h, typeof(HUDManager), "AddTextMessageServerRpc", typeof(SystemLineGuard), -1);
            return n;
        }

        // The remote sender of this line; false for the host's own lines. Unlike RpcFirewall.Remote
        // it does not depend on [Firewall] Enabled: the scrap guard and the whitelisted players'
        // commands work with the firewall off too.
        internal static bool Remote(out ulong s, out PlayerControllerB p)
        {
            p = null;
            if (!RpcFirewall.CurrentRemote(out s, out _) || _running) return false;
            p = LobbyGuard.FindByClientId(s);
            return true;
        }

        internal static string TooLong(string text) =>
            (text?.Length ?? 0) > ModConfig.MaxChatLength.Value
                ? "chat line of " + text.Length + " characters (MaxChatLength " + ModConfig.MaxChatLength.Value + ")" : null;

        // A whitelisted player's allowed command runs as that player, its replies broadcast; true
        // when SimpleLobby handled it, so the line is not chat. Anything else stays chat.
        internal static bool RunCommand(ulong s, PlayerControllerB p, string text)
        {
            string raw = Strip(text, ModConfig.CommandPrefix.Value) ?? Strip(text, ModConfig.AltCommandPrefix.Value);
            if (raw == null || p == null || !WhitelistPerks.IsWhitelistedClient(s, p)) return false;
            string[] parts = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts.Length == 0 ? null : CommandRouter.CanonicalVerb(parts[0].ToLowerInvariant());
            if (!CommandRouter.IsCommandAllowed(verb)) return false;

            bool handled;
            _running = true;
            ChatUtil.Invoker = p;
            ChatUtil.InvokerName = string.IsNullOrEmpty(p.playerUsername) ? LobbyGuard.ResolveName(s) : p.playerUsername;
            ChatUtil.BroadcastReplies = true;
            try
            {
                handled = CommandRouter.Route(raw);
                if (handled) LobbyLog.Cmd(verb, ChatUtil.InvokerName);
            }
            finally
            {
                _running = false;
                ChatUtil.Invoker = null;
                ChatUtil.InvokerName = null;
                ChatUtil.BroadcastReplies = false;
            }
            if (handled) Plugin.Logger.LogInfo($"[ChatGuard] {RpcFirewall.Who(s, p)} ran \"{text}\" (whitelisted).");
            return handled;
        }

        // The text after the prefix, or null when the line does not start with it (an empty prefix
        // is off).
        private static string Strip(string text, string prefix) =>
            !string.IsNullOrEmpty(prefix) && text != null && text.StartsWith(prefix, StringComparison.Ordinal)
                ? text.Substring(prefix.Length) : null;
    }

    // [HUDManager.AddPlayerChatMessageServerRpc(string, int)]
    internal static class PlayerChatGuard
    {
        internal static bool Prefix(string chatMessage, int playerId)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!ChatGuard.Remote(out s, out p)) { return true; }

                if (ModConfig.FirewallEnabled.Value)
                {
                    if (p != null && RpcFirewall.Spoofed(s, p, "AddPlayerChatMessageServerRpc", playerId)) { return false; }
                    string why = p == null ? "sender is not a registered player yet" : ChatGuard.TooLong(chatMessage);
                    if (!RpcGuards.Decide(s, p, "AddPlayerChatMessageServerRpc", why)) { return false; }
                }
                if (ChatGuard.RunCommand(s, p, chatMessage)) { return false; }
                return ScrapGuard.AllowPlayerChat(s, p, chatMessage);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[PlayerChatGuard] {ex}");
                return true;
            }
        }
    }

    // [HUDManager.AddTextMessageServerRpc(string)]
    internal static class SystemLineGuard
    {
        internal static bool Prefix(string chatMessage)
        {
            try
            {
                ulong s; PlayerControllerB p;
                if (!ChatGuard.Remote(out s, out p)) { return true; }

                // A system line names no player slot, so only its length is the firewall's concern.
                if (ModConfig.FirewallEnabled.Value
                    && !RpcGuards.Decide(s, p, "AddTextMessageServerRpc", ChatGuard.TooLong(chatMessage))) { return false; }
                return ScrapGuard.AllowSystemLine(s, p, chatMessage);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[SystemLineGuard] {ex}");
                return true;
            }
        }
    }
}
