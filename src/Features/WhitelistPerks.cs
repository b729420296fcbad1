using System;
using GameNetcodeStuff;
using SimpleLobby.Core;
using Unity.Collections;
using Unity.Netcode;

namespace SimpleLobby.Features
{
    // A whitelisted player who runs SimpleLobby too: the host tells their client it is trusted, and
    // there the lever can start the game and equipment can be grabbed before the game has started.
    // The host accepts both from whitelisted clients only (the lever guard and GrabGuard).
    internal static class WhitelistPerks
    {
        internal const string Msg = "SimpleLobby.Trusted";

        // Client side: what the host last said about this client.
        private static bool _trusted;

        internal static bool IsWhitelistedClient(ulong clientId, PlayerControllerB p)
        {
            ulong sid = TrueSteamId.Best(clientId, p);
            return sid != 0 && PersistedIdList.Whitelist.Contains(sid);
        }

        // Equipment, not scrap.
        internal static bool IsEarlyEquipment(Item props) => props != null && !props.isScrap;

        // Host: a client connected; a whitelisted one is told it is trusted.
        internal static void OnHostClientConnected(ulong clientId)
        {
            if (IsWhitelistedClient(clientId, LobbyGuard.FindByClientId(clientId))) Tell(clientId, true);
        }

        // Host: a Steam id was whitelisted or removed; its client, if here, is told.
        internal static void OnWhitelistChanged(ulong steamId, bool trusted)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsHost) return;
            foreach (ulong clientId in nm.ConnectedClientsIds)
                if (clientId != nm.LocalClientId && TrueSteamId.Best(clientId, LobbyGuard.FindByClientId(clientId)) == steamId)
                    Tell(clientId, trusted);
        }

        private static void Tell(ulong clientId, bool trusted)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm?.CustomMessagingManager == null || !nm.IsHost || clientId == nm.LocalClientId) return;
                using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp))
                {
                    w.WriteValueSafe(in trusted);
                    nm.CustomMessagingManager.SendNamedMessage(Msg, clientId, w, NetworkDelivery.ReliableSequenced);
                }
                Plugin.Logger.LogInfo($"[Whitelist] told {LobbyGuard.ResolveName(clientId)} they are {(trusted ? "trusted" : "no longer trusted")}.");
            }
            catch (Exception e) { Plugin.Logger.LogError($"[WhitelistPerks.Tell] {e}"); }
        }

        // Client side: listen for the host's word.
        internal static void Register()
        {
            try
            {
                _trusted = false;
                NetworkManager nm = NetworkManager.Singleton;
                if (nm?.CustomMessagingManager == null || nm.IsHost || !nm.IsClient) return;
                nm.CustomMessagingManager.RegisterNamedMessageHandler(Msg, (sender, reader) =>
                {
                    reader.ReadValueSafe(out bool trusted);
                    _trusted = trusted;
                    Plugin.Logger.LogInfo("[Whitelist] the host " + (trusted ? "trusts this client: lever and equipment before the start." : "no longer trusts this client."));
                });
            }
            catch (Exception e) { Plugin.Logger.LogError($"[WhitelistPerks.Register] {e}"); }
        }

        // Only on a client: the word of a lobby left earlier counts for nothing in one we host.
        private static bool Trusted => _trusted && NetworkManager.Singleton != null && !NetworkManager.Singleton.IsHost;

        private static bool TrustedBeforeStart =>
            Trusted && GameNetworkManager.Instance != null && !GameNetworkManager.Instance.gameHasStarted;

        // Stands in for every read of Item.canBeGrabbedBeforeGameStart in the grab and its tooltip.
        internal static bool CanGrabBeforeStart(Item item) =>
            item != null && (item.canBeGrabbedBeforeGameStart || (Trusted && IsEarlyEquipment(item)));

        // Every lever update on a trusted client, before the start: the lever is usable.
        internal static void LeverUpdate(StartMatchLever lever)
        {
            if (!TrustedBeforeStart || lever?.triggerScript == null) return;
            lever.triggerScript.interactable = true;
        }

        internal static void BeforeClientStartGame(StartMatchLever lever) => LeverUpdate(lever);
    }
}
