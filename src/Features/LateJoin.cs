using System;
using System.Collections;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using HarmonyLib;
using SimpleLobby.Core;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SimpleLobby.Features
{
    // Mid-run join. With AllowLateJoin on, the lobby opens while the host is in
    // orbit, which is the window between jobs, and closes again the moment the
    // host drops back down to a moon. The window is the host's phase alone.
    internal static class LateJoin
    {
        /// <summary>
        /// Last joinable state sent to Steam; Refresh compares against it to skip repeat pushes and
        /// repeat chat notices.
        /// </summary>
        private static bool _lastPushed;
        private static Coroutine _watch;
        /// <summary>
        /// True while a CreateLobbyAsync request is pending, so Refresh from Watch every 2 seconds
        /// cannot start a second request.
        /// </summary>
        private static bool _reopening;
        private static float _lastTry;
        private static int _failures;
        private const int MaxFailures = 3;

        internal static bool Enabled
        {
            get { return ModConfig.AllowLateJoin.Value && !TournamentGate.Active; }
        }

        internal static bool KeepLobby
        {
            get { return ModConfig.KeepSteamLobby != null && ModConfig.KeepSteamLobby.Value; }
        }

        private static bool IsHost
        {
            get
            {
                NetworkManager net = NetworkManager.Singleton;
                return net != null && net.IsHost;
            }
        }

        // Host is in orbit: in the ship phase, with no level load or leave in flight.
        internal static bool InOrbit()
        {
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null)
                {
                    return false;
                }
                return sor.inShipPhase
                    && !sor.beganLoadingNewLevel
                    && !sor.shipIsLeaving
                    && !sor.travellingToNewLevel
                    && !sor.firingPlayersCutsceneRunning;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[LateJoin.InOrbit] " + e);
                return false;
            }
        }

        // In orbit with the feature on: the only time the lobby should be open.
        internal static bool WindowOpen()
        {
            return Enabled && InOrbit();
        }

        // Does the host hold a Steam lobby handle? This reads the HANDLE and not
        // the Lobby data: a handle with no id is not a lobby.
        internal static bool SteamLobbyExists()
        {
            try
            {
                Lobby? held = GameNetworkManager.Instance?.currentLobby;
                // A held Lobby whose id is 0 counts as no lobby, so a cleared or default handle
                // reads as absent.
                return held.HasValue && held.Value.Id.Value != 0;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[LateJoin.SteamLobbyExists] " + e);
                return false;
            }
        }

        // Pushes the joinable state to Steam when it changed, or always when forced.
        // With no lobby left and the window open, a new one is opened instead.
        internal static void Refresh(bool force = false, bool announce = true)
        {
            try
            {
                GameNetworkManager gnm = GameNetworkManager.Instance;
                if (gnm == null || gnm.disableSteam || !IsHost || !gnm.gameHasStarted)
                {
                    return;
                }
                bool open = WindowOpen();
                if (!SteamLobbyExists())
                {
                    // With no lobby there is nothing pushed, so once a new lobby appears the next
                    // Refresh pushes its state.
                    _lastPushed = false;
                    if (open)
                    {
                        Reopen();
                    }
                    return;
                }
                // Unforced calls push only on a change, so Watch polling every 2 seconds leaves
                // Steam alone in steady state.
                if (!force && open == _lastPushed)
                {
                    return;
                }
                _lastPushed = open;
                gnm.SetLobbyJoinable(open);
                Plugin.Logger.LogInfo("[LateJoin] Steam lobby " + (open ? "OPEN (in orbit)" : "closed") + ".");
                // Forced pushes stay silent in chat, and so do callers that ask for no notice; only a
                // real closed-to-open change announces itself.
                if (open && !force && announce)
                {
                    ChatUtil.Send("Lobby open: friends can join while we're in orbit.");
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[LateJoin.Refresh] " + e);
            }
        }

        // Forget the last pushed state so the next refresh pushes again.
        internal static void ResetPushState()
        {
            _lastPushed = false;
        }

        // Covers the host's own transitions, where no player-added or left event
        // fires: orbit -> moon (round start) and moon -> orbit (leave / autopilot).
        internal static void StartWatch()
        {
            try
            {
                if (!IsHost)
                {
                    return;
                }
                // Restarting replaces the old loop, so two calls never leave two watchers
                // refreshing at once.
                if (_watch != null)
                {
                    CoroutineRunner.Instance.StopCoroutine(_watch);
                }
                _watch = CoroutineRunner.Instance.StartCoroutine(Watch());
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[LateJoin.StartWatch] " + e);
            }
        }

        private static IEnumerator Watch()
        {
            // The loop ends on its own when the round object is gone or hosting stops, and clears
            // the handle so StartWatch sees no watcher.
            while (StartOfRound.Instance != null && IsHost)
            {
                yield return new WaitForSecondsRealtime(2f);
                Refresh();
            }
            _watch = null;
        }

        // The first landing leaves the Steam lobby behind. Open a new lobby for
        // this session, at most once every 20 seconds and up to MaxFailures times.
        internal static void Reopen()
        {
            try
            {
                if (!ModConfig.ReopenSteamLobby.Value || _reopening || _failures >= MaxFailures)
                {
                    return;
                }
                GameNetworkManager gnm = GameNetworkManager.Instance;
                if (gnm == null || gnm.disableSteam || !gnm.isHostingGame || !IsHost)
                {
                    return;
                }
                if (SteamLobbyExists() || !WindowOpen())
                {
                    return;
                }
                // Zero means never tried, so the first attempt skips the 20-second spacing; later
                // ones wait, e.g. a try at 100s blocks until 120s.
                if (_lastTry > 0 && Time.realtimeSinceStartup - _lastTry < 20f)
                {
                    return;
                }
                _lastTry = Time.realtimeSinceStartup;
                // Set before the request so that an exception below, caught here, clears it and
                // counts one failure.
                _reopening = true;
                // Drop the stale handle before asking for a new lobby.
                gnm.SetCurrentLobbyNull();
                Plugin.Logger.LogInfo("[LateJoin] no Steam lobby left (vanilla leaves it at the first landing); opening a new one for this session.");
                // The returned task is not awaited; WaitForLobby polls SteamLobbyExists instead to
                // learn whether the lobby arrived.
                SteamMatchmaking.CreateLobbyAsync(4);
                CoroutineRunner.Instance.StartCoroutine(WaitForLobby());
            }
            catch (Exception e)
            {
                _reopening = false;
                _failures++;
                Plugin.Logger.LogError("[LateJoin.Reopen] " + e);
            }
        }

        // Waits up to 15 seconds for the new lobby to show up.
        private static IEnumerator WaitForLobby()
        {
            float until = Time.realtimeSinceStartup + 15f;
            while (Time.realtimeSinceStartup < until && !SteamLobbyExists() && StartOfRound.Instance != null)
            {
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // Cleared before every outcome below, so a timeout or an ended session never leaves
            // Reopen blocked.
            _reopening = false;
            GameNetworkManager gnm = GameNetworkManager.Instance;
            if (StartOfRound.Instance == null || !IsHost)
            {
                // The session ended while we waited: don't leave a lobby behind.
                if (SteamLobbyExists())
                {
                    gnm?.LeaveCurrentSteamLobby();
                }
                yield break;
            }
            if (!SteamLobbyExists())
            {
                // After MaxFailures misses Reopen stops trying until ResetAttempts or
                // ResetForNewSession sets the count back to zero.
                _failures++;
                if (gnm != null)
                {
                    gnm.SetCurrentLobbyNull();
                }
                Plugin.Logger.LogWarning("[LateJoin] Steam didn't give us a new lobby (attempt " + _failures + "/" + MaxFailures + ").");
                ChatUtil.Send(_failures >= MaxFailures
                    ? "Couldn't open a new lobby: Steam keeps saying no. /lobby late on to try again."
                    : "Couldn't open a new lobby yet: trying again shortly.");
                yield break;
            }
            try
            {
                // A success wipes earlier misses, so three failures must come in a row to stop
                // retries.
                _failures = 0;
                // Make sure the host itself counts as a lobby member.
                if (gnm != null && gnm.steamIdsInLobby != null && !gnm.steamIdsInLobby.Contains(SteamClient.SteamId))
                {
                    gnm.steamIdsInLobby.Add(SteamClient.SteamId);
                }
                Plugin.Logger.LogInfo("[LateJoin] new Steam lobby " + gnm?.currentLobby?.Id + " \"" + gnm?.steamLobbyName + "\" for this session.");
                // Forces the next Refresh to push; the new lobby's joinable state was never sent.
                _lastPushed = false;
                Refresh();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[LateJoin.WaitForLobby] " + e);
            }
        }

        internal static void ResetAttempts()
        {
            _failures = 0;
            _lastTry = 0f;
        }

        // A fresh game owns no lobby: forget what an aborted session left behind.
        internal static void ResetForNewSession()
        {
            _reopening = false;
            _lastTry = 0f;
            _failures = 0;
            // True rather than false, so a fresh session with the window closed matches and pushes
            // nothing until the window opens.
            _lastPushed = true;
        }

        // Why a join-screen Steam invite would be refused, or null when it would land.
        internal static string RefusalReason()
        {
            // With late join off, no refusal reason is given and the invite goes through as
            // normal.
            if (!ModConfig.AllowLateJoin.Value)
            {
                return null;
            }
            if (TournamentGate.Active)
            {
                return "SimpleHQ tournament mode is on. Late join opens again after /tournament end.";
            }
            if (!InOrbit())
            {
                return "The ship isn't in orbit right now. Try again once it's back in orbit.";
            }
            return null;
        }

        // /lobby invite: open the Steam friends list, or say why the lobby is closed.
        internal static void Invite()
        {
            try
            {
                GameNetworkManager gnm = GameNetworkManager.Instance;
                if (gnm == null || gnm.disableSteam)
                {
                    ChatUtil.Send("This is a LAN game: there is no Steam lobby to invite into.");
                    return;
                }
                if (!SteamLobbyExists())
                {
                    ChatUtil.Send(Status());
                    return;
                }
                // Before the game starts the lobby is the normal pre-game one and invites pass;
                // after that only the orbit window allows them.
                if (gnm.gameHasStarted && !WindowOpen())
                {
                    ChatUtil.Send(Status());
                    return;
                }
                gnm.InviteFriendsUI();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[LateJoin.Invite] " + e);
            }
        }

        internal static string Status()
        {
            if (!ModConfig.AllowLateJoin.Value)
            {
                return "Late join: OFF. /lobby late on to let friends join while we're in orbit.";
            }
            if (TournamentGate.Active)
            {
                return "Late join: ON, but closed while SimpleHQ tournament mode is on.";
            }
            GameNetworkManager gnm = GameNetworkManager.Instance;
            if (gnm != null && gnm.disableSteam)
            {
                return InOrbit()
                    ? "Late join: ON (LAN). Joining by IP works while we're in orbit."
                    : "Late join: ON (LAN), closed until we're back in orbit.";
            }
            // Reasons are checked in order: pending request, reopen disabled, failure limit, then
            // orbit state.
            if (!SteamLobbyExists())
            {
                if (_reopening)
                {
                    return "Late join: ON. Opening a new Steam lobby for this session, give it a moment.";
                }
                if (!ModConfig.ReopenSteamLobby.Value)
                {
                    return "Late join: ON, but there is no Steam lobby (vanilla leaves it at the first landing) and ReopenSteamLobby is off in the config.";
                }
                if (_failures >= MaxFailures)
                {
                    return "Late join: ON, but Steam refused a new lobby. /lobby late on to try again.";
                }
                return InOrbit()
                    ? "Late join: ON. A new Steam lobby is about to open."
                    : "Late join: ON. The Steam lobby reopens when we're back in orbit.";
            }
            return InOrbit()
                ? "Late join: ON. Lobby is OPEN right now (in orbit). /lobby invite to send invites."
                : "Late join: ON. Closed until we're back in orbit.";
        }
    }
}
