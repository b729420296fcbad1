using System.IO;
using System.Linq;
using SimpleLobby.Core;
using SimpleLobby.Features;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static SimpleLobby.Tests.Game;

namespace SimpleLobby.Tests
{
    // The firewall's guards as remote clients meet them: their server RPCs and messages reach the host.
    public class GuardTests
    {
        public GuardTests() => Host();

        private static GrabbableObject Item(string name, Vector3 at, bool scrap = false)
        {
            var g = new GameObject(name);
            g.transform.position = at;
            g.AddComponent<NetworkObject>().Spawn();
            var item = g.AddComponent<GrabbableObject>();
            item.itemProperties = new Item { itemName = name, isScrap = scrap, canBeGrabbedBeforeGameStart = true };
            return item;
        }

        [Fact]
        public void F2_ship_controls_refuse_a_sender_outside_the_ship_or_over_the_rate_but_not_the_host()
        {
            ulong alice = Join("Alice", AliceId), bob = Join("Bob", BobId);
            RemoteClient.Player(bob).isInElevator = RemoteClient.Player(bob).isInHangarShipRoom = false;
            RemoteClient.Rpc(bob, Round, "SetDoorsClosedServerRpc", true);
            Assert.False(Round.shipDoorsClosed);
            Assert.True(Logged("REFUSED SetDoorsClosedServerRpc from Bob") && Logged("sender is not in the ship"));

            RemoteClient.Rpc(alice, Round, "SetDoorsClosedServerRpc", true);
            Assert.True(Round.shipDoorsClosed);
            for (int i = 0; i < 7; i++) RemoteClient.Rpc(alice, Round, "SetMagnetOnServerRpc", i < 6);
            Assert.True(Round.magnetOn);   // the 7th (off) was refused
            Assert.True(Logged("rate limit 6 / 5 s"));

            // The host's own call, out of the ship, goes through unchecked.
            Round.allPlayerScripts[0].isInElevator = Round.allPlayerScripts[0].isInHangarShipRoom = false;
            Net.ReceiveServerRpc(Net.LocalClientId, Round, "SetDoorsClosedServerRpc", false);
            Assert.False(Round.shipDoorsClosed);
        }

        [Fact]
        public void F3_grabs_out_of_reach_are_refused_and_the_desk_janitor_returns_stuck_items()
        {
            ulong alice = Join("Alice", AliceId);
            var p = RemoteClient.Player(alice);
            GrabbableObject far = Item("Flashlight", new Vector3(20, 0, 0)), near = Item("Shovel", new Vector3(2, 0, 0));
            RemoteClient.Rpc(alice, p, "GrabObjectServerRpc", far.NetworkObject);
            Assert.Null(far.playerHeldBy);
            Assert.Contains(Net.Wire, m => m.To == alice && m.Name == "GrabObjectClientRpc" && (bool)m.Args[0] == false);
            RemoteClient.Rpc(alice, p, "GrabObjectServerRpc", near.NetworkObject);
            Assert.Same(p, near.playerHeldBy);

            // An item left on the desk that the desk never registered goes back on the ship.
            var desk = Object.FindObjectOfType<DepositItemsDesk>();
            GrabbableObject stuck = Item("Airhorn", Vector3.zero, scrap: true);
            stuck.scrapValue = 52;
            stuck.transform.SetParent(desk.deskObjectsContainer.transform, false);
            Engine.Run(7);
            Assert.Same(Round.elevatorTransform, stuck.transform.parent);
            Assert.True(Said("Put 1 stuck item(s) from the sell desk back on the ship ($52)"));
        }

        [Fact]
        public void F4_forged_rpcs_ban_the_sender_but_not_a_whitelisted_one_and_only_flag_with_bans_off()
        {
            ulong alice = Join("Alice", AliceId), bob = Join("Bob", BobId);
            PersistedIdList.Whitelist.Add(AliceId, "Alice");
            var enemy = new GameObject("Jester");
            enemy.AddComponent<NetworkObject>().Spawn();
            NetworkObject enemyRef = enemy.GetComponent<NetworkObject>();
            for (int i = 0; i < 4; i++)
            {
                RemoteClient.Rpc(bob, RoundManager.Instance, "DespawnEnemyServerRpc", enemyRef);
                RemoteClient.Rpc(alice, RoundManager.Instance, "DespawnEnemyServerRpc", enemyRef);
            }
            Engine.Run(2);
            Assert.True(enemyRef.IsSpawned);
            Assert.True(PersistedIdList.Bans.Contains(BobId));
            Assert.DoesNotContain(bob, Net.ConnectedClientsIds);
            Assert.False(PersistedIdList.Bans.Contains(AliceId));
            Assert.Contains(alice, Net.ConnectedClientsIds);

            ModConfig.BanForgedRpc.Value = false;
            ulong carol = Join("Carol", CarolId);
            for (int i = 0; i < 4; i++) RemoteClient.Rpc(carol, RoundManager.Instance, "DespawnEnemyServerRpc", enemyRef);
            Engine.Run(2);
            Assert.True(LobbyGuard.IsFlagged(carol));
            Assert.False(PersistedIdList.Bans.Contains(CarolId));
            Assert.Contains(carol, Net.ConnectedClientsIds);
        }

