using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using SimpleLobby.Features;

namespace SimpleLobby
{
    internal static class ModConfig
    {
        internal static ConfigEntry<string> CommandPrefix { get; private set; }
        internal static ConfigEntry<bool> AnnounceBans { get; private set; }
        internal static ConfigEntry<bool> FixCrewList { get; private set; }
        internal static ConfigEntry<bool> RefuseForgedSteamId { get; private set; }
        internal static ConfigEntry<bool> VerifySteamIdentity { get; private set; }
        internal static ConfigEntry<bool> ReserveJoinSlots { get; private set; }
        internal static ConfigEntry<bool> RefuseJoinWithoutSlot { get; private set; }
        internal static ConfigEntry<bool> DropStuckJoiners { get; private set; }
        internal static ConfigEntry<float> StuckJoinSeconds { get; private set; }
        internal static ConfigEntry<bool> RepairJoinSync { get; private set; }
        internal static ConfigEntry<bool> FixInvisibleJoiners { get; private set; }
        internal static ConfigEntry<bool> ReopenSteamLobby { get; private set; }
        internal static ConfigEntry<bool> AllowLateJoin { get; private set; }
        internal static ConfigEntry<bool> HideLobbyModTag { get; private set; }
        internal static ConfigEntry<bool> KeepSteamLobby { get; private set; }
        internal static ConfigEntry<bool> FixSlotGaps { get; private set; }
        internal static ConfigEntry<bool> OneJoinAtATime { get; private set; }
        internal static ConfigEntry<int> MaxJoinQueue { get; private set; }
        internal static ConfigEntry<float> JoinTimeoutSeconds { get; private set; }
        internal static ConfigEntry<bool> BlockLeverWhileJoining { get; private set; }
        internal static ConfigEntry<bool> LobbyHideDefaultMigrated { get; private set; }
        internal static ConfigEntry<GuardEnforcement> GuardMode { get; private set; }
        internal static ConfigEntry<string> WhitelistedPlayers { get; private set; }
        internal static ConfigEntry<string> BannedPlayers { get; private set; }
        internal static ConfigEntry<bool> OvertimeWhitelistAdded { get; private set; }
        internal static ConfigEntry<bool> BuyWhitelistAdded { get; private set; }
        internal static ConfigEntry<string> WhitelistedCommands { get; private set; }
        internal static ConfigEntry<string> AltCommandPrefix { get; private set; }
        internal static ConfigEntry<int> HostChatLimit { get; private set; }
        internal static ConfigEntry<float> DeskGuardRange { get; private set; }
        internal static ConfigEntry<bool> FirewallEnabled { get; private set; }
        internal static ConfigEntry<bool> BanForgedRpc { get; private set; }
        internal static ConfigEntry<bool> BanLeverlessStart { get; private set; }
        internal static ConfigEntry<bool> FirewallLogAllowed { get; private set; }
        internal static ConfigEntry<float> LeverPullWindowSeconds { get; private set; }
        internal static ConfigEntry<float> LeverRange { get; private set; }
        internal static ConfigEntry<float> TerminalRange { get; private set; }
        internal static ConfigEntry<int> MaxItemsPerOrder { get; private set; }
        internal static ConfigEntry<int> MaxChatLength { get; private set; }
        internal static ConfigEntry<float> FurnitureBoundsMargin { get; private set; }
        internal static ConfigEntry<bool> ItemFirewall { get; private set; }
        internal static ConfigEntry<float> ItemReach { get; private set; }
        internal static ConfigEntry<float> ItemPlaceReach { get; private set; }
        internal static ConfigEntry<float> ItemThrowReach { get; private set; }
        internal static ConfigEntry<float> ItemForgedDistance { get; private set; }
        internal static ConfigEntry<bool> DeskJanitor { get; private set; }
        internal static ConfigEntry<bool> BeltBagVanillaRule { get; private set; }
        internal static ConfigEntry<string> BeltBagAllowedScrap { get; private set; }
        internal static ConfigEntry<int> BeltBagStrikes { get; private set; }
        internal static ConfigEntry<bool> ScrapGuardEnabled { get; private set; }
        internal static ConfigEntry<bool> VanillaSystemLinesOnly { get; private set; }
        internal static ConfigEntry<bool> BlockScrapReadoutChat { get; private set; }
        internal static ConfigEntry<bool> BlockInfoLeakChat { get; private set; }
        internal static ConfigEntry<ScrapGuardAction> ScrapGuardMode { get; private set; }
        internal static ConfigEntry<bool> ImportedFromSimpleSell { get; private set; }

