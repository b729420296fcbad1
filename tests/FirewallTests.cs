using System.Linq;
using BepInEx.Logging;
using SimpleLobby.Core;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static SimpleLobby.Tests.Game;

namespace SimpleLobby.Tests
{
    // [Firewall]: the game's own server RPCs from other players (landing, takeoff, purchases,
    // routing, furniture).
    public class FirewallTests
    {
        private readonly int _mark;
        private readonly ulong _alice, _bob;

        public FirewallTests()
        {
            Host();
            _mark = ManualLogSource.Lines.Count;
            _alice = Join("Alice", AliceId);
            _bob = Join("Bob", BobId);
        }

        private static StartMatchLever Lever => Object.FindObjectOfType<StartMatchLever>();
        private static Terminal Term => Object.FindObjectOfType<Terminal>();
        private bool Log(string text) => ManualLogSource.Lines.Skip(_mark).Any(l => l.Contains(text));
        private static void Move(ulong id, float x) => RemoteClient.Player(id).transform.position = new Vector3(x, 0, 0);
        private static int Slot(ulong id) => (int)RemoteClient.Player(id).playerClientId;

        // The host lands and takes off again: the game has started, the ship is back in orbit.
        private static void HostStartsAndLeaves()
        {
            Lever.StartGame();
            Round.ShipLeave();
            Engine.Run(6);
        }

        [Fact]
        public void F1_Landing_needs_the_senders_own_lever_pull_near_the_lever()
        {
            ModConfig.FirewallLogAllowed.Value = true;
            HostStartsAndLeaves();
            RemoteClient.Rpc(_alice, Lever, "PlayLeverPullEffectsServerRpc", true);
            RemoteClient.Rpc(_bob, Round, "StartGameServerRpc");
            Assert.True(Log("REFUSED StartGameServerRpc from Bob") && Log("did not pull the lever"));
            Move(_alice, 30);
            RemoteClient.Rpc(_alice, Round, "StartGameServerRpc");
            Assert.True(Log("REFUSED StartGameServerRpc from Alice") && Log("not at the lever"));
            Assert.False(Round.shipHasLanded);

            Move(_alice, 0);
            RemoteClient.Rpc(_alice, Round, "StartGameServerRpc");
            Assert.True(Round.shipHasLanded);
            Assert.True(Log("ALLOWED StartGameServerRpc from Alice"));
            Assert.False(PersistedIdList.Bans.Contains(BobId));
        }

        [Fact]
        public void F1_Leverless_landing_is_forged_and_bans_unless_BanLeverlessStart_is_off()
        {
            HostStartsAndLeaves();
            Engine.Run(20);   // the host's pull is now outside LeverPullWindowSeconds
            RemoteClient.Rpc(_alice, Round, "StartGameServerRpc");
            Assert.True(Log("FORGED StartGameServerRpc from Alice") && Log("nobody pulled the lever"));
            Assert.True(PersistedIdList.Bans.Contains(AliceId));
            Assert.Contains(AliceId.ToString(), ModConfig.BannedPlayers.Value);

            ModConfig.BanLeverlessStart.Value = false;
            RemoteClient.Rpc(_bob, Round, "StartGameServerRpc");
            Assert.True(Log("REFUSED StartGameServerRpc from Bob"));
            Assert.False(PersistedIdList.Bans.Contains(BobId));
            Assert.False(Round.shipHasLanded);
        }

        [Fact]
        public void I1_Whitelisted_pre_start_lever_pull_and_landing_are_accepted_others_forged()
        {
            PersistedIdList.Whitelist.Add(AliceId, "Alice");
            // The host's pull that the join guard holds back does not start the game.
            ulong carol = RemoteClient.Join("Carol", CarolId, reportIn: false);
            Lever.StartGame();
            RemoteClient.Rpc(_bob, Lever, "PlayLeverPullEffectsServerRpc", true);
            Assert.True(Log("FORGED PlayLeverPullEffectsServerRpc from Bob") && Log("before the host started the game"));
            Assert.True(PersistedIdList.Bans.Contains(BobId));
            Assert.False(Lever.leverHasBeenPulled);
            RemoteClient.ReportIn(carol, CarolId);
            Engine.Frame();

            RemoteClient.Rpc(_alice, Lever, "PlayLeverPullEffectsServerRpc", true);
            RemoteClient.Rpc(_alice, Round, "StartGameServerRpc");
            Assert.True(Lever.leverHasBeenPulled && Round.shipHasLanded);
            Assert.True(Log("whitelisted Alice") && Log("started the game before the host: accepted"));
            Assert.False(PersistedIdList.Bans.Contains(AliceId));
        }

        [Fact]
        public void F1_Takeoff_needs_the_senders_own_id_near_the_lever()
        {
            Lever.StartGame();
            RemoteClient.Rpc(_bob, Round, "EndGameServerRpc", 0);
            Assert.True(Log("FORGED EndGameServerRpc from Bob") && Log("spoofed player id 0"));
            Move(_alice, 30);
            RemoteClient.Rpc(_alice, Round, "EndGameServerRpc", Slot(_alice));
            Assert.True(Log("REFUSED EndGameServerRpc from Alice"));
            Assert.True(Round.shipHasLanded);

            Move(_alice, 0);
            RemoteClient.Rpc(_alice, Round, "EndGameServerRpc", Slot(_alice));
            Assert.True(Round.shipIsLeaving);
        }