        [Fact]
        public void F4_belt_bag_scrap_strikes_end_in_a_ban()
        {
            ulong bob = Join("Bob", BobId);
            var p = RemoteClient.Player(bob);
            var g = new GameObject("BeltBag");
            g.AddComponent<NetworkObject>().Spawn();
            var bag = g.AddComponent<BeltBagItem>();
            bag.playerHeldBy = p;
            GrabbableObject scrap = Item("Brass bell", new Vector3(1, 0, 0), scrap: true);
            // Attempts 0.6 s apart: every second one is more than 1 s after the one that counted.
            for (int i = 0; i < 6; i++)
            {
                RemoteClient.Rpc(bob, bag, "TryAddObjectToBagServerRpc", scrap.NetworkObject, (int)p.playerClientId);
                Assert.Empty(bag.objectsInBag);
                Assert.False(PersistedIdList.Bans.Contains(BobId));
                Engine.Run(0.6f);
            }
            RemoteClient.Rpc(bob, bag, "TryAddObjectToBagServerRpc", scrap.NetworkObject, (int)p.playerClientId);
            Assert.True(Logged("FORGED TryAddObjectToBagServerRpc") && Logged("(strike 4)"));
            Assert.True(PersistedIdList.Bans.Contains(BobId));
            Engine.Run(1);
            Assert.DoesNotContain(bob, Net.ConnectedClientsIds);
        }

        [Fact]
        public void F5_an_oversized_rpc_is_dropped_and_a_flood_is_kicked()
        {
            ulong alice = Join("Alice", AliceId), bob = Join("Bob", BobId);
            // A crafted door request padded past 16 KB never runs; the same request unpadded does.
            RemoteClient.Rpc(alice, Round, "SetDoorsClosedServerRpc", true, new byte[20000]);
            Assert.False(Round.shipDoorsClosed);
            Assert.True(Logged("[NetGuard] DROPPED a 20025-byte RPC from Alice"));
            RemoteClient.Rpc(alice, Round, "SetDoorsClosedServerRpc", true);
            Assert.True(Round.shipDoorsClosed);

            for (int i = 0; i < 1200; i++) RemoteClient.Rpc(bob, HUDManager.Instance, "AlarmHornServerRpc");
            Assert.DoesNotContain(bob, Net.ConnectedClientsIds);
            Assert.Equal("You have been kicked.", Net.DisconnectReasons[bob]);
            Assert.True(Logged("[NetGuard] KICKING Bob"));
            Assert.Contains(alice, Net.ConnectedClientsIds);
        }

        [Fact]
        public void F6_other_mods_messages_flag_the_sender_and_sibling_handshakes_do_not()
        {
            ulong alice = Join("Alice", AliceId), bob = Join("Bob", BobId), carol = Join("Carol", CarolId);
            Net.ReceiveMessage(alice, "SomeMod_Hello", new byte[4]);
            Net.ReceiveMessage(bob, "SimpleSuite.Hello", new byte[4]);
            Net.ReceiveMessage(carol, null, new byte[4]);
            Assert.True(LobbyGuard.IsFlagged(alice));
            Assert.True(Said("Alice is running networked mods (named message)"));
            Assert.False(LobbyGuard.IsFlagged(bob));
            Assert.True(Said("Carol is running networked mods (unnamed message)"));
            // The session log, sealed when the host leaves, holds the sibling's handshake.
            string log = LobbyLog.CurrentPath;
            GameNetworkManager.Instance.Disconnect();
            Assert.Contains(File.ReadAllLines(log), l => l.Contains("\"handshake\"") && l.Contains("\"suite\":true") && l.Contains("Bob"));
        }

        [Fact]
        public void F7_a_private_warning_reaches_only_the_offender()
        {
            ulong alice = Join("Alice", AliceId), bob = Join("Bob", BobId);
            GrabbableObject shovel = Item("Shovel", new Vector3(5, 0, 0));
            RemoteClient.Rpc(alice, RemoteClient.Player(alice), "ThrowObjectServerRpc", shovel.NetworkObject, false, false, Vector3.zero, 0);
            Assert.True(Logged("REFUSED ThrowObjectServerRpc from Alice"));
            var whispers = Net.Wire.Where(m => m.Hash == Whisper.AddTextMessageClientRpcHash).ToList();
            var m = Assert.Single(whispers);
            Assert.Equal(alice, m.To);
            var r = new FastBufferReader(m.Data);
            r.ReadValueSafe(out bool _);
            r.ReadValueSafe(out string text);
            Assert.Contains(ItemFirewall.ItemWarning, text);
            Assert.DoesNotContain(Net.Wire, w => w.To == bob && w.Hash == Whisper.AddTextMessageClientRpcHash);
            // Shortly after, everyone is told where the shovel really is.
            Engine.Run(0.5f);
            Assert.Contains(Net.Wire, w => w.To == bob && w.Name == "ThrowObjectClientRpc");
        }
    }
}