        internal static void Init(ConfigFile file)
        {
            CommandPrefix = file.Bind("General", "CommandPrefix", "/",
                "Prefix for chat commands (e.g. /lobby). Copied from SimpleSell on the first run; SimpleSell keeps its own.");
            AnnounceBans = file.Bind("Lobby", "AnnounceBans", false,
                "If true, a successful /ban broadcasts 'X was banned by the host.' to the crew. Default off: ban confirmations stay host-only.");
            FixCrewList = file.Bind("Lobby", "FixCrewList", true,
                "Remove leftover names from the pause menu crew list. The game adds a name as soon as someone enters the Steam lobby and never removes it if they're turned away or give up, so public lobbies fill the list with strangers.");
            RefuseForgedSteamId = file.Bind("Lobby", "RefuseForgedSteamId", true,
                "Refuse a player whose client reports a different Steam ID than Steam itself does. That mismatch is how a modded client dodges a kick or a ban, since the game checks the id the client sends. Vanilla players never trigger it.");
            VerifySteamIdentity = file.Bind("Lobby", "VerifySteamIdentity", true,
                "Read each joining player's Steam ID from the Steam connection itself (what Steam says), not only from what their game reports. Bans, kicks and RefuseForgedSteamId then use the real ID. If the real ID can't be read for someone, SimpleLobby falls back to the reported ID exactly like 0.1.36. Off = always use the reported ID (0.1.36 behaviour).");
            ReserveJoinSlots = file.Bind("Lobby", "ReserveJoinSlots", true,
                "Count players who were let in but are still connecting when deciding whether the lobby is full. Without this, two people joining in the same moment can both be let into the last free slot, which crashed the whole lobby (Oct 17). Uses the game's real player slot count, so bigger lobbies from other mods keep working.");
            RefuseJoinWithoutSlot = file.Bind("Lobby", "RefuseJoinWithoutSlot", true,
                "Safety net behind ReserveJoinSlots: if a joiner gets through but there is no free player slot left, turn just that player away with \"Lobby is full!\". Vanilla would give them the host's own player, hit an error and shut the whole lobby down.");
            DropStuckJoiners = file.Bind("Lobby", "DropStuckJoiners", true,
                "If a joining player gets stuck (the game fails to send them the world, or they never finish connecting), disconnect just that player so they can try again. Without this a stuck joiner is retried every frame forever, flooding the log and blocking the slot.");
            StuckJoinSeconds = file.Bind("Lobby", "StuckJoinSeconds", 45f,
                "How long a player may take from being let in to fully joining before DropStuckJoiners drops them. Generous on purpose: slow PCs need time to load. Minimum 15.");
            RepairJoinSync = file.Bind("Lobby", "RepairJoinSync", true,
                "Before a player is let in, fix spawned objects that still point at a parent object that no longer exists. A stale link like that makes the game fail to send the world to the joiner. Only those stale links are touched.");
            FixInvisibleJoiners = file.Bind("Lobby", "FixInvisibleJoiners", true,
                "Fix joiners who show up as just a floating name with no body. If a player dies and then leaves, the game hides their body and never shows it again, so the next person given that player slot is invisible (Oct 22: QuillFern). Shows the body again when that slot is freed and when it is taken. Works on your own screen; other players need SimpleLobby (or SimpleSell 0.1.38-0.1.39) too to see it fixed.");
            ReopenSteamLobby = file.Bind("Lobby", "ReopenSteamLobby", true,
                "Vanilla closes the Steam lobby the first time you land. With late join on (/lobby late on), this opens a new Steam lobby for the game you're already in whenever the ship is in orbit, so friends can find it, use Join Game and be invited again. Same name, privacy and version as before. Nothing happens unless late join is on.");
            AllowLateJoin = file.Bind("Lobby", "AllowLateJoin", false,
                "OFF by default and switched back OFF every time the game starts — it reopens the lobby mid-run, which shouldn't happen unless you ask for it. Turn on with /lobby late on when someone needs to join; it lasts until you quit. Never while SimpleHQ tournament mode is on. Lets someone join after the game has started — ONLY while in orbit (ship phase, not leaving, not travelling). Landed or mid-flight stays closed: the joiner would arrive into a generated level that vanilla never expected to sync to a newcomer. Vanilla's version check, kicked-player check and SimpleLobby's bans all still apply. Toggle in-game: /lobby late on|off.");
            KeepSteamLobby = file.Bind("Lobby", "KeepSteamLobby", true,
                "Keep the same Steam lobby for the whole session. Vanilla leaves the Steam lobby the first time you land, so late join had to open a brand-new one. With this on, the lobby is only closed (not joinable) while you're on a moon, and the same lobby is opened again in orbit when late join is on. Nobody can join a closed lobby, so with late join off this changes nothing anyone can see. Idea from LobbyControl (MIT).");
            FixSlotGaps = file.Bind("Lobby", "FixSlotGaps", true,
                "Fix a vanilla bug: when someone in a lower player slot has left, players in higher slots weren't marked as present when a new player joined (the game only checked the first N slots). Runs on your screen; other players need SimpleLobby too to get it on theirs. Idea from LobbyControl (MIT).");
            OneJoinAtATime = file.Bind("JoinQueue", "OneJoinAtATime", true,
                "Let players join one at a time. The next one is let in only after the current joiner's game has reported in (sent its player info, held items and level), or after JoinTimeoutSeconds. Joining at the same moment is what broke lobbies before. Idea from LobbyControl (MIT).");
            MaxJoinQueue = file.Bind("JoinQueue", "MaxQueue", 3,
                new ConfigDescription("How many players may wait in line while someone else is joining. More than that are told to try again in a moment.",
                    new AcceptableValueRange<int>(1, 16)));
            JoinTimeoutSeconds = file.Bind("JoinQueue", "JoinTimeoutSeconds", 40f,
                new ConfigDescription("How long one joiner gets to report in before the next player is let in. A joiner who never got into a player slot by then is disconnected so they can retry; one who did is counted as joined.",
                    new AcceptableValueRange<float>(15f, 300f)));
            BlockLeverWhileJoining = file.Bind("JoinQueue", "BlockLeverWhileJoining", true,
                "Don't let the ship lever start the game while a player is joining or waiting in line. The lever goes back up and the chat says who is still connecting. Pull it again once they're in. Idea from LobbyControl (MIT).");
            HideLobbyModTag = file.Bind("Lobby", "HideLobbyModTag", true,
                "If true, newly created lobbies present as vanilla (no mods tag in the browser, no mods warning on join). Can be toggled live with /lobby hide|show.");
            LobbyHideDefaultMigrated = file.Bind("Lobby", "HideDefaultMigrated", false,
                "Internal flag — do not edit. (Round 26 one-time switch to hidden-by-default.)");
            GuardMode = file.Bind("Lobby", "GuardMode", GuardEnforcement.Warn,
                "What happens when a client sends modded network traffic. Warn = private alert to the host only; Kick = auto-kick on first modded packet (also kicks networked cosmetic mods - they are indistinguishable on the wire). SimpleSell's sell-desk beam block is always active regardless of mode. Live toggle: /guard warn | kick.");
            WhitelistedPlayers = file.Bind("Lobby", "WhitelistedPlayers", "",
                "Trusted players as 'steamid|name;...' — they may run the WhitelistedCommands from vanilla chat (no mods needed on their end). With SimpleLobby installed on their side they can also pull the lever to start the game and move equipment (not scrap) before the game has started; the host accepts both from them. Managed in-game via /whitelist add|remove.");
            BannedPlayers = file.Bind("Lobby", "BannedPlayers", "",
                "Banned players as 'steamid|name;...' — rejected at connection approval, before spawning. Name changes don't help; the Steam ID is what's enforced. Managed in-game via /ban, /unban, /bans.");
            OvertimeWhitelistAdded = file.Bind("Lobby", "OvertimeWhitelistAdded", false,
                "Internal: one-time addition of overtime to WhitelistedCommands. Remove overtime from that list to take it away again; this won't put it back.");
            BuyWhitelistAdded = file.Bind("Lobby", "BuyWhitelistAdded", false,
                "Internal: one-time addition of buy and credits to WhitelistedCommands. Remove them from that list to take them away again; this won't put them back.");
            WhitelistedCommands = file.Bind("Lobby", "WhitelistedCommands", "stock, time, overtime, gear, organize, merge, buy, credits",
                "Comma-separated commands whitelisted players may use (canonical names; aliases resolve automatically). buy/credits let them order from the store with /buy (works before the game starts too; the host's credits are spent). Selling, lobby, guard, and recall stay host-only unless you add them here.");
            AltCommandPrefix = file.Bind("Lobby", "AltCommandPrefix", "!",
                "Second prefix whitelisted players may use (e.g. !merge). Friends whose own chat-command mods swallow '/' messages locally can still reach the host this way. Empty disables.");
            HostChatLimit = file.Bind("Lobby", "HostChatLimit", 120,
                new ConfigDescription("Characters the HOST can type in chat (vanilla: 49), so /lobby name and other commands can be longer. Only your own chat box; other players and what they're allowed to send are unchanged. Ordinary chat over 49 characters still only shows on your screen (the game drops it).",
                    new AcceptableValueRange<int>(49, 250)));
            DeskGuardRange = file.Bind("Lobby", "DeskGuardRange", 12f,
                "Item firewall: max distance (meters) between another player and the sell desk when they put an item on the counter. Vanilla physical placement is always within a few meters; modded clients beaming items from the ship get blocked. (SimpleSell keeps its own copy in [Selling] for its desk-beam check, used when the item firewall is off.)");
            FirewallEnabled = file.Bind("Firewall", "Enabled", true,
                "Check the game's own server RPCs from other players: landing, takeoff, purchases, routing, furniture and chat. The host's own actions are never checked. Refusals are logged as [RpcFirewall] REFUSED / FORGED in the BepInEx log.");
            BanForgedRpc = file.Bind("Firewall", "BanForgedRpc", true,
                "Automatically ban (by real Steam id, same list as /ban) a player who sends an RPC no unmodded game can send: a spoofed player id, a debug RPC, a lever-less landing, or a lever pull before the host has started the game this session. Whitelisted players are never banned. Off = refuse and flag through GuardMode instead.");
            BanLeverlessStart = file.Bind("Firewall", "BanLeverlessStart", true,
                "Ban a player whose landing request comes when NOBODY (not them, not anyone else, not the host) pulled the lever within LeverPullWindowSeconds. A request from a player who didn't pull it while someone else did is only refused. Off = refuse only.");
            FirewallLogAllowed = file.Bind("Firewall", "LogAllowed", false,
                "Also log ALLOWED landings, purchases and routes from other players. Turn on while testing.");
            LeverPullWindowSeconds = file.Bind("Firewall", "LeverPullWindowSeconds", 20f,
                "How recently a player must have pulled the lever for their landing request to count.");
            LeverRange = file.Bind("Firewall", "LeverRange", 10f,
                "Max distance (m) from the lever for another player's landing / takeoff request.");
            TerminalRange = file.Bind("Firewall", "TerminalRange", 10f,
                "Max distance (m) from the terminal for another player's purchase or route.");
            MaxItemsPerOrder = file.Bind("Firewall", "MaxItemsPerOrder", 12,
                "Most items another player may order in one terminal purchase (vanilla's dropship holds 12).");
            MaxChatLength = file.Bind("Firewall", "MaxChatLength", 80,
                "Longest chat message accepted from another player (vanilla's chat box stops at 50).");
            FurnitureBoundsMargin = file.Bind("Firewall", "FurnitureBoundsMargin", 1.5f,
                "How far (m) outside the ship room another player may place furniture before it's refused.");
            ItemFirewall = file.Bind("Firewall", "ItemFirewall", true,
                "Check other players' item grabs, drops, placements, desk deposits and belt-bag moves: they must be holding the item and be near where it goes. Stops client sell / teleport mods moving items.");
            ItemReach = file.Bind("Firewall", "ItemReach", 10f,
                "Max distance (m) between another player and an item they grab or put in a belt bag (vanilla reach is 5 m; bodies get 3x).");
            ItemPlaceReach = file.Bind("Firewall", "ItemPlaceReach", 12f,
                "Max distance (m) from another player to where they place a held item (shelf, desk, cruiser). Farther = the item is dropped at their feet instead.");
            ItemThrowReach = file.Bind("Firewall", "ItemThrowReach", 30f,
                "Max horizontal distance (m) from another player to where their dropped/thrown item lands (a stun grenade flies ~12 m). Farther = dropped at their feet instead.");
            ItemForgedDistance = file.Bind("Firewall", "ItemForgedDistance", 25f,
                "Dropping, placing or depositing an item the player isn't holding is refused. If the item is also farther than this (m) from them, it counts as forged (auto-ban when BanForgedRpc is on).");
            DeskJanitor = file.Bind("Firewall", "DeskJanitor", true,
                "At the Company, every few seconds put any item sitting on the sell desk that the desk hasn't registered (so it can never be sold or picked up) back on the ship.");
            BeltBagVanillaRule = file.Bind("Firewall", "BeltBagVanillaRule", true,
                "Belt bags only take what a vanilla client can put in them: non-scrap items (tools, shells, keys, other bags...), not the Maneater baby / its egg item ids, at most 15, into the bag the player holds. Scrap or those items sent anyway count as forged (auto-ban when BanForgedRpc is on), and anything like that already in a bag is dropped back out for everyone. Turn off if the whole lobby, host included, runs a mod that lets bags hold scrap.");
            BeltBagAllowedScrap = file.Bind("Firewall", "BeltBagAllowedScrap", "51020=Gold nugget",
                "0.1.1: scrap that IS allowed in belt bags despite BeltBagVanillaRule, because a moon mod makes it bag-able natively (SimpleMoons' Vesper Gold nugget). Comma-separated entries, each 'id=name' (both must match), 'id' (item id only) or 'name' (item name only, case-insensitive). Default: '51020=Gold nugget'. Everything else that is scrap stays forbidden. Empty = vanilla rule only.");
            BeltBagStrikes = file.Bind("Firewall", "BeltBagStrikes", 3,
                "Forbidden belt-bag attempts (scrap, the two excluded items, a bag into itself): the first one is refused with a private warning; this many more get an auto-ban (needs BanForgedRpc). Attempts within 1 s count as one. 0 = never ban, only refuse and warn.");
            ScrapGuardEnabled = file.Bind("ScrapGuard", "Enabled", true,
                "Host-only guard against client mods that report the interior's scrap (count / value) to the lobby. Nothing is sent to anyone's game; vanilla players are unaffected. It can stop readouts that go THROUGH the host (chat lines, mods that ask the host) but not a mod that only shows numbers on its own player's screen: every game already has the scrap objects, the vanilla terminal scan counts them too. Works with [Firewall] Enabled on or off.");
            VanillaSystemLinesOnly = file.Bind("ScrapGuard", "VanillaSystemLinesOnly", true,
                "Other players' games may only post the system chat lines a vanilla game sends ('X joined the ship.', 'X was left behind.', '[playerNumN] started the ship.'). Anything else (e.g. Zyrel's AutoScan posting 'Inside: 23 ≈1450' with HostOnly off) is not shown to anyone. Whitelisted players' non-scrap lines still go through. The host's own lines (every suite plugin's) are never checked.");
            BlockScrapReadoutChat = file.Bind("ScrapGuard", "BlockScrapReadoutChat", true,
                "Don't relay another player's chat line when it is only a scrap readout ('12 1450', what AutoTerminalScanClassic posts in Everyone mode). The first one is never a kick (someone could type it).");
            BlockInfoLeakChat = file.Bind("ScrapGuard", "BlockInfoLeakChat", true,
                "Drop chat (and system lines) from other players that carry what a vanilla player can't know: the interior type (Facility, Mansion, Mineshaft, modded interiors), inside enemy counts or lists, where scrap, exits, the apparatus or keys are, outside enemy counts that match no terminal scan they could have made, and lines posing as the system, the host or another player ([Host], [Server], [Briefing], \"Name:\"). Scrap counts (what the terminal scan shows) stay allowed. Only automated-looking lines are dropped (labelled readouts, the same shape repeated, or right after landing), so ordinary talk like \"it's mansion\" gets through. First hit: dropped and you're warned; a repeat follows Action (Kick kicks; whitelisted players never). Works even with the scrap guard's Enabled off.");
            ScrapGuardMode = file.Bind("ScrapGuard", "Action", ScrapGuardAction.Warn,
                "What happens to a player caught by the scrap guard (a blocked scrap readout, or a known interior-info mod such as LCBridgeOverlay saying hello). Log = BepInEx log only; Warn = private note to the host, once per player per lobby; Kick = kick them. Whitelisted players are never kicked by this guard. With [Lobby] GuardMode = Kick, Warn acts as Kick.");
            ImportedFromSimpleSell = file.Bind("Migration", "ImportedFromSimpleSell", false,
                "Internal flag — do not edit. (One-time copy of the lobby, whitelist, ban and firewall settings from SimpleSell's local.simplesell.cfg, done the first time SimpleLobby runs.)");

            ImportFromSimpleSell(file);

            if (!LobbyHideDefaultMigrated.Value)
            {
                HideLobbyModTag.Value = true;
                LobbyHideDefaultMigrated.Value = true;
            }

            if (!OvertimeWhitelistAdded.Value)
            {
                string commands = (WhitelistedCommands.Value ?? "").Trim();
                bool hasOvertime = commands.Split(',').Any(x =>
                {
                    string name = x.Trim().ToLowerInvariant();
                    return name == "overtime" || name == "ot";
                });
                if (!hasOvertime)
                {
                    WhitelistedCommands.Value = commands.Length == 0 ? "overtime" : commands + ", overtime";
                }
                OvertimeWhitelistAdded.Value = true;
            }

            if (!BuyWhitelistAdded.Value)
            {
                string commands = (WhitelistedCommands.Value ?? "").Trim();
                HashSet<string> present = new HashSet<string>(commands.Split(',').Select(x => x.Trim().ToLowerInvariant()));
                foreach (string command in new[] { "buy", "credits" })
                {
                    bool hasCommand = command == "credits"
                        ? present.Contains("credits") || present.Contains("cr")
                        : present.Contains(command);
                    if (!hasCommand)
                    {
                        commands = commands.Length == 0 ? command : commands + ", " + command;
                    }
                }
                WhitelistedCommands.Value = commands;
                BuyWhitelistAdded.Value = true;
            }
        }

