/*
 * Simulates remote clients sending chat and system lines to the host and checks what the host
 * shows locally and relays to every client over the two client RPCs. The tests cover whitelisted
 * players running allowed commands, command lines that fall back to plain chat, firewall refusal
 * of overlong or forged messages, and the scrap and info guards. A line that is blocked must be
 * absent both from the host's chat and from the relayed wire traffic, which the Relayed helper
 * searches.
 */
using System.IO;
using System.Linq;
using SimpleLobby.Core;
using SimpleLobby.Features;
using UnityEngine;
using Xunit;
using static SimpleLobby.Tests.Game;

namespace SimpleLobby.Tests
{
    public class RemoteChatTests
    {
        /// <summary>
        /// Client RPCs the host uses to relay player chat and system lines.
        /// </summary>
        private const string PlayerRelay = "AddPlayerChatMessageClientRpc", SystemRelay = "AddTextMessageClientRpc";
        private readonly ulong _alice;

        public RemoteChatTests()
        {
            Host();
            _alice = Join("Alice", AliceId);
        }

        // What the host relayed to the clients with this client RPC, as text.
        private static bool Relayed(string rpc, string text) =>
            Net.Wire.Any(w => w.Name == rpc && w.Args != null && w.Args.Length > 0 && ((string)w.Args[0]).Contains(text));

        /// <summary>
        /// Sends a system line to the host as if the given client had posted it.
        /// </summary>
        private static void SystemLine(ulong client, string text) =>
            RemoteClient.Rpc(client, HUDManager.Instance, "AddTextMessageServerRpc", text);

        [Fact]
        public void B17_a_whitelisted_player_runs_allowed_commands_as_themselves_with_replies_broadcast()
        {
            PersistedIdList.Whitelist.Add(AliceId, "Alice");
            // Only "players" is allowed for whitelisted players, so help lists just that command.
            ModConfig.WhitelistedCommands.Value = "players";

            // The "!" prefix is accepted alongside "/".
            RemoteClient.Say(_alice, "!players");
            RemoteClient.Say(_alice, "/help lobby");

            // Replies go to everyone as system lines, with Alice marked trusted, and the command
            // line itself is neither posted nor relayed as player chat.
            Assert.True(Relayed(SystemRelay, "Players: Host (host), Alice [trusted]"));
            Assert.True(Relayed(SystemRelay, "For you: /players (or ! if / doesn't work)"));
            Assert.False(Said("Alice: "));
            Assert.DoesNotContain(Net.Wire, w => w.Name == PlayerRelay);
            Assert.True(Logged("ran \"!players\" (whitelisted)"));
            // The invoker context is cleared once the command finishes, so later host replies are
            // not attributed to Alice.
            Assert.Null(ChatUtil.Invoker);
            Assert.Null(ChatUtil.InvokerName);
            Assert.False(ChatUtil.BroadcastReplies);
            string log = LobbyLog.CurrentPath;
            GameNetworkManager.Instance.Disconnect();
            Assert.Contains("\"cmd\":\"players\",\"by\":\"Alice\"", File.ReadAllText(log));
        }

        [Fact]
        public void B17_command_lines_that_may_not_run_are_plain_chat()
        {
            ulong bob = Join("Bob", BobId);
            // Each line fails a different gate: not whitelisted, command not allowed, and "!"
            // disabled by an empty alt prefix. All three go on as ordinary chat.
            RemoteClient.Say(bob, "/kick Alice");              // not whitelisted
            PersistedIdList.Whitelist.Add(AliceId, "Alice");
            RemoteClient.Say(_alice, "/kick Bob");             // kick is not in WhitelistedCommands
            ModConfig.AltCommandPrefix.Value = "";
            RemoteClient.Say(_alice, "!help lobby");           // the alt prefix is off

            Assert.True(Said("Bob: /kick Alice") && Said("Alice: /kick Bob") && Said("Alice: !help lobby"));
            Assert.True(Relayed(PlayerRelay, "/kick Alice") && Relayed(PlayerRelay, "/kick Bob"));
            Assert.NotNull(RemoteClient.Player(_alice));
            Assert.NotNull(RemoteClient.Player(bob));
            Assert.False(Said("For you"));
        }

