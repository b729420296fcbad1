using System;
using HarmonyLib;
using SimpleLobby.Core;
using SimpleLobby.Features;
using Unity.Netcode;

namespace SimpleLobby.Patches
{
    /*
     * A hosted session begins when the ship scene starts on the host and ends
     * when it goes; the session state of every part is reset at the start.
     */
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class SessionStartPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsHost) return;
                LobbyGuard.Reset();
                InfoLeakGuard.ResetSession();
                ItemFirewall.Reset();
                PlayerJoinLog.ResetSession();
                JoinGuard.Reset();
                LateJoin.ResetForNewSession();
                LobbyLog.SessionStart();
                LateJoin.StartWatch();
                SuiteAnnounce.MaybeAnnounce(PluginInfo.Guid);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[SessionStartPatch] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    internal static class SessionEndPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            try
            {
                LobbyLog.SessionEnd("left the lobby");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[SessionEndPatch] {ex}");
            }
        }
    }

    /*
     * On a client running SimpleLobby: once connected, it listens for the
     * host's late-join state and whitelist perks.
     */
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Singleton_OnClientConnectedCallback))]
    internal static class ClientConnectedPatch
    {
        [HarmonyPostfix]
        static void Postfix(ulong clientId)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || nm.IsServer || clientId != nm.LocalClientId) return;
                LateJoinSync.Register();
                WhitelistPerks.Register();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[ClientConnectedPatch] {ex}");
            }
        }
    }

    /*
     * KeepSteamLobby: at the first landing the host keeps its Steam lobby,
     * only closed, instead of leaving it.
     */
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.LeaveLobbyAtGameStart))]
    internal static class KeepSteamLobbyPatch
    {
        [HarmonyPrefix]
        static bool Prefix(GameNetworkManager __instance)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (!LateJoin.KeepLobby || nm == null || !nm.IsHost || !__instance.currentLobby.HasValue) return true;
                __instance.SetLobbyJoinable(false);
                LateJoin.ResetPushState();
                Plugin.Logger.LogInfo("[LateJoin] kept the Steam lobby at the first landing (closed until orbit).");
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[KeepSteamLobbyPatch] {ex}");
                return true;
            }
        }
    }
}