        private static void ImportFromSimpleSell(ConfigFile file)
        {
            if (ImportedFromSimpleSell.Value)
            {
                return;
            }

            bool saveOnConfigSet = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                string path = Path.Combine(Paths.ConfigPath, "local.simplesell.cfg");
                int changed = 0;
                if (File.Exists(path))
                {
                    Dictionary<(string, string), string> values = ReadCfg(path);
                    foreach (ConfigDefinition definition in file.Keys.ToList())
                    {
                        if (definition.Section == "Migration" || definition.Section == "ScrapGuard")
                        {
                            continue;
                        }
                        // From [General] only the command prefix is copied.
                        if (definition.Section == "General" && definition.Key != "CommandPrefix")
                        {
                            continue;
                        }
                        if (values.TryGetValue((definition.Section, definition.Key), out string value))
                        {
                            ConfigEntryBase entry = file[definition];
                            if (entry.GetSerializedValue() != value)
                            {
                                entry.SetSerializedValue(value);
                                changed++;
                            }
                        }
                    }
                    Plugin.Logger.LogInfo(string.Format("[Migration] copied {0} changed setting(s) from local.simplesell.cfg ", changed)
                        + string.Format("(whitelist {0}, bans {1}).", Count(WhitelistedPlayers.Value), Count(BannedPlayers.Value)));
                }
                else
                {
                    Plugin.Logger.LogInfo("[Migration] no local.simplesell.cfg: starting with SimpleLobby's defaults.");
                }
                PlayerJoinLog.MigrateFromSimpleSell();
                ImportedFromSimpleSell.Value = true;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError(string.Format("[Migration] couldn't import SimpleSell's settings: {0}", e));
            }
            finally
            {
                file.SaveOnConfigSet = saveOnConfigSet;
                file.Save();
            }
        }

        private static int Count(string list)
        {
            return (list ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        internal static Dictionary<(string, string), string> ReadCfg(string path)
        {
            Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                    {
                        values[(section, line.Substring(0, separator).Trim())] = line.Substring(separator + 1).Trim();
                    }
                }
            }
            return values;
        }
    }
}