        [Fact]
        public void F1_Purchases_need_the_terminal_and_at_most_MaxItemsPerOrder()
        {
            ModConfig.FirewallLogAllowed.Value = true;
            Move(_alice, 30);
            RemoteClient.Rpc(_alice, Term, "BuyItemsServerRpc", new[] { 1 }, 50, 0);
            RemoteClient.Rpc(_alice, Round, "BuyShipUnlockableServerRpc", 1, 40);
            Assert.True(Log("REFUSED BuyItemsServerRpc from Alice") && Log("REFUSED BuyShipUnlockableServerRpc from Alice"));
            Move(_alice, 0);
            RemoteClient.Rpc(_alice, Term, "BuyItemsServerRpc", new int[13], 50, 0);
            Assert.True(Log("13 items in one order (max 12)"));
            Assert.Empty(Term.orderedItemsFromTerminal);
            Assert.Equal(60, Term.groupCredits);

            RemoteClient.Rpc(_alice, Term, "BuyItemsServerRpc", new[] { 1, 2 }, 50, 0);
            Assert.Equal(new[] { 1, 2 }, Term.orderedItemsFromTerminal);
            Assert.True(Log("ALLOWED BuyItemsServerRpc from Alice"));
            RemoteClient.Rpc(_alice, Round, "BuyShipUnlockableServerRpc", 1, 40);
            Assert.Equal(40, Term.groupCredits);
            Assert.Contains(Object.FindObjectsOfType<PlaceableShipObject>(), o => o.name == "Cupboard");
        }

        [Fact]
        public void F1_Routing_needs_the_terminal_and_a_real_level()
        {
            ModConfig.FirewallLogAllowed.Value = true;
            Move(_alice, 30);
            RemoteClient.Rpc(_alice, Round, "ChangeLevelServerRpc", 1, 60);
            Move(_alice, 0);
            RemoteClient.Rpc(_alice, Round, "ChangeLevelServerRpc", 9, 60);
            Assert.True(Log("not at the terminal") && Log("no level #9"));
            Assert.Equal(0, Round.currentLevelID);

            RemoteClient.Rpc(_alice, Round, "ChangeLevelServerRpc", 2, 60);
            Assert.Equal(2, Round.currentLevelID);
            Assert.True(Log("ALLOWED ChangeLevelServerRpc from Alice") && Log("route to 56 Vow"));
        }

        [Fact]
        public void F1_Furniture_stays_in_the_ship_room_and_the_terminal_is_not_stored()
        {
            Round.BuyShipUnlockableServerRpc(1, 60);
            NetworkObject cupboard = Object.FindObjectOfType<PlaceableShipObject>().GetComponent<NetworkObject>();
            NetworkObject terminal = Term.GetComponent<NetworkObject>();
            Build(_alice, "PlaceShipObjectServerRpc", new Vector3(30, 0, 0), Vector3.zero, cupboard, Slot(_alice));
            Assert.True(Log("REFUSED PlaceShipObjectServerRpc from Alice") && Log("outside the ship room"));
            Assert.Equal(Vector3.zero, cupboard.transform.position);
            Build(_alice, "PlaceShipObjectServerRpc", new Vector3(9, 0, 0), Vector3.zero, cupboard, Slot(_alice));
            Assert.Equal(new Vector3(9, 0, 0), cupboard.transform.position);
            Build(_bob, "PlaceShipObjectServerRpc", new Vector3(2, 0, 0), Vector3.zero, cupboard, Slot(_alice));
            Assert.True(Log("FORGED PlaceShipObjectServerRpc from Bob"));

            Build(_alice, "StoreObjectServerRpc", terminal, Slot(_alice));
            Assert.True(Log("REFUSED StoreObjectServerRpc from Alice") && Log("the terminal can't be stored"));
            Assert.True(terminal.gameObject.activeSelf);
            Build(_alice, "StoreObjectServerRpc", cupboard, Slot(_alice));
            Assert.False(cupboard.gameObject.activeSelf);
        }

        [Fact]
        public void F1_Enabled_off_checks_none()
        {
            ModConfig.FirewallEnabled.Value = false;
            Move(_alice, 30);
            RemoteClient.Rpc(_alice, Round, "StartGameServerRpc");
            RemoteClient.Rpc(_alice, Round, "ChangeLevelServerRpc", 2, 60);
            Assert.True(Round.shipHasLanded);
            Assert.Equal(2, Round.currentLevelID);
            Assert.False(Log("[RpcFirewall] REFUSED") || Log("[RpcFirewall] FORGED"));
        }

        private static void Build(ulong id, string rpc, params object[] args) =>
            RemoteClient.Rpc(id, Object.FindObjectOfType<ShipBuildModeManager>(), rpc, args);
    }
}
