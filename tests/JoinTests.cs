/*
 * Exercises the host's gate for joining clients: ban checks at the door and after entry, refusal
 * of a forged Steam id, the join line with its queue limit and reserved slots, timeouts for
 * joiners who never report in, late-join windows, repair of stale parent links, the lever waiting
 * on joiners, and join logging. Tests give players time either frame by frame, to follow the order
 * of admissions, or by running seconds of game time, to reach timeouts and periodic sweeps. A
 * refused client is identified by the disconnect reason the host recorded for it.
 */
using System.IO;
using System.Linq;
using SimpleLobby.Core;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static SimpleLobby.Tests.Game;

namespace SimpleLobby.Tests
{
    public class JoinTests
    {
        /// <summary>
        /// Each test starts from a bare host with no remote players.
        /// </summary>
        public JoinTests() => Host();

        /// <summary>
        /// The reason the host recorded when it disconnected the client, or null if it never
        /// refused it.
        /// </summary>
        private static string Refusal(ulong clientId) => Net.DisconnectReasons.TryGetValue(clientId, out string r) ? r : null;
        /// <summary>
        /// A client is in only once the round has mapped it to a player slot.
        /// </summary>
        private static bool In(ulong clientId) => Round.ClientPlayerList.ContainsKey(clientId);

        [Fact]
        public void C1_banned_ids_are_refused_at_the_door_and_kicked_when_already_in()
        {
            // A ban added before joining has to refuse the client at the door with the banned
            // message.
            PersistedIdList.Bans.Add(BobId, "Bob");
            ulong bob = Join("Bob", BobId);
            Assert.False(In(bob));
            Assert.Equal("You are banned from this lobby.", Refusal(bob));

            // A claimed id on the list is refused too.
            ulong sneaky = RemoteClient.Join("Bobby", CarolId, BobId);
            Assert.False(In(sneaky));

            ulong alice = Join("Alice", AliceId);
            PersistedIdList.Bans.Add(AliceId, "Alice");
            // A ban added after Alice is in takes effect on a later check, which five seconds of
            // game time are expected to reach, and the kick is announced.
            Engine.Run(5);
            Assert.False(In(alice));
            Assert.True(Said("Alice is banned: kicked."));
        }

        [Fact]
        public void C2_a_client_claiming_another_steam_id_is_refused_and_logged()
        {
            // The Steam id is Carol's and the claim is Alice's. The mismatch is refused and logged
            // with both ids.
            ulong liar = RemoteClient.Join("Liar", CarolId, AliceId);
            Assert.False(In(liar));
            Assert.Contains("different Steam ID", Refusal(liar));
            Assert.True(Logged($"claims {AliceId} but Steam says {CarolId}"));

            // With the setting off, a mismatched claim is let in.
            ModConfig.RefuseForgedSteamId.Value = false;
            Assert.True(In(RemoteClient.Join("Liar", CarolId, BobId)));
        }

        [Fact]
        public void C3_C4_joiners_wait_in_line_and_connecting_ones_hold_their_slot()
        {
            ulong alice = Join("Alice", AliceId);
            Engine.Frame();
            // Bob takes a slot but never reports in, so he stays mid-join and holds the line.
            ulong bob = RemoteClient.Join("Bob", BobId, reportIn: false);
            ulong carol = Join("Carol", CarolId);
            Assert.True(In(bob));
            Assert.False(In(carol));
            // Carol is queued rather than admitted while Bob is still joining.
            Assert.True(Net.IsPending(carol));

            // With the queue capped at one and Carol already waiting, Dave is refused as too many
            // joiners.
            ModConfig.MaxJoinQueue.Value = 1;
            ulong dave = Join("Dave", 76561190000000104);
            Assert.Equal("Too many players are joining right now. Try again in a moment.", Refusal(dave));

            // Bob reports in: Carol is let in from the line, and until she has her slot nobody
            // else gets the last one.
            RemoteClient.ReportIn(bob, BobId);
            // One frame starts admitting Carol, but she does not yet have a slot.
            Engine.Frame();
            Assert.False(In(carol));
            ulong erin = Join("Erin", 76561190000000105);
            // Erin is refused as full: host, Alice and Bob, plus the slot kept for Carol, make
            // four.
            Assert.Equal("Lobby is full!", Refusal(erin));
            Engine.Frame();
            Assert.True(In(carol) && In(alice) && In(bob));
        }

        [Fact]
        public void C3_a_joiner_with_no_free_slot_is_turned_away_alone()
        {
            // Without reserved slots, the test checks that a full lobby refuses only the extra
            // joiner.
            ModConfig.ReserveJoinSlots.Value = false;
            Join("Alice", AliceId);
            Engine.Frame();
            ulong bob = RemoteClient.Join("Bob", BobId, reportIn: false);
            ulong carol = Join("Carol", CarolId);
            RemoteClient.ReportIn(bob, BobId);
            Engine.Frame();
            // Turning off one-at-a-time lets Dave be handled at once instead of waiting in line.
            ModConfig.OneJoinAtATime.Value = false;
            ulong dave = Join("Dave", 76561190000000104);
            Assert.True(In(carol));
            Assert.False(In(dave));
            // Host, Alice, Bob and Carol fill the four slots, so Dave is refused while the server
            // keeps listening.
            Assert.Equal("Lobby is full!", Refusal(dave));
            Assert.True(Net.IsListening);
        }

