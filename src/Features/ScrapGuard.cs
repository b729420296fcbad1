/*
 * Host-side chat filter that decides whether a system line or a player's chat message is shown to
 * the lobby. Both entry points first run the info-leak check, then apply pattern checks that only
 * run when the config enables them. Refused text is logged and handed to Report. Report flags the
 * sender and picks Log, Warn or Kick from config, the whitelist and repeat counts. Static tables
 * keep per-sender report keys and hit counts across calls until Reset clears them, so notices and
 * kicks happen once per sender and kind.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleLobby.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleLobby.Features
{
    internal static class ScrapGuard
    {
        /// <summary>
        /// Pairs of sender and report kind already handled; Add returning true marks the first
        /// occurrence, which gates the warning text, the one system-line notice and the single kick
        /// attempt.
        /// </summary>
        static readonly HashSet<(ulong, string)> _reported = new HashSet<(ulong, string)>();
        /// <summary>
        /// Bare-readout chat hits per sender; the second hit makes the report kick-eligible.
        /// </summary>
        static readonly Dictionary<ulong, int> _chatHits = new Dictionary<ulong, int>();
        /// <summary>
        /// Anchored at both ends, so any text before the bracket or after the period fails the
        /// match.
        /// </summary>
        static readonly Regex StartedShip = new Regex(@"^\[playerNum\d{1,3}\] started the ship\.$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Two whitespace-separated numbers and nothing else: "12 -340" matches, "12 apples" and
        /// "1234 5" do not.
        /// </summary>
        static readonly Regex BareReadout = new Regex(@"^\s*\d{1,3}\s+-?\d{1,6}\s*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Strips rich-text tags of up to 64 characters between angle brackets, so
        /// "&lt;b&gt;5&lt;/b&gt;" becomes "5"; longer bracketed spans are kept.
        /// </summary>
        static readonly Regex Tags = new Regex(@"<[^>]{0,64}>", RegexOptions.CultureInvariant);
        static readonly string[] ScrapWords = {
            "scrap", "loot", "value", "item", "worth", "inside", "outside",
            "total", "remaining", "left", "≈", "$" };

        /// <summary>
        /// Clears every per-sender table, so warnings, the system-line notice and the kick can all
        /// fire again.
        /// </summary>
        internal static void Reset()
        {
            _reported.Clear();
            _chatHits.Clear();
            _leakHits.Clear();
        }

        /// <summary>
        /// False while the config entry is still unbound, so nothing here acts before config loads.
        /// </summary>
        static bool On => ModConfig.ScrapGuardEnabled != null && ModConfig.ScrapGuardEnabled.Value;

        static bool IsWhitelisted(ulong clientId, PlayerControllerB p)
        {
            ulong sid = TrueSteamId.Best(clientId, p);
            // A resolved id of 0 is treated as unknown and is never whitelisted.
            return sid != 0 && PersistedIdList.Whitelist.Contains(sid);
        }

        internal static string Plain(string text) => Tags.Replace(text ?? "", "").Trim();

        /// <summary>
        /// True only when the tag-stripped, lowercased text has a digit and either contains a scrap
        /// word or a ratio: "total 450" and "3/10" pass, "player 2" fails.
        /// </summary>
        internal static bool LooksLikeScrapCount(string text)
        {
            string t = Plain(text).ToLowerInvariant();
            bool hasDigit = false;
            foreach (char c in t)
            {
                if (char.IsDigit(c)) { hasDigit = true; break; }
            }
            if (!hasDigit) return false;
            foreach (string w in ScrapWords)
                if (t.Contains(w)) return true;
            return Regex.IsMatch(t, @"\d+\s*/\s*\d+");
        }

        /// <summary>
        /// Accepts only the fixed vanilla shapes; null, empty or over 100 characters is rejected.
        /// </summary>
        internal static bool IsVanillaSystemLine(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length > 100) return false;
            if (StartedShip.IsMatch(text)) return true;
            // 17 is the length of the suffix, so only the name part is checked for a readout; the
            // "left" in " was left behind." therefore never trips the word list.
            if (text.EndsWith(" joined the ship.", StringComparison.Ordinal) && text.Length > 17)
                return !LooksLikeScrapCount(text.Substring(0, text.Length - 17));
            if (text.EndsWith(" was left behind.", StringComparison.Ordinal) && text.Length > 17)
                return !LooksLikeScrapCount(text.Substring(0, text.Length - 17));
            return false;
        }

        internal static bool AllowSystemLine(ulong sender, PlayerControllerB p, string text)
        {
            // The leak check runs even when this guard or its setting is off.
            if (!InfoLeakAllowed(sender, p, text)) return false;
            if (!On || !ModConfig.VanillaSystemLinesOnly.Value) return true;
            if (IsVanillaSystemLine(text)) return true;

            string who = (p != null && !string.IsNullOrEmpty(p.playerUsername)) ? p.playerUsername : LobbyGuard.ResolveName(sender);
            string shown = Short(Plain(text));
            bool readout = LooksLikeScrapCount(text);
            bool trusted = IsWhitelisted(sender, p);

            // A whitelisted sender may post non-readout lines; readouts are refused even for them,
            // and trust only softens the action.
            if (!readout && trusted) return true;

            Plugin.Logger.LogWarning(
                $"[ScrapGuard] REFUSED system line from {RpcFirewall.Who(sender, p)}: \"{Plain(text)}\"");
            if (readout)
                Report(sender, p, who, "scrap readout",
                    $"{who}'s game tried to post a scrap count to the lobby: \"{shown}\" (blocked).", trusted);
            else if (_reported.Add((sender, "sysline")))
            {
                ChatUtil.SendPrivate($"Blocked a system chat line from {who}: \"{shown}\".");
                LobbyGuard.OnModdedTraffic(sender, "system chat line");
            }
            return false;
        }

        internal static bool AllowPlayerChat(ulong sender, PlayerControllerB p, string text)
        {
            // Empty text is allowed before any check, including the leak check.
            if (string.IsNullOrEmpty(text)) return true;
            if (!InfoLeakAllowed(sender, p, text)) return false;
            if (!On || !ModConfig.BlockScrapReadoutChat.Value) return true;
            if (!BareReadout.IsMatch(text)) return true;

            string who = (p != null && !string.IsNullOrEmpty(p.playerUsername)) ? p.playerUsername : LobbyGuard.ResolveName(sender);
            bool trusted = IsWhitelisted(sender, p);
            _chatHits[sender] = _chatHits.TryGetValue(sender, out int n) ? n + 1 : 1;
            Plugin.Logger.LogWarning(
                $"[ScrapGuard] held back chat \"{text}\" from {RpcFirewall.Who(sender, p)} " +
                $"(looks like AutoTerminalScanClassic's scrap readout, hit {_chatHits[sender]}).");
            // The first hit only warns; the second and later hits may kick.
            bool repeated = _chatHits[sender] >= 2;
            Report(sender, p, who, repeated ? "scrap readout (repeated)" : "scrap readout",
                $"{who} posted what looks like a scrap readout (\"{text.Trim()}\"): not shown to the lobby.",
                trusted, mayKick: repeated);
            return false;
        }

        static readonly Dictionary<ulong, int> _leakHits = new Dictionary<ulong, int>();

        /// <summary>
        /// Allows everything when not host or when the sender is the host itself; any exception
        /// also allows the message, so a guard error never drops chat.
        /// </summary>
        static bool InfoLeakAllowed(ulong sender, PlayerControllerB p, string text)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsHost || sender == nm.LocalClientId) return true;
                var v = InfoLeakGuard.Check(sender, p, text);
                if (v == null) return true;
                string who = (p != null && !string.IsNullOrEmpty(p.playerUsername)) ? p.playerUsername : LobbyGuard.ResolveName(sender);
                _leakHits[sender] = _leakHits.TryGetValue(sender, out int n) ? n + 1 : 1;
                Plugin.Logger.LogWarning(
                    $"[ScrapGuard] info leak ({v}) from {RpcFirewall.Who(sender, p)}, hit {_leakHits[sender]}: \"{Short(Plain(text))}\"");
                bool repeated = _leakHits[sender] >= 2;
                Report(sender, p, who, "info leak: " + v.Kind,
                    $"{who}'s chat carried info a vanilla player can't get ({v.Why}): not shown to the lobby.",
                    trusted: IsWhitelisted(sender, p), mayKick: repeated);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[ScrapGuard.InfoLeakAllowed] {ex}");
                return true;
            }
        }

        /// <summary>
        /// Returns false when the guard is off or the hash is not a known info mod, and true
        /// otherwise; it reports only when hosting and the sender is remote.
        /// </summary>
        internal static bool OnKnownInfoMod(ulong sender, ulong hash, string described)
        {
            if (!On || !KnownMods.TryGet(hash, out var m) || !m.InfoMod) return false;
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsHost || sender == nm.LocalClientId) return true;
            var p = LobbyGuard.FindByClientId(sender);
            string who = LobbyGuard.ResolveName(sender);
            Report(sender, p, who, m.Mod,
                $"{who} runs {described}. It gets nothing from this host, so it stays off here.",
                IsWhitelisted(sender, p), mayKick: true);
            return true;
        }

        /// <summary>
        /// Mode resolution, for example: ScrapGuardMode Warn with GuardMode Kick becomes Kick, then
        /// whitelisted or non-kickable cases drop Kick back to Warn.
        /// </summary>
        static void Report(ulong sender, PlayerControllerB p, string name, string kind, string line, bool trusted,
            bool mayKick = true)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsHost || sender == nm.LocalClientId) return;
            LobbyGuard.Flag(sender);

            // Computed before the switch so Warn posts only on the first report of this kind from
            // this sender.
            bool first = _reported.Add((sender, kind));
            var mode = ModConfig.ScrapGuardMode.Value;
            if (ModConfig.GuardMode.Value == GuardEnforcement.Kick && mode == ScrapGuardAction.Warn)
                mode = ScrapGuardAction.Kick;
            if (trusted && mode == ScrapGuardAction.Kick) mode = ScrapGuardAction.Warn;
            if (mode == ScrapGuardAction.Kick && !mayKick) mode = ScrapGuardAction.Warn;

            Plugin.Logger.LogWarning(
                $"[ScrapGuard] {kind}: {RpcFirewall.Who(sender, p)} -> {mode}{(trusted ? " (whitelisted)" : "")}");
            LobbyLog.Guard("scrap", kind, mode.ToString(), sender, p);

            switch (mode)
            {
                case ScrapGuardAction.Log: break;
                case ScrapGuardAction.Warn:
                    if (first)
                        ChatUtil.SendPrivate("⚠ " + line + (trusted ? " (whitelisted)" : $" /kick {name} to remove them."));
                    break;
                case ScrapGuardAction.Kick:
                    // The "kick" key is shared by all kinds, so only one kick is attempted per
                    // sender, and the notice is sent only if the kick succeeds.
                    if (_reported.Add((sender, "kick")) && LobbyGuard.Kick(sender, null))
                        ChatUtil.SendPrivate("⚠ " + line + " Kicked (scrap guard: kick).");
                    break;
            }
        }

        /// <summary>
        /// 57 characters plus "..." keeps the result at 60.
        /// </summary>
        static string Short(string s) => s.Length > 60 ? s.Substring(0, 57) + "..." : s;
    }
}
