/*
 * Sends run state from the host to a client that connects after the game has started, and applies
 * it on that client. The host side starts a coroutine on connect that calls Send a few times, and
 * Send writes one named message in a fixed field order. The client side registers OnSync for that
 * message name, which must be registered before the host's first send arrives, and reads the
 * fields back in the same order. The first byte is a protocol number, and both sides must agree on
 * it for the payload to be used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using SimpleLobby.Core;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SimpleLobby.Features
{
    // What a client who joins mid-run is missing, sent by the host:
    //
    //   gameHasStarted
    //     The joiner's own GameNetworkManager still says the game hasn't started.
    //
    //   weather on the moons
    //     The joiner takes the host's weather for every level.
    internal static class LateJoinSync
    {
        internal const string Msg = "SimpleSell.LateSync";
        /// <summary>
        /// Written first in every message; a client whose Proto differs drops the payload unread.
        /// </summary>
        private const byte Proto = 1;

        internal static void Register()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Only a pure client registers the handler, because the host is the one sending.
                if (nm?.CustomMessagingManager == null || nm.IsHost || !nm.IsClient)
                {
                    return;
                }
                nm.CustomMessagingManager.RegisterNamedMessageHandler(Msg, OnSync);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[LateJoinSync.Register] " + e);
            }
        }

        // Host side: a player connected after the game had started, so it is
        // arriving mid-run and gets the run state.
        internal static void OnHostClientConnected(ulong clientId)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                GameNetworkManager gnm = GameNetworkManager.Instance;
                // A connect before game start is a normal lobby join and needs nothing, and the
                // host's own local client is never sent to.
                if (nm == null || !nm.IsHost || gnm == null || !gnm.gameHasStarted || clientId == nm.LocalClientId)
                {
                    return;
                }
                Plugin.Logger.LogInfo("[LateJoin] client " + clientId + " joined mid-run; sending it the run state.");
                CoroutineRunner.Instance.StartCoroutine(SendSoon(clientId));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[LateJoinSync.OnHostClientConnected] " + e);
            }
        }

        // Sent three times, spaced out, while the client stays connected. The
        // client handler is idempotent.
        private static IEnumerator SendSoon(ulong clientId)
        {
            // The waits add up, so sends go out about 1.5, 4.5 and 10.5 seconds after connect.
            foreach (float wait in new[] { 1.5f, 3f, 6f })
            {
                yield return new WaitForSecondsRealtime(wait);
                NetworkManager nm = NetworkManager.Singleton;
                // Stops as soon as this machine is no longer host or the client has left, so no
                // later attempt targets a gone id.
                if (nm == null || !nm.IsHost || !nm.ConnectedClientsIds.Contains(clientId))
                {
                    yield break;
                }
                Send(clientId);
            }
        }

        private static void Send(ulong clientId)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                StartOfRound sor = StartOfRound.Instance;
                if (nm?.CustomMessagingManager == null || sor?.levels == null)
                {
                    return;
                }
                int levelCount = sor.levels.Length;
                // The header is 11 bytes (byte, bool, int, bool, int) and each level adds a 4-byte
                // weather, so 32 leaves headroom; with 13 levels the capacity is 84 bytes for a
                // 63-byte payload.
                using (FastBufferWriter writer = new FastBufferWriter(32 + levelCount * 4, Allocator.Temp))
                {
                    byte proto = Proto;
                    // Field order here must match the read order in OnSync exactly, since the
                    // reader has no field tags.
                    writer.WriteValueSafe(in proto);
                    bool started = GameNetworkManager.Instance != null && GameNetworkManager.Instance.gameHasStarted;
                    writer.WriteValueSafe(in started);
                    writer.WriteValueSafe(in sor.currentLevelID);
                    writer.WriteValueSafe(in sor.inShipPhase);
                    writer.WriteValueSafe(in levelCount);
                    for (int i = 0; i < levelCount; i++)
                    {
                        // -1 stands in for a missing level.
                        int weather = sor.levels[i] != null ? (int)sor.levels[i].currentWeather : -1;
                        writer.WriteValueSafe(in weather);
                    }
                    // ReliableSequenced delivers each copy whole and in order, so repeated sends
                    // arrive as separate complete messages.
                    nm.CustomMessagingManager.SendNamedMessage(Msg, clientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[LateJoinSync.Send] " + e);
            }
        }

        // Client side. Idempotent: a second delivery finds everything already in
        // place and changes nothing.
        private static void OnSync(ulong sender, FastBufferReader reader)
        {
            try
            {
                reader.ReadValueSafe(out byte proto);
                if (proto != Proto)
                {
                    return;
                }
                // All fields, weathers included, are read before any game state is checked, so a
                // message is consumed in full even when it is then ignored.
                reader.ReadValueSafe(out bool gameStarted);
                reader.ReadValueSafe(out int levelId);
                reader.ReadValueSafe(out bool inShipPhase);
                reader.ReadValueSafe(out int levelCount);
                List<int> weathers = new List<int>(levelCount);
                for (int i = 0; i < levelCount; i++)
                {
                    reader.ReadValueSafe(out int w);
                    weathers.Add(w);
                }

                GameNetworkManager gnm = GameNetworkManager.Instance;
                StartOfRound sor = StartOfRound.Instance;
                if (gnm == null || sor == null)
                {
                    return;
                }

                // Runs only while the local flag is still false, so later copies skip it; the
                // invite button is disabled to match a started game.
                if (gameStarted && !gnm.gameHasStarted)
                {
                    gnm.LeaveLobbyAtGameStart();
                    gnm.gameHasStarted = true;
                    Object.FindObjectOfType<QuickMenuManager>()?.DisableInviteFriendsButton();
                    Plugin.Logger.LogInfo("[LateJoin] joined mid-run: game marked as started (items can be picked up).");
                }

                // Only take the weather while both sides are in the ship phase on
                // the same level and with the same list of moons.
                if (inShipPhase && sor.inShipPhase && sor.currentLevelID == levelId && sor.levels != null && sor.levels.Length == levelCount)
                {
                    // Counts only real changes, so a repeated message with the same weathers
                    // changes nothing.
                    int changed = 0;
                    for (int i = 0; i < levelCount; i++)
                    {
                        if (sor.levels[i] == null)
                        {
                            continue;
                        }
                        LevelWeatherType w = (LevelWeatherType)weathers[i];
                        if (sor.levels[i].currentWeather != w)
                        {
                            sor.levels[i].currentWeather = w;
                            changed++;
                        }
                    }
                    // The map screen is refreshed only when some weather changed, which keeps a
                    // second delivery free of side effects.
                    if (changed > 0)
                    {
                        sor.SetMapScreenInfoToCurrentLevel();
                        Plugin.Logger.LogInfo("[LateJoin] took the host's weather for " + changed + " moon(s).");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[LateJoinSync.OnSync] " + e);
            }
        }
    }
}
