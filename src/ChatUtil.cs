/*
 * Wraps the game HUD's chat so the mod can reply locally or to everyone. Send adds a coloured tag
 * and honours the shared BroadcastReplies flag, SendPrivate suspends that flag for one call,
 * SendRaw skips both, and SendChunked splits long text into several Send calls. A missing HUD or
 * an exception drops the message, and exceptions are logged.
 */
namespace SimpleLobby
{
    using System;
    using GameNetcodeStuff;
    using UnityEngine;

    internal static class ChatUtil
    {
        internal static bool BroadcastReplies;
        internal static string InvokerName;
        /// <summary>
        /// Help reads this: when it is non-null, Help answers with the whitelisted-command list
        /// instead of the full host help.
        /// </summary>
        internal static PlayerControllerB Invoker;

        // Reply that is always local-only, even while replies are being broadcast.
        internal static void SendPrivate(string message)
        {
            // The flag is restored in finally, so later replies keep their broadcast setting.
            var prev = BroadcastReplies;
            BroadcastReplies = false;
            try { Send(message); }
            finally { BroadcastReplies = prev; }
        }

        internal static void Send(string message, bool broadcast = false)
        {
            try
            {
                // The flag can only force broadcasting on; it never turns off an explicit
                // broadcast request.
                if (BroadcastReplies) broadcast = true;
                var hud = HUDManager.Instance;
                if (hud == null) return;
                var plain = "<color=#4fd1c5>SimpleLobby</color>: <color=#e8e86a>" + message + "</color>";
                if (broadcast) hud.AddTextMessageServerRpc(plain);
                else hud.AddChatMessage(plain, string.Empty);
            }
            catch (Exception e) { Plugin.Logger.LogError($"[ChatUtil.Send] {e}"); }
        }

        // Unformatted chat line, local unless broadcast is requested.
        internal static void SendRaw(string message, bool broadcast = false)
        {
            try
            {
                var hud = HUDManager.Instance;
                if (hud == null) return;
                if (broadcast) hud.AddTextMessageServerRpc(message);
                else hud.AddChatMessage(message, string.Empty);
            }
            catch (Exception e) { Plugin.Logger.LogError($"[ChatUtil.SendRaw] {e}"); }
        }

        // Splits a long message into chunks of at most maxLen characters, preferring '·' or ','
        // and then a space as the break point, and sends each chunk.
        internal static void SendChunked(string message, bool broadcast = false, int maxLen = 120)
        {
            if (string.IsNullOrEmpty(message)) return;
            while (message.Length > maxLen)
            {
                // Searches backward from index maxLen, and a break below maxLen/2 is rejected as
                // too short. Example with maxLen 120: a comma at 100 gives cut 100, while a comma
                // at 30 falls back to a space, then to a hard cut at 120.
                var cut = message.LastIndexOfAny(new[] { '·', ',' }, maxLen);
                if (cut < maxLen / 2)
                    cut = message.LastIndexOf(' ', maxLen);
                if (cut < maxLen / 2)
                    cut = maxLen;
                Send(message.Substring(0, cut).TrimEnd(), broadcast);
                // The separator at cut starts the remainder and is trimmed off along with leading
                // spaces.
                message = message.Substring(cut).TrimStart(' ', ',', '·');
            }
            if (message.Length > 0)
                Send(message, broadcast);
        }
    }
}
