/*
 * Lets the host change the live Steam lobby through chat commands. Apply swaps the game's mod tag
 * value for "f" and later writes back what it saved, and Status reports the tag state and whether
 * a joiner could get in. SetVisibility changes who can see the lobby, and Rename sets its name.
 * The saved tag values and the last chosen visibility are static state shared across calls, so
 * Apply(false) can only restore what an earlier Apply(true) saved. Every command answers in chat
 * and logs exceptions instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Steamworks.Data;
using SimpleLobby.Core;

namespace SimpleLobby.Features
{
    /// <summary>
    /// Host-only lobby controls: hide or restore the lobby's mod tag so it presents as vanilla, set who
    /// can see the lobby, rename it, and report its current state.
    /// </summary>
    internal static class LobbyTagFeature
    {
        // dmods = the game's own mod tag on the live lobby.
        private static readonly string[] ModTagKeys = { "dmods" };
        /// <summary>
        /// Original tag values captured by Apply(true), emptied once they are written back.
        /// </summary>
        private static readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        /// <summary>
        /// Last visibility set through SetVisibility. Status and VisibilityStatus report it, and it
        /// is never read back from Steam.
        /// </summary>
        private static string _visibility = "(unchanged)";
        internal static bool Hidden { get; private set; }

        /// <summary>
        /// Uses the given lobby when one is passed, otherwise the game's current one.
        /// </summary>
        internal static void Apply(bool hide, Lobby? lobbyOverride = default)
        {
            try
            {
                var lobby = lobbyOverride ?? GameNetworkManager.Instance?.currentLobby;
                if (!lobby.HasValue) { ChatUtil.Send("No active lobby."); return; }
                var lob = lobby.Value;

                if (hide)
                {
                    foreach (var k in ModTagKeys)
                    {
                        var cur = lob.GetData(k);
                        // A non-empty value is saved unless the tag is already hidden and saved,
                        // so hiding twice keeps the original rather than the "f" written the first
                        // time. An empty tag is not saved, so it stays "f" after a restore.
                        if (!string.IsNullOrEmpty(cur) && !(Hidden && _saved.ContainsKey(k))) _saved[k] = cur;
                        lob.SetData(k, "f");
                    }
                    Hidden = true;
                    ChatUtil.Send("Lobby now presents as vanilla.");
                }
                else
                {
                    // Restoring writes back only keys that were saved, then clears them and the
                    // Hidden flag.
                    foreach (var kv in _saved) lob.SetData(kv.Key, kv.Value);
                    _saved.Clear();
                    Hidden = false;
                    ChatUtil.Send("Lobby mod tag restored.");
                }
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[LobbyTagFeature] {ex}"); }
        }

        /// <summary>/lobby status: tag, visibility, and whether a joiner could get in right now.</summary>
        internal static void Status()
        {
            // The tag line is sent before the lobby check, so it appears even when no lobby
            // exists.
            ChatUtil.Send((Hidden ? "Lobby tag: HIDDEN (presenting as vanilla)." : "Lobby tag: visible (normal modded tag).") +
                          " Visibility: " + _visibility + ".");
            try
            {
                var lob = GameNetworkManager.Instance?.currentLobby;
                if (!lob.HasValue)
                {
                    ChatUtil.Send("⚠ No Steam lobby exists right now — nobody can join or be invited. " +
                                  "Vanilla closes it at your first landing, and it stays closed until a new lobby.");
                    Plugin.Logger.LogWarning("[LobbyStatus] currentLobby is null.");
                    return;
                }
                var l = lob.Value;
                var joinable = l.GetData("joinable");                     // "false" once the lobby is closed
                var vers = l.GetData("vers");
                var members = l.MemberCount;
                // Closed wins over full: joinable "false" with 4 members still reports refused.
                // Joinable "true" with 4 members reports full, and anything else is treated as
                // open.
                var verdict = joinable == "false" ? "joiners WILL be refused"
                            : members >= 4 ? "lobby is FULL (4)"
                            : "a joiner should get in";
                ChatUtil.Send($"Steam lobby: joinable=\"{joinable}\" · members {members}/4 · vers {vers} → {verdict}.");
                Plugin.Logger.LogInfo($"[LobbyStatus] id={l.Id} joinable=\"{joinable}\" members={members} vers=\"{vers}\" " +
                                      $"lateJoin={ModConfig.AllowLateJoin.Value} window={LateJoin.InOrbit()}");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[LobbyTagFeature.Status] {ex}"); }
        }

        /// <summary>
        /// /lobby public|friends|private — set who can see the lobby. Without a Steam lobby, the choice is
        /// still stored in the host settings.
        /// </summary>
        internal static void SetVisibility(string mode)
        {
            try
            {
                var lob = GameNetworkManager.Instance?.currentLobby;
                if (!lob.HasValue)
                {
                    // Without a lobby, a valid mode only updates the host settings and the
                    // remembered visibility. An unknown mode falls through to "No active lobby."
                    // rather than the usage text.
                    var hs = GameNetworkManager.Instance?.lobbyHostSettings;
                    if (hs != null && (mode == "public" || mode == "friends" || mode == "private"))
                    {
                        // Friends and private both map to isLobbyPublic false.
                        hs.isLobbyPublic = mode == "public";
                        _visibility = mode;
                        ChatUtil.Send(mode == "public"
                            ? "The Steam lobby is already closed (the game has started), so nobody new can join. Marked as public."
                            : "The Steam lobby is already closed (the game has started), so nobody new can join. Marked as " + (mode == "friends" ? "friends only" : "private") + ".");
                        return;
                    }
                    ChatUtil.Send("No active lobby.");
                    return;
                }
                var l = lob.Value;
                switch (mode)
                {
                    case "public":  l.SetPublic(); break;
                    case "friends": l.SetFriendsOnly(); break;
                    case "private": l.SetPrivate(); break;
                    // An unknown mode prints usage and returns before _visibility changes.
                    default: ChatUtil.Send("Usage: /lobby public | friends | private"); return;
                }
                _visibility = mode;
                // Keep the host settings in sync.
                if (GameNetworkManager.Instance.lobbyHostSettings != null)
                    GameNetworkManager.Instance.lobbyHostSettings.isLobbyPublic = mode == "public";
                var lateCtx = "";
                // The late-join hint appears only once the game has started. It says whether late
                // join is off, on inside the orbit window, or on outside it.
                if (GameNetworkManager.Instance.gameHasStarted)
                {
                    // Name the likely silent failure instead of leaving the host to infer it.
                    lateCtx = ModConfig.AllowLateJoin.Value
                        ? (LateJoin.InOrbit()
                            ? " Late join is on and we're in orbit — a friend can join now."
                            : " Late join is on, but the window only opens in orbit.")
                        : " The run has started and late join is OFF — /lobby late on to allow joins.";
                }
                ChatUtil.Send("Lobby visibility: " + mode + "." + lateCtx);
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[LobbyTagFeature.SetVisibility] {ex}"); }
        }

        internal static string VisibilityStatus => _visibility;

        // /lobby name: sets the lobby's name on Steam and the game's local copy of it.
        internal static void Rename(string newName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(newName)) { ChatUtil.Send("Usage: /lobby name <new name>"); return; }
                var lob = GameNetworkManager.Instance?.currentLobby;
                if (!lob.HasValue) { ChatUtil.Send("No active lobby."); return; }
                // The name is trimmed, then clamped to 255 UTF-8 bytes before it is sent to Steam.
                newName = ClampUtf8(newName.Trim(), 255);
                var l = lob.Value;
                // If Steam rejects the value, the game's local copy of the name is left unchanged.
                if (!l.SetData("name", newName)) { ChatUtil.Send("Steam refused that lobby name."); return; }
                GameNetworkManager.Instance.steamLobbyName = newName;
                // The 40-character note counts characters, not bytes.
                ChatUtil.Send("Lobby renamed to \"" + newName + "\" — new browsers see it immediately." +
                              (newName.Length > 40 ? " (The game's lobby list shows only the first 40 characters.)" : ""));
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[LobbyTagFeature.Rename] {ex}"); }
        }

        // Steam lobby metadata caps at 255 *bytes* — count UTF-8 bytes, and never split a surrogate pair.
        internal static string ClampUtf8(string s, int maxBytes)
        {
            // Strings already within the limit come back unchanged. Otherwise characters are
            // dropped from the end one at a time until the prefix fits. For example, 200 copies of
            // é take 400 bytes, and with a 255 limit 127 remain, using 254 bytes.
            var u8 = Encoding.UTF8;
            if (u8.GetByteCount(s) <= maxBytes) return s;
            var i = s.Length;
            while (i > 0 && u8.GetByteCount(s.Substring(0, i)) > maxBytes) i--;
            // If the cut leaves a high surrogate as the last char, it is dropped too, so the pair
            // is not split.
            if (i > 0 && char.IsHighSurrogate(s[i - 1])) i--;
            return s.Substring(0, i);
        }
    }
}
