/*
 * Covers the session as a whole: standing down when an outdated companion plugin is loaded, the
 * config menu, the suite notice, crew list and body fixes, late-join lobby handling, late-sync of
 * run state to a mid-run joiner, the session log file with its pruning, and trust granted to a
 * client. Several tests change static plugin state or Harmony patches and restore them in finally
 * blocks so that later tests start clean. Some tests switch the harness to a pure client with id 5
 * to check the joiner's side of a message.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using SimpleLobby.Patches;
using Steamworks;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static SimpleLobby.Tests.Game;
using Object = UnityEngine.Object;

namespace SimpleLobby.Tests
{
    public class SessionTests
    {
        public SessionTests() => Host();

        private static GameNetworkManager Gnm => GameNetworkManager.Instance;
        private static StartMatchLever Lever => Object.FindObjectOfType<StartMatchLever>();

        /// <summary>
        /// Total of all Harmony prefixes, postfixes, transpilers and finalizers currently applied,
        /// used to check how many patches a load added.
        /// </summary>
        private static int PatchCount() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .Sum(i => i.Prefixes.Count + i.Postfixes.Count + i.Transpilers.Count + i.Finalizers.Count);

        // A remote client sends a named message of some other mod; with GuardMode Kick it is kicked.
        private static void KickForModdedTraffic(ulong clientId)
        {
            // Kick mode is set first, so a named message from another mod gets the sender kicked.
            ModConfig.GuardMode.Value = GuardEnforcement.Kick;
            Net.ReceiveMessage(clientId, "OtherMod.Hello", new byte[] { 1 });
        }

        [Fact]
        public void A2_an_old_SimpleSell_makes_SimpleLobby_stand_down_with_a_notice_once_hosting()
        {
            // The plugin's static Logger is saved so it can be restored after the reload below.
            PropertyInfo[] statics = new[] { "Logger" }
                .Select(n => typeof(Plugin).GetProperty(n, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)).ToArray();
            object[] kept = statics.Select(p => p.GetValue(null)).ToArray();
            int before = PatchCount();
            // Registers an older companion plugin. Loading must then add exactly one patch, the
            // stand-down notice, and nothing else.
            Chainloader.AddPlugin("local.simplesell", "SimpleSell", "0.1.39");
            try
            {
                Chainloader.Load<Plugin>();
                Assert.Equal(before + 1, PatchCount());
                Assert.True(Logged("SimpleLobby stands down"));
                // The notice reaches chat only once hosting starts and a few seconds pass.
                Host();
                Engine.Run(5);
                Assert.True(Said("SimpleLobby is off: this SimpleSell is older than 0.1.40"));
            }
            finally
            {
                Chainloader.PluginInfos.Remove("local.simplesell");
                for (int i = 0; i < statics.Length; i++) statics[i].SetValue(null, kept[i]);
                // Removes the notice postfix that the reload added.
                new Harmony("tests").Unpatch(AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.StartHost)),
                    AccessTools.Method(typeof(StandDownNotice), nameof(StandDownNotice.Postfix)));
            }
        }

        [Fact]
        public void A3_every_setting_but_the_internal_flags_is_in_the_LethalConfig_menu_once()
        {
            // Every config entry except those described as Internal must appear exactly once in
            // the menu.
            var entries = Game.Plugin.Config.Keys.Select(k => Game.Plugin.Config[k]).Where(e => !e.Description.Description.StartsWith("Internal")).ToList();
            Assert.Equal(entries.Count, LethalConfigManager.Items.Count);
            Assert.All(entries, e => Assert.Single(LethalConfigManager.Items, i => i.Entry == e));
        }

        [Fact]
        public void A4_the_suite_line_is_posted_once_the_host_is_up()
        {
            Assert.Single(Chat, l => l.Contains("Simple Suite by LannoDor: 1/5 plugins loaded (missing: SimpleSell"));
        }

        // Depends on the host's chat commands (HUDManager.SubmitChat_performed -> CommandRouter.Route).
        [Fact]
        public void B7_lobby_log_shows_the_recent_notable_events()
        {
            // Bob's kick for modded traffic is what the lobby log is expected to report.
            KickForModdedTraffic(Join("Bob", BobId));
            HUDManager.Instance.Type("/lobby log");
            Assert.True(Said("1 kick(s)"));
            Assert.True(Said(" kick Bob"));
        }

        [Fact]
        public void D1_a_Steam_user_who_never_connects_leaves_the_crew_list()
        {
            Join("Alice", AliceId);
            // A Steam member who never connects must not show in the crew list, which keeps only
            // connected, visible slots.
            SteamMatchmaking.MemberJoins(Gnm.currentLobby.Value, new Friend { Id = 76561190000000999UL, Name = "Stranger" });
            PlayerListSlot[] slots = Object.FindObjectOfType<QuickMenuManager>().playerListSlots;
            Assert.Equal(new[] { "Host", "Alice" }, slots.Where(s => s.isConnected && s.slotContainer.activeSelf).Select(s => s.username));
        }

        [Fact]
        public void D2_the_body_of_a_player_who_died_and_left_is_shown_again()
        {
            ulong alice = Join("Alice", AliceId);
            PlayerControllerB p = RemoteClient.Player(alice);
            p.KillPlayer();
            RemoteClient.Leave(alice);
            // After a dead player leaves, every body renderer except the first-person arms is
            // re-enabled.
            Assert.All(p.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r != p.thisPlayerModelArms), r => Assert.True(r.enabled));
            Assert.False(p.thisPlayerModelArms.enabled);
        }

        // Vanilla marks slots 0..connectedPlayersAmount present; a player above that, left unmarked in
        // a client's view, is marked by SlotGapFix.
        [Fact]
        public void D3_a_player_above_a_gap_is_marked_present_when_someone_joins()
        {
            // After Alice and Bob leave, Carol sits above a gap. Her flag is cleared to mimic a
            // client's view, and Dave's join has to set it again.
            ulong alice = Join("Alice", AliceId), bob = Join("Bob", BobId);
            PlayerControllerB carol = RemoteClient.Player(Join("Carol", CarolId));
            RemoteClient.Leave(alice);
            RemoteClient.Leave(bob);
            carol.isPlayerControlled = false;
            Join("Dave", 76561190000000104UL);
            Assert.True(carol.isPlayerControlled);
        }

        // With KeepSteamLobby, late join is on from the start (/lobby late on); without it, late join is
        // switched on in orbit from the settings menu and the 2-second watch reopens the lobby.
        [Fact]
        public void E1_late_join_keeps_the_lobby_closed_on_the_moon_and_open_in_orbit_or_reopens_it()
        {
            // Runs once with the Steam lobby kept and once without, starting each pass from a
            // fresh host.
            foreach (bool keep in new[] { true, false })
            {
                Host();
                ModConfig.KeepSteamLobby.Value = keep;
                ModConfig.AllowLateJoin.Value = keep;
                HUDManager.Instance.Type("/lobby friends");
                SteamId lobby = Gnm.currentLobby.Value.Id;
                Lever.StartGame();
                // A kept lobby stays but is closed on the moon, and an unkept one is gone.
                Assert.Equal(keep, Gnm.currentLobby.HasValue);
                if (keep) Assert.False(Gnm.currentLobby.Value.Joinable);
                Round.ShipLeave();
                Engine.Run(6);
                Assert.True(Round.inShipPhase);
                ModConfig.AllowLateJoin.Value = true;
                // Late join is switched on in orbit, and two and a half seconds covers the
                // two-second watch. The kept lobby keeps its id while the other is a new one, both
                // joinable and friends-only.
                Engine.Run(2.5f);
                Assert.Equal(keep, Gnm.currentLobby.Value.Id == lobby);
                Assert.True(Gnm.currentLobby.Value.Joinable);
                Assert.Equal("true", Gnm.currentLobby.Value.GetData("joinable"));
                Assert.Equal("friends", Gnm.currentLobby.Value.Visibility);
            }
        }

        [Fact]
        public void E2_a_mid_run_joiner_gets_the_run_state_keeps_the_weather_and_a_clean_slot()
        {
            ModConfig.AllowLateJoin.Value = true;
            ulong alice = Join("Alice", AliceId);
            Lever.StartGame();
            RemoteClient.Leave(alice);
            Round.ShipLeave();
            Engine.Run(6);
            // Weather is captured before Bob joins. His join must not reroll it or mark his slot
            // as disconnected mid-game.
            LevelWeatherType[] weather = Round.levels.Select(l => l.currentWeather).ToArray();
            ulong bob = Join("Bob", BobId);
            Assert.False(RemoteClient.Player(bob).disconnectedMidGame);
            Assert.Equal(weather, Round.levels.Select(l => l.currentWeather));
            // After 1.6 seconds exactly one late-sync named message has gone to Bob.
            Engine.Run(1.6f);
            WireMessage sync = Assert.Single(Net.Wire, m => m.Kind == "named" && m.Name == "SimpleSell.LateSync" && m.To == bob);

            // The joiner's side: a pure client running SimpleLobby takes the host's state.
            Net.StartClient(5);
            // Now acting as client 5. The started flag is reset and level 0 is given a different
            // weather, so applying the message has to restore both.
            Gnm.Singleton_OnClientConnectedCallback(5);
            Gnm.gameHasStarted = false;
            Round.levels[0].currentWeather = weather[0] == LevelWeatherType.Rainy ? LevelWeatherType.Foggy : LevelWeatherType.Rainy;
            Net.CustomMessagingManager.InvokeNamedMessage(XXHash.Hash32("SimpleSell.LateSync"), 0, new FastBufferReader(sync.Data));
            Assert.True(Gnm.gameHasStarted);
            Assert.Equal(weather, Round.levels.Select(l => l.currentWeather));
        }

        [Fact]
        public void H1_the_session_log_has_start_ship_event_kick_and_end()
        {
            string dir = Path.Combine(ConfigDir, "SimpleLobby", "logs");
            for (int i = 0; i < 31; i++)
            {
                // Thirty-one old log files with rising write times. After hosting adds one,
                // pruning keeps thirty.
                string old = Path.Combine(dir, $"2020-01-01_0000{i:00}_old.jsonl");
                File.WriteAllText(old, "{}\n");
                File.SetLastWriteTimeUtc(old, new System.DateTime(2020, 1, 1).AddMinutes(i));
            }
            Host();
            Assert.Equal(30, Directory.GetFiles(dir, "*.jsonl").Length);

            string lobby = Gnm.currentLobby.Value.Id.ToString();
            ulong bob = Join("Bob", BobId), carol = Join("Carol", CarolId);
            RemoteClient.Rpc(carol, Round, "SetDoorsClosedServerRpc", true);
            KickForModdedTraffic(bob);
            HUDManager.Instance.Type("/ban Carol");
            Gnm.Disconnect();
            // The session file is found by the last six characters of the lobby id.
            string file = Assert.Single(Directory.GetFiles(dir, "*_" + lobby[^6..] + ".jsonl"));
            string[] lines = File.ReadAllLines(file);
            Assert.StartsWith("{\"t\":", lines[0]);
            Assert.Contains("\"e\":\"session_start\"", lines[0]);
            Assert.Contains(lines, l => l.Contains("\"e\":\"ship\"") && l.Contains("\"name\":\"Carol\"") && l.Contains("\"what\":\"doors closed\""));
            Assert.Contains(lines, l => l.Contains("\"e\":\"kick\"") && l.Contains("\"name\":\"Bob\""));
            Assert.Contains(lines, l => l.Contains("\"e\":\"ban\"") && l.Contains("\"name\":\"Carol\""));
            Assert.Contains("\"e\":\"session_end\"", lines[^1]);
            // Bob's guard kick and Carol's ban make the two kicks counted at session end.
            Assert.Contains("\"kicks\":2", lines[^1]);
        }

        [Fact]
        public void I1_a_trusted_client_may_pull_the_lever_and_grab_equipment_before_the_start()
        {
            // Runs as client 5 to check the client side of trust.
            Net.StartClient(5);
            Gnm.Singleton_OnClientConnectedCallback(5);
            PlayerControllerB me = Gnm.localPlayerController;
            GrabbableObject Item(bool scrap)
            {
                var go = new GameObject(scrap ? "Scrap" : "Flashlight");
                go.AddComponent<NetworkObject>().Spawn();
                var o = go.AddComponent<GrabbableObject>();
                o.itemProperties.isScrap = scrap;
                return o;
            }
            // Counts RPCs this client sent to the server.
            int Sent(string rpc) => Net.Wire.Count(m => m.To == NetworkManager.ServerClientId && m.Name == rpc);
            void Tell(bool trusted)
            {
                var w = new FastBufferWriter(1, Unity.Collections.Allocator.Temp);
                w.WriteValueSafe(trusted);
                // Feeds the trusted flag to the client as the host's named message would.
                Net.CustomMessagingManager.InvokeNamedMessage(XXHash.Hash32("SimpleLobby.Trusted"), 0, new FastBufferReader(w));
            }
            void Try(bool trusted)
            {
                Engine.Frame();
                Assert.Equal(trusted, Lever.triggerScript.interactable);
                Lever.StartGame();
                // Tries to grab a piece of equipment, then scrap.
                foreach (bool scrap in new[] { false, true })
                {
                    me.hoveringOverItem = Item(scrap);
                    me.BeginGrabObject();
                }
            }
            Try(false);
            // Untrusted, neither the lever nor any grab reaches the server.
            Assert.Equal(0, Sent("StartGameServerRpc") + Sent("GrabObjectServerRpc"));
            Tell(true);
            Try(true);
            // Trusted, the lever fires once, and only the equipment grab is sent, since scrap is
            // not grabbed before the start.
            Assert.Equal(1, Sent("StartGameServerRpc"));
            Assert.Equal(1, Sent("GrabObjectServerRpc"));
            Tell(false);
            // Revoking trust disables the lever again on the next frame.
            Engine.Frame();
            Assert.False(Lever.triggerScript.interactable);
        }
    }
}
