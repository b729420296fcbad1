/*
 * Drives the host's chat commands end to end by typing lines into the game's chat box and checking
 * lobby data, config values, the persisted ban and whitelist lists, chat output and the session
 * log. Each test starts from a fresh hosted lobby with Alice and Bob joined, so player counts,
 * name matches and ambiguity results all assume those two remote players plus the host. Command
 * output is checked through the chat fragments it leaves, and lines the router does not take are
 * expected to appear as ordinary "Host: ..." chat.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Steamworks.Data;
using UnityEngine;
using SimpleLobby.Core;
using SimpleLobby.Features;
using Xunit;
using static SimpleLobby.Tests.Game;

namespace SimpleLobby.Tests
{
    // B: the host's chat commands, typed through the game's own chat box.
    public class HostChatTests
    {
        /// <summary>
        /// Client ids of the two joined players, kept so tests can check who is still connected
        /// after kicks and bans.
        /// </summary>
        private readonly ulong _alice, _bob;

        /// <summary>
        /// Every test starts from the same state: the host plus Alice and Bob, which is why status
        /// reports three members.
        /// </summary>
        public HostChatTests()
        {
            Host();
            _alice = Join("Alice", AliceId);
            _bob = Join("Bob", BobId);
        }

        private static void Type(string line) => HUDManager.Instance.Type(line);
        private static Lobby Lobby => GameNetworkManager.Instance.currentLobby.Value;
        /// <summary>
        /// A client counts as present only if the network still lists it and it still has a player
        /// object; a kick has to remove both.
        /// </summary>
        private static bool Here(ulong client) => Net.ConnectedClientsIds.Contains(client) && RemoteClient.Player(client) != null;

        [Fact]
        public void B1_B2_lobby_hide_show_status_run_instead_of_chat_and_are_logged()
        {
            // A newly created lobby starts with "dmods" at "f", and hide and show move it between
            // "f" and "t".
            Assert.Equal("f", Lobby.GetData("dmods"));   // tagged vanilla when created
            Type("/lobby show");
            Assert.Equal("t", Lobby.GetData("dmods"));
            Type("/lobby hide");
            Assert.Equal("f", Lobby.GetData("dmods"));
            Type("/lobby status");
            Assert.True(Said("Lobby tag: HIDDEN"));
            // Host, Alice and Bob make three of the four slots.
            Assert.True(Said("members 3/4"));
            Assert.False(Said("Host: /lobby"));
            // A command line that runs is not posted as chat, leaves the field empty and clears
            // the typing indicator.
            Assert.Equal("", HUDManager.Instance.chatTextField.text);
            Assert.False(HUDManager.Instance.typingIndicator);

            // The path is read before disconnecting, and the command entry is only checked in the
            // file after the session ends.
            string log = LobbyLog.CurrentPath;
            GameNetworkManager.Instance.Disconnect();
            Assert.Contains("\"cmd\":\"lobby\",\"by\":\"host\"", File.ReadAllText(log));
        }

        [Fact]
        public void B3_B18_a_long_name_runs_past_vanillas_49_and_is_cut_to_255_bytes()
        {
            // "/lobby name " is 12 characters, so with 100 euro signs the line is 112 characters,
            // past vanilla's 49 but within the limit of 120. At 3 UTF-8 bytes each, 255 bytes
            // holds exactly 85 of them.
            Type("/lobby name " + new string('€', 100));   // 112 characters, 300 bytes
            Assert.Equal(120, HUDManager.Instance.chatTextField.characterLimit);
            Assert.Equal(new string('€', 85), Lobby.GetData("name"));

            // With the chat limit at 60, the 92-character line is cut to 60 characters, which
            // leaves 48 of the 80 x's once the 12-character prefix is taken off.
            ModConfig.HostChatLimit.Value = 60;
            Type("/lobby name " + new string('x', 80));
            Assert.Equal(new string('x', 48), Lobby.GetData("name"));
        }

        [Fact]
        public void B4_lobby_visibility()
        {
            Type("/lobby friends");
            Assert.Equal("friends", Lobby.Visibility);
            Type("/lobby private");
            Assert.Equal("private", Lobby.Visibility);
            Assert.False(GameNetworkManager.Instance.lobbyHostSettings.isLobbyPublic);
            Type("/lobby public");
            Assert.Equal("public", Lobby.Visibility);
        }

        [Fact]
        public void B5_lobby_late_opens_the_lobby_in_orbit()
        {
            // The lobby is only reopened in orbit, so the ship leaves and the clock runs for the
            // return before late join is switched on.
            Round.StartGame();
            Round.ShipLeave();
            Engine.Run(6f);
            Type("/lobby late on");
            Assert.True(ModConfig.AllowLateJoin.Value);
            Assert.True(Lobby.Joinable);
            Type("/lobby late off");
            Assert.False(ModConfig.AllowLateJoin.Value);
            Assert.False(Lobby.Joinable);
            Assert.True(Said("Late join: OFF"));
        }

        [Fact]
        public void B6_lobby_invite_opens_steams_overlay()
        {
            Type("/lobby invite");
            Assert.Equal(1, GameNetworkManager.Instance.inviteOverlaysOpened);
        }

        [Fact]
        public void B8_players_and_ids_with_recent_players_from_the_join_log()
        {
            Type("/players");
            // Said matches a fragment of a chat line, here the whole roster with the host marked.
            Assert.True(Said("Players: Host (host), Alice, Bob"));
            Type("/players ids");
            // Ids are listed only for players in the lobby. Past players come on a separate
            // "Recent:" line, which must not repeat Alice because she is still here.
            Assert.True(Said($"In lobby: Alice ({AliceId}), Bob ({BobId})"));
            // Players who left are listed from the join log; those here are not.
            Assert.Contains(Chat, l => l.Contains("Recent: ") && !l.Contains("Alice"));
        }

        [Fact]
        public void B9_kick()
        {
            // Names match by case-insensitive fragment, so "bo" finds Bob and nobody else.
            Type("/kick bo");
            Assert.False(Here(_bob));
            Assert.True(Here(_alice));
            Assert.True(Said("Kicked Bob."));
        }

        [Fact]
        public void B10_B11_guard_and_scrap_guard_modes()
        {
            Type("/guard kick");
            Assert.Equal(GuardEnforcement.Kick, ModConfig.GuardMode.Value);
            Type("/guard warn");
            Assert.Equal(GuardEnforcement.Warn, ModConfig.GuardMode.Value);
            Type("/guard");
            Assert.True(Said("Guard mode: Warn. Flagged: none."));

            Type("/guard scrap off");
            Assert.False(ModConfig.ScrapGuardEnabled.Value);
            Type("/guard scrap kick");
            Assert.True(ModConfig.ScrapGuardEnabled.Value);
            Assert.Equal(ScrapGuardAction.Kick, ModConfig.ScrapGuardMode.Value);
            Type("/guard scrap log");
            Assert.Equal(ScrapGuardAction.Log, ModConfig.ScrapGuardMode.Value);
        }

        [Fact]
        public void B12_whitelist_add_view_remove()
        {
            Type("/whitelist add alice");
            Assert.True(PersistedIdList.Whitelist.Contains(AliceId));
            Type("/whitelist view");
            Assert.True(Said("Whitelisted (1): Alice"));
            Type("/whitelist remove Alice");
            Assert.False(PersistedIdList.Whitelist.Contains(AliceId));
        }

        [Fact]
        public void B13_B14_B15_ban_unban_and_bans()
        {
            // With AnnounceBans on, the ban is posted to chat, and the clock runs one second so
            // the banned player is actually removed.
            ModConfig.AnnounceBans.Value = true;
            Type("/ban Alice");
            Assert.True(PersistedIdList.Bans.Contains(AliceId));
            Engine.Run(1f);
            Assert.False(Here(_alice));
            Assert.True(Said("Alice was banned by the host."));

            // Three other ways to name a target. A name that only the join log knows resolves to
            // that player's stored id, and the checks below expect the ids that these three lines
            // produce.
            Type("/ban Oldtimer");                                                   // left: the join log
            Type("/ban 76561190000000999");                                          // a bare id
            Type("/ban https://steamcommunity.com/profiles/76561190000000998");      // a profile link
            foreach (ulong id in new ulong[] { 76561190000000777, 76561190000000999, 76561190000000998 })
                Assert.True(PersistedIdList.Bans.Contains(id));
            Type("/bans");
            // Alice and the three ids added by name, bare id and profile link make four entries.
            Assert.True(Said("Banned (4): Alice"));

            // Unban matches names case-insensitively and also takes a bare id.
            Type("/unban alice");
            Type("/unban 76561190000000999");
            Assert.False(PersistedIdList.Bans.Contains(AliceId));
            Assert.False(PersistedIdList.Bans.Contains(76561190000000999));
            Assert.True(Said("Unbanned Alice."));
        }

        [Fact]
        public void B16_help_and_what_route_hands_back_goes_on_as_chat()
        {
            Type("/help");
            Assert.True(Said("SimpleLobby — /help lobby"));
            Type("/help lobby");
            Assert.True(Said("Players: /players [ids]"));
            Assert.False(Said("Host: /help"));

            // Lines the router hands back are posted as ordinary chat, so these three show up as
            // "Host: ..." lines.
            Type("/help sell");
            Type("/sell all");
            Type("hello");
            Assert.True(Said("Host: /help sell"));
            Assert.True(Said("Host: /sell all"));
            Assert.True(Said("Host: hello"));
        }

        [Fact]
        public void B_mistakes_are_answered_and_change_nothing()
        {
            // Carol joins so that "l" matches two names, Alice and Carol, while Bob has no "l".
            ulong carol = Join("Carol", CarolId);
            Type("/kick");
            Assert.True(Said("Usage: /kick <player name>"));
            // An ambiguous fragment lists every match and acts on none of them.
            Type("/kick l");
            Assert.True(Said("Ambiguous: Alice, Carol."));
            // Whitelisting Alice first shows that a whitelisted player can't be banned, whether
            // named or given by Steam id.
            Type("/whitelist add Alice");
            Type("/ban Alice");
            Assert.True(Said("Alice is whitelisted — not bannable."));
            Type($"/ban {AliceId}");
            Assert.True(Said($"Steam id {AliceId} is whitelisted — not bannable."));
            Type("/unban Zed");
            Assert.True(Said("Nobody matching \"Zed\" on the ban list."));
            Type("/lobby bogus");
            Assert.True(Said("Usage: /lobby hide | show"));
            Type("/whitelist bogus");
            Assert.True(Said("Usage: /whitelist add <name>"));
            Type("/lobby name");
            Assert.True(Said("Usage: /lobby name <new name>"));

            // The clock runs so any delayed kick would take effect. The ban list then has to be
            // empty and all three joined players still present.
            Engine.Run(3f);
            Assert.Equal(0, PersistedIdList.Bans.Count);
            Assert.True(Here(_alice) && Here(_bob) && Here(carol));
        }

        [Fact]
        public void B_SimpleHQs_tournament_refuses_every_command_but_help()
        {
            // SimpleHQ, with its tournament on: an assembly of that name with TournamentInfo.Active.
            var asm = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("SimpleHQ"), AssemblyBuilderAccess.Run);
            // Builds an in-memory assembly, with the name the gate looks for, holding a public
            // static bool property Active.
            var type = asm.DefineDynamicModule("SimpleHQ").DefineType("SimpleHQ.TournamentInfo", TypeAttributes.Public);
            var get = type.DefineMethod("get_Active", MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.SpecialName, typeof(bool), null);
            var il = get.GetILGenerator();
            // The getter pushes 1 and returns, so Active always reads true.
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Ret);
            type.DefineProperty("Active", PropertyAttributes.None, typeof(bool), null).SetGetMethod(get);
            type.CreateType();
            // Clears the gate's cached lookup so its next check scans the loaded assemblies and
            // finds the dynamic one.
            typeof(TournamentGate).GetField("_looked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            try
            {
                Type("/kick Bob");
                Assert.True(Said(TournamentGate.Refusal));
                Assert.True(Here(_bob));
                Type("/help");
                Assert.True(Said("SimpleLobby — /help lobby"));
            }
            finally
            {
                // Resets the cached host state so later tests don't inherit an active tournament.
                typeof(TournamentGate).GetField("_hostActive", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }
    }
}
