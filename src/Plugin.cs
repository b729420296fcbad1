/*
 * Plugin entry point. If an older SimpleSell is installed, Awake stands down and only patches
 * StandDownNotice onto StartHost. Otherwise it loads the config, applies the attribute patches,
 * installs each guard by hand and logs both counts. The patched-method count is taken before the
 * guards go in, so it covers PatchAll alone. LethalConfig registration runs only when that plugin
 * is listed in the Chainloader.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using SimpleLobby.Core;
using SimpleLobby.Features;
using SimpleLobby.Patches;

namespace SimpleLobby
{
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    [BepInDependency("local.simplesell", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(LethalConfigCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Hides the base instance Logger with a static one, so every class can log through
        /// Plugin.Logger. It is set first thing in Awake.
        /// </summary>
        internal static new ManualLogSource Logger { get; private set; }

        private void Awake()
        {
            Logger = base.Logger;
            var harmony = new Harmony(PluginInfo.Guid);

            // A SimpleSell older than 0.1.40 still runs its own lobby features: only the notice goes in.
            if (Chainloader.PluginInfos.TryGetValue("local.simplesell", out BepInEx.PluginInfo sell)
                && sell.Metadata.Version < new Version(0, 1, 40))
            {
                // On this path ModConfig is never initialised and no guard is installed.
                harmony.Patch(AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.StartHost)),
                    postfix: new HarmonyMethod(typeof(StandDownNotice), nameof(StandDownNotice.Postfix)));
                Logger.LogWarning($"SimpleSell {sell.Metadata.Version} is older than 0.1.40 and runs its own lobby features: SimpleLobby stands down.");
                return;
            }

            ModConfig.Init(Config);
            // Off every time the game starts; /lobby late on turns it on until the game quits.
            ModConfig.AllowLateJoin.Value = false;

            harmony.PatchAll(typeof(Plugin).Assembly);
            int patched = harmony.GetPatchedMethods().Count();
            // Each Install returns its own count, and the counts are summed into guards for the
            // load log.
            int guards = RpcGuards.Install(harmony) + ShipGuards.Install(harmony) + ItemFirewall.Install(harmony)
                + NetGuard.Install(harmony) + JoinGuard.Install(harmony) + ChatGuard.Install(harmony);

            if (Chainloader.PluginInfos.ContainsKey(LethalConfigCompat.Guid)) LethalConfigCompat.Register();
            Logger.LogInfo($"{PluginInfo.Name} {PluginInfo.Version} loaded: {patched} patched method(s), {guards} guard(s) installed.");
        }
    }
}