        [Fact]
        public void C4_C5_a_joiner_who_never_reports_times_out_and_a_stuck_one_is_dropped()
        {
            ulong bob = RemoteClient.Join("Bob", BobId, reportIn: false);
            ulong carol = Join("Carol", CarolId);
            // Forty-one seconds passes the joining timeout for Bob, and the line then moves on to
            // Carol.
            Engine.Run(41);
            Assert.Equal("Joining timed out. Try again.", Refusal(bob));
            Assert.True(In(carol));

            // Carol reported all but the level: the line moves on, but she is dropped once stuck.
            RemoteClient.Rpc(carol, RemoteClient.Player(carol), "SendNewPlayerValuesServerRpc", CarolId);
            RemoteClient.Rpc(carol, Round, "SyncAlreadyHeldObjectsServerRpc", (int)carol);
            Engine.Run(10);
            // After ten seconds the line no longer waits on Carol, so Alice gets in.
            Assert.True(In(Join("Alice", AliceId)));
            // A further 36 seconds, 46 since her partial report, passes the stuck limit and drops
            // Carol.
            Engine.Run(36);
            Assert.False(In(carol));
            Assert.StartsWith("Joining took too long", Refusal(carol));
            HUDManager.Instance.Type("/lobby log");
            Assert.True(Said("join timed out: got a player slot but never reported in"));
        }

        [Fact]
        public void E1_a_joiner_outside_the_late_join_window_is_told_why()
        {
            ModConfig.AllowLateJoin.Value = true;
            // Starting the game puts the ship off orbit, outside the late-join window.
            Object.FindObjectOfType<StartMatchLever>().StartGame();
            ulong bob = Join("Bob", BobId);
            Assert.StartsWith("The ship isn't in orbit right now.", Refusal(bob));
            // A client id on the round's kicked list is refused with the rejoin message, ahead of
            // any other check.
            Round.KickedClientIds.Add(76561190000000104);
            Assert.Equal("You cannot rejoin after being kicked.", Refusal(Join("Dave", 76561190000000104)));

            // With late join off, any joiner after the start gets the game-started refusal.
            ModConfig.AllowLateJoin.Value = false;
            Assert.Equal("Game has already started!", Refusal(Join("Carol", CarolId)));
        }

        [Fact]
        public void C6_stale_parent_links_are_cleared_before_a_player_is_let_in()
        {
            // The child keeps its transform parent after the parent is despawned, which leaves a
            // stale parent link.
            var parent = new GameObject("Shelf");
            parent.AddComponent<NetworkObject>().Spawn();
            var child = new GameObject("Mug");
            child.transform.SetParent(parent.transform);
            child.AddComponent<NetworkObject>().Spawn();
            parent.GetComponent<NetworkObject>().Despawn(false);

            // One-at-a-time is off so Bob's join is handled immediately after Alice's failed one.
            ModConfig.OneJoinAtATime.Value = false;
            ModConfig.RepairJoinSync.Value = false;
            // Without the repair, the stale link keeps Alice from getting in. With it, Bob does.
            Assert.False(In(Join("Alice", AliceId)));
            ModConfig.RepairJoinSync.Value = true;
            Assert.True(In(Join("Bob", BobId)));
        }

        [Fact]
        public void C7_the_lever_waits_while_someone_is_joining()
        {
            // Bob holds a mid-join slot, so pulling the lever is refused with a notice.
            RemoteClient.Join("Bob", BobId, reportIn: false);
            var lever = Object.FindObjectOfType<StartMatchLever>();
            lever.StartGame();
            Assert.False(GameNetworkManager.Instance.gameHasStarted);
            Assert.False(lever.leverHasBeenPulled);
            Assert.True(Said("still connecting"));

            RemoteClient.ReportIn(1, BobId);
            Engine.Frame();
            lever.StartGame();
            Assert.True(GameNetworkManager.Instance.gameHasStarted);
        }

        [Fact]
        public void C8_H1_H2_joins_leaves_and_refusals_are_logged()
        {
            // Carol is banned so her attempt produces a join_refused entry.
            PersistedIdList.Bans.Add(CarolId, "Carol");
            string joinLog = Path.Combine(ConfigDir, "SimpleLobby.playerlog.txt");
            // Counts Alice's lines in the persistent join log, which end with "|id|name".
            int AliceLines() => File.ReadAllLines(joinLog).Count(l => l.EndsWith($"|{AliceId}|Alice"));
            int before = AliceLines();
            ulong alice = Join("Alice", AliceId);
            ulong carol = Join("Carol", CarolId);
            // Alice leaves before the 3-second sweep. The refused Carol must not have been sent
            // anything.
            RemoteClient.Leave(alice);   // before the 3-second sweep
            Assert.DoesNotContain(Net.Wire, m => m.To == carol);
            Assert.Equal(before + 1, AliceLines());
            // Rejoining in the same session adds no second line to the join log, though the
            // session log records both joins.
            Join("Alice", AliceId);      // back in the same session: still one line in the join log
            Engine.Run(7);
            Assert.Equal(before + 1, AliceLines());
            // The session log is read after disconnecting.
            GameNetworkManager.Instance.Disconnect();
            string[] log = File.ReadAllLines(Features.LobbyLog.CurrentPath);
            Assert.Equal(2, log.Count(l => l.Contains("\"e\":\"join\"")));
            Assert.Contains(log, l => l.Contains("\"e\":\"leave\""));
            Assert.Contains(log, l => l.Contains("\"e\":\"join_refused\""));
        }
    }
}