        [Fact]
        public void F1_chat_too_long_or_with_another_players_id_is_refused_and_a_spoofed_id_is_forged()
        {
            RemoteClient.Say(_alice, "hello");
            // 81 characters is refused as too long, both as player chat and as a system line.
            RemoteClient.Say(_alice, new string('a', 81));
            SystemLine(_alice, new string('b', 81));
            // Player id 0 is not Alice's own slot, so this line is logged as forged and leads to
            // Alice being banned.
            RemoteClient.Rpc(_alice, HUDManager.Instance, "AddPlayerChatMessageServerRpc", "I am the host", 0);

            Assert.True(Said("Alice: hello") && Relayed(PlayerRelay, "hello"));
            Assert.True(Logged("[RpcFirewall] REFUSED AddPlayerChatMessageServerRpc from Alice"));
            Assert.True(Logged("[RpcFirewall] REFUSED AddTextMessageServerRpc from Alice"));
            Assert.True(Logged("[RpcFirewall] FORGED AddPlayerChatMessageServerRpc from Alice"));
            Assert.False(Said("aaaa") || Said("bbbb") || Said("I am the host"));
            Assert.False(Relayed(PlayerRelay, "aaaa") || Relayed(SystemRelay, "bbbb") || Relayed(PlayerRelay, "I am the host"));
            Assert.True(PersistedIdList.Bans.Contains(AliceId));
        }

        [Fact]
        public void G1_remote_scrap_readouts_and_non_vanilla_system_lines_reach_nobody()
        {
            // A vanilla join line passes, while a scrap total posted as a system line is dropped.
            SystemLine(_alice, "Alice joined the ship.");
            SystemLine(_alice, "Total: 23 items, value 1450");
            // A bare pair of numbers reads as a scrap count. It is held back with a notice, and in
            // the default mode Alice stays.
            RemoteClient.Say(_alice, "12 1450");

            Assert.True(Said("Alice joined the ship.") && Relayed(SystemRelay, "Alice joined the ship."));
            Assert.False(Chat.Contains("Total: 23 items, value 1450") || Relayed(SystemRelay, "Total: 23"));
            Assert.True(Said("tried to post a scrap count"));
            Assert.False(Said("Alice: 12 1450") || Relayed(PlayerRelay, "12 1450"));
            Assert.True(Logged("held back chat \"12 1450\""));
            Assert.NotNull(RemoteClient.Player(_alice));
        }

        [Fact]
        public void G1_a_repeated_scrap_readout_kicks_with_action_kick()
        {
            ModConfig.ScrapGuardMode.Value = ScrapGuardAction.Kick;
            // The first readout is tolerated. The second, in kick mode, removes Alice.
            RemoteClient.Say(_alice, "12 1450");
            Assert.NotNull(RemoteClient.Player(_alice));
            RemoteClient.Say(_alice, "13 1520");
            Assert.Null(RemoteClient.Player(_alice));
            Assert.True(Said("Kicked (scrap guard: kick)"));
        }

        [Fact]
        public void G2_info_leaks_are_dropped_even_with_the_scrap_guard_off()
        {
            // Info leaks are dropped even with the scrap guard off.
            ModConfig.ScrapGuardEnabled.Value = false;
            RemoteClient.Say(_alice, "[Host] it's a mansion");
            SystemLine(_alice, "[Server] interior: Mansion");

            Assert.False(Said("it's a mansion") || Said("interior: Mansion"));
            Assert.False(Relayed(PlayerRelay, "mansion") || Relayed(SystemRelay, "Mansion"));
            Assert.True(Said("carried info a vanilla player can't get"));

            // Seen from the ship: a true count of a compound name; a name inside it ("giant",
            // "hoarding") is neither counted nor a second name.
            for (int i = 0; i < 2; i++)
                RoundManager.Instance.SpawnedEnemies.Add(new GameObject("Kiwi").AddComponent<EnemyAI>());
            // Both spawned enemies are outside enemies, so they can be counted from the ship.
            RoundManager.Instance.SpawnedEnemies.ForEach(e => e.enemyType = new EnemyType { enemyName = "Giant Kiwi", isOutsideEnemy = true });
            Round.StartGame();
            Engine.Run(3);
            // "2" matches the true count and passes. "3" does not, and that line is held back.
            // Words from a compound name standing alone are not counted.
            RemoteClient.Say(_alice, "2 giant sapsuckers, no giant");
            RemoteClient.Say(_alice, "3 giant sapsuckers");
            RemoteClient.Say(_alice, "watch out, a hoarding bug inside");
            Assert.True(Said("Alice: 2 giant sapsuckers, no giant") && Said("Alice: watch out, a hoarding bug inside"));
            Assert.False(Said("Alice: 3 giant sapsuckers"));
        }
    }
}
