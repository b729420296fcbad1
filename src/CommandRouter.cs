/*
 * Parses a chat command line, maps aliases to one canonical verb and runs the lobby, player, guard
 * and help commands. Route returns true when it consumed the line. It returns false for blank
 * text, unknown verbs, and canonical verbs that are not lobby verbs, such as sell or time, so
 * those are not handled here. While the tournament gate is active, every verb except help is
 * refused. IsSenderTheHost and IsCommandAllowed are separate checks built on the same verb table
 * and the comma-separated whitelist setting; Route itself does not call them.
 */
namespace SimpleLobby
{
    using System;
    using System.Linq;
    using GameNetcodeStuff;
    using Unity.Netcode;
    using SimpleLobby.Commands;
    using SimpleLobby.Core;
    using SimpleLobby.Features;

    internal static class CommandRouter
    {
        /// <summary>
        /// Returns false when there is no network manager or this instance is not the host. On the
        /// host, a negative id counts as the host. Otherwise the id may match either the local
        /// player's playerClientId or actualClientId. Any exception also yields false.
        /// </summary>
        internal static bool IsSenderTheHost(int playerId)
        {
            try
            {
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsHost) return false;
                if (playerId < 0)
                {
                    // Local chat path on the host: allow.
                    Plugin.Logger.LogWarning($"[CommandRouter] playerId={playerId} on host — allowing (local chat path).");
                    return true;
                }
                var local = GameNetworkManager.Instance?.localPlayerController;
                if (local == null) return false;
                return playerId == (int)local.playerClientId || playerId == (int)local.actualClientId;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[CommandRouter.IsSenderTheHost] {e}");
                return false;
            }
        }

        // "sell" and its aliases count as one command for the whitelist.
        internal static string CanonicalVerb(string cmd)
        {
            // Returns null for anything not listed, which Route treats as not its command.
            switch (cmd)
            {
                case "sell": case "s": return "sell";
                case "stock": case "st": return "stock";
                case "merge": case "m": return "merge";
                case "gear": case "g": return "gear";
                case "equipment": case "e": return "equipment";
                case "organize": case "o": return "organize";
                case "time": case "t": return "time";
                case "ot": case "overtime": return "overtime";
                case "briefing": case "b": return "briefing";
                case "lobby": case "l": return "lobby";
                case "scrap": return "scrap";
                case "players": return "players";
                case "kick": return "kick";
                case "guard": return "guard";
                case "whitelist": return "whitelist";
                case "ban": return "ban";
                case "unban": return "unban";
                case "bans": return "bans";
                case "return": return "return";
                case "buy": return "buy";
                case "cr": case "credits": return "credits";
                case "help": return "help";
                default: return null;
            }
        }

        /// <summary>
        /// Only these canonical verbs are executed by Route; help is handled separately.
        /// </summary>
        internal static bool IsLobbyVerb(string canonical)
        {
            switch (canonical)
            {
                case "lobby":
                case "guard":
                case "unban":
                case "players":
                case "kick":
                case "bans":
                case "whitelist":
                case "ban":
                    return true;
                default:
                    return false;
            }
        }

