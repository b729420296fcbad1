using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using SimpleLobby.Core;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleLobby.Tests
{
    // The plugin is loaded once for the run, as BepInEx loads it; each test then hosts a fresh game
    // with the default settings.
    internal static class Game
    {
        internal static Plugin Plugin;
        internal static string ConfigDir;
        /// <summary>The plugin's .cfg file as Awake left it.</summary>
        internal static string AwakeConfig;
        internal const ulong AliceId = 76561190000000101, BobId = 76561190000000102, CarolId = 76561190000000103;

        internal static void Load()
        {
            if (Plugin is object) return;
            ConfigDir = Path.Combine(Path.GetTempPath(), "simplelobby-tests-" + Guid.NewGuid().ToString("N"), "config");
            Directory.CreateDirectory(ConfigDir);
            BepInEx.Paths.ConfigPath = ConfigDir;
            File.WriteAllText(Path.Combine(ConfigDir, "local.simplesell.cfg"),
                "[Lobby]\nBannedPlayers = 76561190000000666|Mallory\nGuardMode = Kick\nAllowLateJoin = true\nWhitelistedCommands = stock, time\n[General]\nCommandPrefix = /\nSellKey = 9\n");
            File.WriteAllText(Path.Combine(ConfigDir, "SimpleSell.playerlog.txt"), "2026-12-01 20:00|76561190000000777|Oldtimer\r\n");
            ManualLogSource.Print = System.Environment.GetEnvironmentVariable("SIMPLELOBBY_LOG") == "1";
            Chainloader.AddPlugin(LethalConfigCompat.Guid, "LethalConfig", "1.4.6");
            Plugin = Chainloader.Load<Plugin>();
            AwakeConfig = File.ReadAllText(Path.Combine(ConfigDir, "local.simplelobby.cfg"));
        }

        /// <summary>A fresh hosted game, settings at their defaults.</summary>
        internal static void Host()
        {
            Load();
            GameNetworkManager.Instance?.Disconnect();
            Engine.Clear();
            foreach (var key in Plugin.Config.Keys.ToList()) Plugin.Config[key].BoxedValue = Plugin.Config[key].DefaultValue;
            ModConfig.AllowLateJoin.Value = false;
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().StartHost();
            Engine.Frame();
        }

        internal static NetworkManager Net => NetworkManager.Singleton;
        internal static StartOfRound Round => StartOfRound.Instance;
        internal static List<string> Chat => HUDManager.Instance.ChatLines;

        /// <summary>A player joins and reports in; a frame passes, so the join queue moves on.</summary>
        internal static ulong Join(string name, ulong steamId)
        {
            ulong id = RemoteClient.Join(name, steamId);
            Engine.Frame();
            return id;
        }

        internal static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));
        internal static bool Said(string text) => Chat.Any(l => l.Contains(text));
    }
}
