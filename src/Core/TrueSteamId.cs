using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using Netcode.Transports.Facepunch;
using Unity.Netcode;

namespace SimpleLobby.Core
{
    // The Steam ID a connection actually belongs to, straight from the
    // transport, for callers that only have a client id.
    //
    // Reading from the transport rather than from player data is the
    // point: a client that hasn't finished sync still has a real Steam
    // identity, and a client that forges one is still the same person on
    // the same connection.
    internal static class TrueSteamId
    {
        private static bool _warned;
        private static bool _whyLogged;

        internal static ulong For(ulong clientId)
        {
            try
            {
                // A null config entry, before config binds, means verification stays on.
                if (ModConfig.VerifySteamIdentity != null && !ModConfig.VerifySteamIdentity.Value)
                {
                    // Operator opt-out: callers fall back to the reported IDs.
                    return 0UL;
                }
                var nm = NetworkManager.Singleton;
                // The host's own connection has no transport-side Steam lookup here, so it reports
                // 0 like any other unknown.
                if (nm == null || !nm.IsServer || clientId == nm.LocalClientId)
                {
                    return 0UL;
                }

                var transport = nm.NetworkConfig?.NetworkTransport as FacepunchTransport;
                if (transport == null)
                {
                    return Fail("transport is not FacepunchTransport");
                }
                var map = nm.ConnectionManager?.ClientIdToTransportIdMap;
                if (map == null)
                {
                    return Fail("no ClientIdToTransportIdMap");
                }
                // A client not yet mapped, or already gone, lands here; 0 tells callers to fall
                // back.
                if (!map.TryGetValue(clientId, out var transportId))
                {
                    return Fail($"client {clientId} not in ClientIdToTransportIdMap"
                        + $" ({map.Count} entries)");
                }
                var clients = transport.connectedClients;
                if (clients == null)
                {
                    return Fail("transport has no connectedClients table");
                }
                if (!clients.TryGetValue(transportId, out var client) || client == null)
                {
                    return Fail($"transport id {transportId} (client {clientId}) not in connectedClients "
                        + $"(keys: {string.Join(",", clients.Keys)})");
                }
                // Guards against a stale table entry that belongs to a different connection.
                if (client.connection.Id != transportId)
                {
                    return Fail($"connection id {client.connection.Id} != transport id {transportId}");
                }
                if (!client.steamId.IsValid)
                {
                    return Fail($"steamId {client.steamId.Value} not valid for transport id {transportId}");
                }
                return client.steamId.Value;
            }
            catch (Exception ex)
            {
                // The exception warning is logged once per process, while Fail's note is reset
                // each session.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Logger.LogWarning(
                        "[Identity] couldn't read Steam identities on this game version; using the IDs clients report (as before). "
                        + ex.GetType().Name + ": " + ex.Message);
                }
                return 0UL;
            }
        }

        // Overload for call sites that have the player but not the raw id.
        // Prefers the transport; only falls back to the claimed ID when
        // there is no connection to ask.
        internal static ulong Of(PlayerControllerB player)
        {
            if (player == null)
            {
                return 0UL;
            }
            // actualClientId is used as given; if it is stale, For returns 0 and the claimed ID
            // decides.
            var truth = For(player.actualClientId);
            if (truth != 0UL)
            {
                return truth;
            }
            return Reported(player.actualClientId, player);
        }

        // --- claimed identities --------------------------------------------
        // A client's self-declared Steam ID from the join handshake.
        // Only a last resort inside Best()/Of(): the transport must
        // answer first.

        // Handshake-observed claims per client, kept here rather than
        // read off player objects, which may not exist yet.
        private static readonly Dictionary<ulong, ulong> _claimedByClient = new Dictionary<ulong, ulong>();

        internal static void RememberClaim(ulong clientId, ulong claimed)
        {
            // A zero claim never overwrites an earlier non-zero one for the same client.
            if (claimed != 0UL)
            {
                _claimedByClient[clientId] = claimed;
            }
        }

        /// <summary>
        /// Call at session start; otherwise a reused client id would inherit the previous session's
        /// claim.
        /// </summary>
        internal static void ResetSession()
        {
            _claimedByClient.Clear();
            _whyLogged = false;
        }

        // A client's self-declared Steam ID: the remembered handshake claim,
        // else PlayerControllerB.playerSteamId once the player has sent its
        // values. Forgeable, so it never outranks what the connection says.
        internal static ulong Reported(ulong clientId, PlayerControllerB p)
        {
            if (_claimedByClient.TryGetValue(clientId, out var learned) && learned != 0UL)
            {
                return learned;
            }
            // playerSteamId is read only after the player has sent its values and the object
            // matches this client id.
            if (p != null && p.actualClientId == clientId && p.sentPlayerValues)
            {
                return p.playerSteamId;
            }
            return 0UL;
        }

        // What to use when the transport can't say: a claimed ID if there is
        // one, otherwise 0UL.
        internal static ulong Best(ulong clientId, PlayerControllerB p)
        {
            // Functionally the same as Of, but for callers that hold a client id and a possibly
            // null player.
            var truth = For(clientId);
            return truth != 0UL ? truth : Reported(clientId, p);
        }

        private static ulong Fail(string why)
        {
            if (!_whyLogged)
            {
                _whyLogged = true;
                Plugin.Logger.LogInfo($"[Identity] Steam identity lookup gave up: {why}.");
            }
            return 0UL;
        }

        // --- diagnosis (reads only; nothing is changed) ---------------------

        // What a connecting client claims to be: the second comma-separated
        // field of the ASCII handshake payload. Returns 0UL on anything
        // unparseable — diagnosis must never throw out of a handshake.
        internal static ulong Claimed(byte[] payload)
        {
            try
            {
                var fields = Encoding.ASCII.GetString(payload ?? Array.Empty<byte>()).Split(',');
                // A claimed 0 or a non-numeric field both yield 0, the same value as "no claim".
                return fields.Length >= 2 && ulong.TryParse(fields[1], out var id) ? id : 0UL;
            }
            catch
            {
                return 0UL;
            }
        }

        // Logs whatever is observable about one incoming join. Changes nothing.
        internal static void LogJoin(ulong clientId, ulong claimed)
        {
            var truth = For(clientId);
            if (truth == 0UL)
            {
                Plugin.Logger.LogInfo($"[Identity] client {clientId} claims {claimed}; Steam identity unavailable.");
                return;
            }
            // A claim of 0 with a known truth falls through to the warning below.
            if (truth == claimed)
            {
                Plugin.Logger.LogInfo($"[Identity] client {clientId} is {truth} (claim matches Steam).");
                return;
            }
            Plugin.Logger.LogWarning(
                $"[Identity] client {clientId} claims {claimed} but Steam says {truth}. "
                + "That is a client lying about who it is.");
        }
    }
}