        internal static bool IsCommandAllowed(string canonical)
        {
            if (canonical == "help") return true;
            // Each whitelist entry is trimmed, lowercased and canonicalized, so an alias in the
            // setting allows the full verb: the setting "s, kick" allows sell and kick. An entry
            // that is not a known verb is compared as written. A null setting allows only help.
            foreach (var entry in (ModConfig.WhitelistedCommands.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var verb = CanonicalVerb(entry.Trim().ToLowerInvariant()) ?? entry.Trim().ToLowerInvariant();
                if (verb == canonical) return true;
            }
            return false;
        }

        // Joins the arguments from startIndex to the end into one name, dropping surrounding quotes.
        private static string JoinName(string[] parts, int startIndex)
        {
            if (parts == null || startIndex >= parts.Length) return string.Empty;
            // Route splits on spaces with empty entries removed, so runs of spaces inside a name
            // come back as a single space. Example: kick "Big Bob" gives the tokens kick, "Big and
            // Bob"; joining from index 1 yields "Big Bob" with its quotes, which are then
            // stripped.
            var name = string.Join(" ", parts, startIndex, parts.Length - startIndex).Trim();
            if (name.Length >= 2 && name[0] == '"' && name[name.Length - 1] == '"')
                name = name.Substring(1, name.Length - 2).Trim();
            return name;
        }

        internal static bool Route(string raw)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raw)) return false;
                // parts[0] exists here because whitespace-only input has already returned false.
                var parts = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var verb = parts[0].ToLowerInvariant();
                var canonical = CanonicalVerb(verb);
                // && binds tighter than ||, so this rejects unknown verbs plus known verbs that
                // are neither lobby verbs nor help.
                if (canonical == null || !IsLobbyVerb(canonical) && canonical != "help")
                {
                    return false;
                }
                // The refusal still returns true, so a gated command is consumed rather than
                // passed on.
                if (TournamentGate.Active && canonical != "help")
                {
                    ChatUtil.Send(TournamentGate.Refusal);
                    return true;
                }
                switch (canonical)
                {
                    case "lobby":
                    {
                        // A missing sub-token becomes empty and falls through to the usage line; a
                        // bare "/lobby name" joins zero parts and passes an empty name.
                        var tok = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
                        if (tok == "hide" || tok == "h")
                            LobbyTagFeature.Apply(true);
                        else if (tok == "show" || tok == "s")
                            LobbyTagFeature.Apply(false);
                        else if (tok == "status")
                            LobbyTagFeature.Status();
                        else if (tok == "name")
                            LobbyTagFeature.Rename(string.Join(" ", parts, 2, parts.Length - 2).Trim());
                        else if (tok == "public" || tok == "friends" || tok == "private")
                            LobbyTagFeature.SetVisibility(tok);
                        else if (tok == "late" || tok == "open")
                        {
                            // The setting is written before attempts are reset and the state is
                            // refreshed, and the status reply comes last so it reflects the
                            // change; any other flag only prints the status with usage.
                            var flag = parts.Length >= 3 ? parts[2].ToLowerInvariant() : "";
                            if (flag == "on" || flag == "off")
                            {
                                ModConfig.AllowLateJoin.Value = flag == "on";
                                LateJoin.ResetAttempts();
                                LateJoin.Refresh(true);
                                ChatUtil.Send(LateJoin.Status());
                            }
                            else ChatUtil.Send(LateJoin.Status() + " Usage: /lobby late on|off");
                        }
                        else if (tok == "invite" || tok == "inv")
                            LateJoin.Invite();
                        else if (tok == "log")
                            LobbyLog.Command(string.Join(" ", parts, 2, parts.Length - 2));
                        else
                            ChatUtil.Send("Usage: /lobby hide | show | status | name <new name> | public | friends | private | late on|off | invite | log [name|file]");
                        return true;
                    }
                    case "players":
                        // Only this sub-token is compared case-insensitively rather than after
                        // lowercasing.
                        if (parts.Length >= 2 && parts[1].Equals("ids", StringComparison.OrdinalIgnoreCase))
                            GuardCommands.PlayersIds();
                        else
                            GuardCommands.Players();
                        return true;
                    case "kick":
                        // The whole rest of the line is the name, so names with spaces need no
                        // quoting.
                        GuardCommands.Kick(JoinName(parts, 1));
                        return true;
                    case "guard":
                    {
                        var tok = parts.Length >= 2 ? parts[1].ToLowerInvariant() : "";
                        // "/guard scrap …" is the scrap counter guard; anything else is the chat guard.
                        if (tok == "scrap")
                            ScrapGuardCommand(parts.Length >= 3 ? parts[2].ToLowerInvariant() : "");
                        else
                            GuardCommands.Guard(tok);
                        return true;
                    }
                    case "whitelist":
                        // The sub-command is lowercased, but the name taken from the third token
                        // onward keeps its case.
                        GuardCommands.Whitelist(parts.Length >= 2 ? parts[1].ToLowerInvariant() : "", JoinName(parts, 2));
                        return true;
                    case "ban":
                        GuardCommands.Ban(JoinName(parts, 1));
                        return true;
                    case "unban":
                        GuardCommands.Unban(JoinName(parts, 1));
                        return true;
                    case "bans":
                        GuardCommands.Bans();
                        return true;
                    case "help":
                        // Help's result is returned as it is, so an unrecognised topic leaves the
                        // line unhandled.
                        return Help(parts.Length >= 2 ? parts[1].ToLowerInvariant() : "");
                    default:
                        return false;
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[CommandRouter.Route] {e}");
                ChatUtil.Send("Command failed — see BepInEx log.");
                // A failure still counts as handled, after it is logged and the user is told.
                return true;
            }
        }

        private static bool Help(string topic)
        {
            // An empty topic, as in a bare /help, still counts as handled.
            if (topic == "")
            {
                ChatUtil.Send("SimpleLobby — /help lobby");
                return true;
            }
            // Topics other than these return false, so the line is not consumed.
            if (topic != "lobby" && topic != "simplelobby" && topic != "l")
                return false;

            // A known invoker gets the list of whitelisted commands instead of the full host help.
            if (ChatUtil.Invoker != null)
            {
                // Unlike IsCommandAllowed, entries are shown as written and are not canonicalized.
                // The Length > 1 filter drops empty entries that would leave a bare slash, and an
                // empty result reads "nothing yet".
                var allowed = string.Join(", ", (ModConfig.WhitelistedCommands.Value ?? "")
                    .Split(',').Select(x => "/" + x.Trim()).Where(x => x.Length > 1));
                // The alternative prefix hint appears only when that setting is non-empty.
                var alts = string.IsNullOrEmpty(ModConfig.AltCommandPrefix.Value) ? ""
                    : $" (or {ModConfig.AltCommandPrefix.Value} if / doesn't work)";
                ChatUtil.Send("For you: " + (allowed.Length == 0 ? "nothing yet" : allowed) + alts);
                return true;
            }

            ChatUtil.Send("Lobby: /lobby hide|show|status · /lobby name <name> · /lobby public|friends|private · /lobby late on|off · /lobby invite");
            ChatUtil.Send("Players: /players [ids] · /kick <name> · /whitelist add|remove <name> | view · /ban <name|steam id> · /unban · /bans");
            ChatUtil.Send("Guard: /guard [warn|kick] · scrap guard: /guard scrap on|off|log|warn|kick");
            return true;
        }

        private static void ScrapGuardCommand(string tok)
        {
            // log, warn and kick also turn the guard on; an unknown or empty token changes nothing
            // and only reports the current state.
            if (tok == "on") ModConfig.ScrapGuardEnabled.Value = true;
            else if (tok == "off") ModConfig.ScrapGuardEnabled.Value = false;
            else if (tok == "log") { ModConfig.ScrapGuardEnabled.Value = true; ModConfig.ScrapGuardMode.Value = ScrapGuardAction.Log; }
            else if (tok == "warn") { ModConfig.ScrapGuardEnabled.Value = true; ModConfig.ScrapGuardMode.Value = ScrapGuardAction.Warn; }
            else if (tok == "kick") { ModConfig.ScrapGuardEnabled.Value = true; ModConfig.ScrapGuardMode.Value = ScrapGuardAction.Kick; }
            // The reply mentions the system-lines check only when VanillaSystemLinesOnly is off.
            ChatUtil.Send(ModConfig.ScrapGuardEnabled.Value
                ? $"Scrap guard: ON ({ModConfig.ScrapGuardMode.Value.ToString().ToLowerInvariant()}). Blocks scrap counts other players' mods post to the lobby" +
                  (ModConfig.VanillaSystemLinesOnly.Value ? "" : " (system lines check off in cfg)") +
                  "; a counter that only shows on their own screen can't be stopped by the host."
                : "Scrap guard: OFF. /guard scrap on to turn it back on.");
        }
    }
}
