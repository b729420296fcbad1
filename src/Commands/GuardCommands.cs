/*
 * Carries out the host's moderation chat commands: listing players, kicking, switching the guard
 * mode, and managing the persisted whitelist and ban list. Results go back through ChatUtil. Apart
 * from Guard, every command catches any exception and logs it rather than letting it escape.
 * Commands that act on someone in the lobby resolve the name through FindLobbyPlayers and refuse
 * when there are zero or several matches; whitelist removal and unban match stored names in
 * PersistedIdList instead. Ban also accepts a raw or pasted Steam id, falls back to PlayerJoinLog
 * for people who have left, and refuses any id on the whitelist.
 */
namespace SimpleLobby.Commands
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using GameNetcodeStuff;
    using SimpleLobby.Core;
    using SimpleLobby.Features;
    using Unity.Netcode;

    internal static class GuardCommands
    {
        /// <summary>
        /// Returns every controlled player except the local one whose username contains the query.
        /// Both sides have their spaces removed and are lowercased before comparing. For example,
        /// "bo b" becomes "bob" and matches both "Bobby" and "Big Bob" (compared as "bigbob"),
        /// which callers then reject as ambiguous.
        /// </summary>
        private static List<PlayerControllerB> FindLobbyPlayers(string partial)
        {
            var hits = new List<PlayerControllerB>();
            var all = StartOfRound.Instance?.allPlayerScripts;
            // A missing round, or a blank query that would otherwise match everyone, yields an
            // empty list, which callers report as "no match".
            if (all == null || string.IsNullOrWhiteSpace(partial)) return hits;
            var me = GameNetworkManager.Instance?.localPlayerController;
            string q = partial.Replace(" ", string.Empty).ToLowerInvariant();
            foreach (var p in all)
            {
                // Empty slots stay in allPlayerScripts, so isPlayerControlled filters them out.
                // The local player is skipped so that no command can target itself.
                if (p == null || !p.isPlayerControlled || p == me) continue;
                string name = (p.playerUsername ?? "").Replace(" ", string.Empty).ToLowerInvariant();
                if (name.Contains(q)) hits.Add(p);
            }
            return hits;
        }

        private static string Ambiguous(IEnumerable<string> names)
        {
            return "Ambiguous: " + string.Join(", ", names) + ". Be more specific.";
        }

        private static string ByLine()
        {
            // Empty when no invoker name is set; otherwise a suffix appended to the private ban
            // confirmations.
            return ChatUtil.InvokerName == null ? "" : " (banned by " + ChatUtil.InvokerName + ")";
        }

        /// <summary>
        /// Lists every controlled player, the local one included. Each gets at most one tag,
        /// checked in order: a player who is both flagged and whitelisted shows only [modded].
        /// </summary>
        internal static void Players()
        {
            try
            {
                var all = StartOfRound.Instance?.allPlayerScripts;
                if (all == null) { ChatUtil.Send("No lobby."); return; }
                var me = GameNetworkManager.Instance?.localPlayerController;
                var names = new List<string>();
                foreach (var p in all)
                {
                    if (p == null || !p.isPlayerControlled) continue;
                    string tag = p == me ? " (host)"
                        : LobbyGuard.IsFlagged(p.actualClientId) ? " [modded]"
                        : PersistedIdList.Whitelist.Contains(TrueSteamId.Best(p.actualClientId, p)) ? " [trusted]"
                        : "";
                    names.Add(p.playerUsername + tag);
                }
                ChatUtil.SendChunked("Players: " + string.Join(", ", names));
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[GuardCommands.Players] {ex}"); }
        }

        // /players ids: name (steam id), plus anyone who recently left.
        internal static void PlayersIds()
        {
            try
            {
                var all = StartOfRound.Instance?.allPlayerScripts;
                if (all == null) { ChatUtil.Send("No lobby."); return; }
                var me = GameNetworkManager.Instance?.localPlayerController;
                var here = new List<string>();
                var hereIds = new HashSet<ulong>();
                foreach (var p in all)
                {
                    if (p == null || !p.isPlayerControlled || p == me) continue;
                    // hereIds holds the Steam ids of present players so the recent list below
                    // leaves them out; the local player appears in neither.
                    hereIds.Add(p.playerSteamId);
                    here.Add($"{p.playerUsername} ({p.playerSteamId})");
                }
                ChatUtil.SendChunked(here.Count == 0 ? "Nobody else in the lobby."
                    : "In lobby: " + string.Join(", ", here));

                // Ids currently here are filtered out.
                var recent = PlayerJoinLog.Recent(5, hereIds);
                // Only the text before the first space of each LastSeen value is printed.
                if (recent.Count > 0)
                    ChatUtil.SendChunked("Recent: " + string.Join(", ",
                        recent.Select(r => $"{r.Name} ({r.SteamId}, {r.LastSeen.Split(' ')[0]})")));
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[GuardCommands.PlayersIds] {ex}"); }
        }

        // Partial, case-insensitive name match against lobby players. The host must name
        // someone, and ambiguous partial matches are refused so it can't kick the wrong
        // player.
        internal static void Kick(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    ChatUtil.Send("Usage: /kick <player name>");
                    return;
                }
                // Matching excludes the local player, so the host can never kick itself this way.
                var hits = FindLobbyPlayers(name);
                if (hits.Count == 0) { ChatUtil.Send($"No player matching \"{name}\"."); return; }
                if (hits.Count > 1) { ChatUtil.Send(Ambiguous(hits.Select(p => p.playerUsername))); return; }
                // The username is read before KickPlayer runs and is then used in the
                // confirmation; the kick goes by playerClientId cast to int.
                string who = hits[0].playerUsername;
                StartOfRound.Instance.KickPlayer((int)hits[0].playerClientId);
                ChatUtil.Send($"Kicked {who}.");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[GuardCommands.Kick] {ex}"); }
        }

        /// <summary>
        /// "warn" and "kick" set the enforcement mode. Any other value, including empty or null,
        /// falls to the status line. That line shows the mode, flagged clients by resolved name,
        /// the firewall state, and the scrap guard mode lowercased, or "off". This method has no
        /// try/catch, so an exception here reaches the caller.
        /// </summary>
        internal static void Guard(string sub)
        {
            switch (sub)
            {
                case "warn":
                    ModConfig.GuardMode.Value = GuardEnforcement.Warn;
                    ChatUtil.Send("Guard mode: warn (alerts only; firewall and SimpleSell's desk beam-block stay on).");
                    break;
                case "kick":
                    ModConfig.GuardMode.Value = GuardEnforcement.Kick;
                    ChatUtil.Send("Guard mode: kick (modded network traffic auto-kicks — networked cosmetic mods included).");
                    break;
                default:
                    string flagged = LobbyGuard.Flagged.Count == 0 ? "none"
                        : string.Join(", ", LobbyGuard.Flagged.Select(LobbyGuard.ResolveName));
                    ChatUtil.Send($"Guard mode: {ModConfig.GuardMode.Value}. Flagged: {flagged}. "
                        + $"Firewall: {(ModConfig.FirewallEnabled.Value ? "on" : "off")}. "
                        + $"Scrap guard: {(ModConfig.ScrapGuardEnabled.Value ? ModConfig.ScrapGuardMode.Value.ToString().ToLowerInvariant() : "off")}.");
                    break;
            }
        }

        /// <summary>
        /// An empty sub, "view" or "list" shows the list, "add" and "remove" change it, and
        /// anything else prints usage.
        /// </summary>
        internal static void Whitelist(string sub, string name)
        {
            try
            {
                switch (sub)
                {
                    case "add":
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            ChatUtil.Send("Usage: /whitelist add <player name>");
                            return;
                        }

                        // Adding matches only live lobby players, because the Steam id is taken
                        // from the player object.
                        var hits = FindLobbyPlayers(name);
                        if (hits.Count == 0)
                        {
                            ChatUtil.Send($"No player matching \"{name}\" in the lobby.");
                            return;
                        }

                        if (hits.Count > 1)
                        {
                            ChatUtil.Send(Ambiguous(hits.Select(p => p.playerUsername)));
                            return;
                        }

                        var p = hits[0];
                        // A player who has not yet sent their player values gets a private retry
                        // message, and their Steam id is not read.
                        if (!p.sentPlayerValues && p != GameNetworkManager.Instance?.localPlayerController)
                        {
                            ChatUtil.SendPrivate("That player is still joining — try /whitelist again in a few seconds.");
                            return;
                        }

                        // A zero Steam id gives no usable key, so it is refused with a message
                        // rather than stored.
                        if (p.playerSteamId == 0)
                        {
                            ChatUtil.Send($"{p.playerUsername} has no Steam ID (LAN?) — can't whitelist.");
                            return;
                        }

                        // Add returns false if the id is already present. WhitelistPerks is
                        // notified in both cases, and only the message differs.
                        bool newlyAdded = PersistedIdList.Whitelist.Add(p.playerSteamId, p.playerUsername);
                        WhitelistPerks.OnWhitelistChanged(p.playerSteamId, true);
                        ChatUtil.Send((newlyAdded
                            ? $"Whitelisted {p.playerUsername} — they can use: {ModConfig.WhitelistedCommands.Value}."
                            : $"{p.playerUsername} was already whitelisted."));
                        break;

                    case "remove":
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            ChatUtil.Send("Usage: /whitelist remove <player name>");
                            return;
                        }

                        // Matched by stored name, not live players: an offline person can be
                        // removed too without having to wait for them to join.
                        var where = PersistedIdList.Whitelist.Find(name);
                        // Each entry pairs the Steam id (Key) with the stored name (Value); the
                        // name is what gets matched and printed.
                        if (where.Count == 0)
                        {
                            ChatUtil.Send($"Nobody matching \"{name}\" on the whitelist.");
                            return;
                        }

                        if (where.Count > 1)
                        {
                            ChatUtil.Send(Ambiguous(where.Select(kv => kv.Value)));
                            return;
                        }

                        PersistedIdList.Whitelist.Remove(where[0].Key);
                        // Perks are notified with the removed id and false, mirroring the add
                        // path.
                        WhitelistPerks.OnWhitelistChanged(where[0].Key, false);
                        ChatUtil.Send($"Removed {where[0].Value} from the whitelist.");
                        break;

                    case "":
                    case "view":
                    case "list":
                        if (PersistedIdList.Whitelist.Count == 0)
                        {
                            ChatUtil.Send("Whitelist empty. /whitelist add <player name> to trust someone.");
                            return;
                        }

                        // Only names are listed here, sorted with the default string ordering,
                        // unlike /bans, which also shows ids.
                        string names = string.Join(", ", PersistedIdList.Whitelist.All.Values.OrderBy(n => n));
                        ChatUtil.SendChunked($"Whitelisted ({PersistedIdList.Whitelist.Count}): {names} — allowed: {ModConfig.WhitelistedCommands.Value}");
                        break;

                    default:
                        ChatUtil.Send("Usage: /whitelist add <name> | remove <name> | view");
                        break;
                }
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[GuardCommands.Whitelist] {ex}"); }
        }

        // /ban <name|steamid>: persistent ban list entry, usable on someone not in the
        // lobby right now.
        internal static void Ban(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    ChatUtil.Send("Usage: /ban <player name>  (or /ban <steam id> for someone not here)");
                    return;
                }
                string arg = name.Trim();
                // If the text contains "profiles/" followed by 15 to 20 digits, only those digits
                // are kept, so a pasted profile address is reduced to the id.
                var m = Regex.Match(arg, @"profiles/(\d{15,20})"); // pasted profile link
                if (m.Success) arg = m.Groups[1].Value;
                // Only text of at least 15 characters that parses as a ulong counts as an id.
                // Shorter numbers fall through to name matching, so "/ban 123" searches names for
                // "123". This path stores the label steam:<id> and neither kicks anyone nor writes
                // LobbyLog.
                if (arg.Length >= 15 && ulong.TryParse(arg, out ulong directId))
                {
                    if (PersistedIdList.Whitelist.Contains(directId))
                    {
                        ChatUtil.SendPrivate($"Steam id {directId} is whitelisted — not bannable. /whitelist remove first, then /ban.");
                        return;
                    }
                    PersistedIdList.Bans.Add(directId, $"steam:{directId}");
                    ChatUtil.SendPrivate($"Banned steam id {directId}.{ByLine()}");
                    return;
                }
                // Name matching uses the untrimmed input; the trim makes no difference, since
                // FindLobbyPlayers strips spaces anyway.
                var hits = FindLobbyPlayers(name);
                if (hits.Count == 0)
                {
                    // Players not in the lobby are looked up in the join log.
                    var logged = PlayerJoinLog.FindByName(name);
                    // Exactly one join-log match is banned after the whitelist check. With several
                    // matches, up to six are listed with their ids so the host can repeat the ban
                    // by id.
                    if (logged.Count == 1)
                    {
                        if (PersistedIdList.Whitelist.Contains(logged[0].SteamId))
                        {
                            ChatUtil.SendPrivate($"{logged[0].Name} is whitelisted — not bannable. /whitelist remove first, then /ban.");
                            return;
                        }
                        PersistedIdList.Bans.Add(logged[0].SteamId, logged[0].Name);
                        ChatUtil.SendPrivate($"Banned {logged[0].Name} (steam id {logged[0].SteamId}, last seen {logged[0].LastSeen}) "
                            + $"from the join log. They can't rejoin.{ByLine()}");
                        return;
                    }
                    if (logged.Count > 1)
                    {
                        ChatUtil.SendChunked("Several players in the join log match: "
                            + string.Join(", ", logged.Take(6).Select(s => $"{s.Name} ({s.SteamId})"))
                            + ". Ban the one you mean with /ban <steam id>.");
                        return;
                    }
                    ChatUtil.Send($"No player matching \"{name}\" here or in the join log. "
                        + "For someone who never joined, use /ban <steam id> (the number, not a profile link).");
                    return;
                }
                if (hits.Count > 1) { ChatUtil.Send(Ambiguous(hits.Select(p => p.playerUsername))); return; }
                var p = hits[0];
                // Two ids are taken for the same player, the true one and the reported one. The
                // ban is refused if either is whitelisted, and when they differ both are banned.
                ulong steam = TrueSteamId.Of(p);
                ulong reported = TrueSteamId.Reported(p.actualClientId, p);
                // With no true id there is no persistent key, so the command stops before any list
                // or kick is touched.
                if (steam == 0) { ChatUtil.Send($"{p.playerUsername} has no Steam ID (LAN?) — can't ban persistently. /kick works."); return; }
                if (PersistedIdList.Whitelist.Contains(steam)
                    || (reported != 0 && PersistedIdList.Whitelist.Contains(reported)))
                {
                    ChatUtil.SendPrivate($"{p.playerUsername} is whitelisted — not bannable. /whitelist remove {p.playerUsername} first, then /ban.");
                    return;
                }
                // Ban both the true and the reported id.
                PersistedIdList.Bans.Add(steam, p.playerUsername);
                if (steam != reported && reported != 0)
                {
                    PersistedIdList.Bans.Add(reported, $"{p.playerUsername} (claimed id)");
                    Plugin.Logger.LogWarning($"[Ban] {p.playerUsername} claimed {reported} but Steam says {steam}; banned both.");
                }
                string who = p.playerUsername;
                // The log records the invoker's name, or "host" when none is set. The kick happens
                // after the ban entries are stored.
                LobbyLog.Ban(steam, who, ChatUtil.InvokerName ?? "host", "/ban");
                LobbyGuard.Kick(p.actualClientId, "banned");
                ChatUtil.SendPrivate($"Banned {who} (steam id {steam}) — kicked, and they can't rejoin. /unban {who} to lift.{ByLine()}");
                // The public announcement is separate from the private confirmation and is sent
                // only when AnnounceBans is on.
                if (ModConfig.AnnounceBans.Value) ChatUtil.Send($"{who} was banned by the host.", true);
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[GuardCommands.Ban] {ex}"); }
        }

        internal static void Unban(string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    ChatUtil.Send("Usage: /unban <player name|steam id>");
                    return;
                }
                // The raw text goes to Bans.Find whether it is a name or an id, and exactly one
                // entry must match before anything is removed.
                var where = PersistedIdList.Bans.Find(name);
                if (where.Count == 0) { ChatUtil.Send($"Nobody matching \"{name}\" on the ban list."); return; }
                if (where.Count > 1) { ChatUtil.Send(Ambiguous(where.Select(kv => kv.Value))); return; }
                PersistedIdList.Bans.Remove(where[0].Key);
                LobbyLog.Unban(where[0].Key, where[0].Value);
                // HardBan.Is is checked on the removed key. If it is true, the message says the
                // person stays banned even though the list entry is gone.
                ChatUtil.Send($"Unbanned {where[0].Value}." + (HardBan.Is(where[0].Key) ? " (They stay permanently banned: that ban is built in.)" : ""));
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[GuardCommands.Unban] {ex}"); }
        }

        internal static void Bans()
        {
            try
            {
                if (PersistedIdList.Bans.Count == 0) { ChatUtil.Send("Ban list empty."); return; }
                // Entries are sorted by stored name and shown as "name (id)", so bans made by raw
                // id appear under their steam:<id> label.
                string names = string.Join(", ", PersistedIdList.Bans.All.OrderBy(kv => kv.Value)
                    .Select(kv => $"{kv.Value} ({kv.Key})"));
                ChatUtil.SendChunked($"Banned ({PersistedIdList.Bans.Count}): {names}");
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[GuardCommands.Bans] {ex}"); }
        }
    }
}
