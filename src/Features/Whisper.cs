/*
 * Sends host-made notices to a single player. To shows the notice in the host's own chat when the
 * target is the host. For anyone else it builds a reliable client RPC on the HUD aimed only at
 * that client. The RPC is sent only after a cached reflection check confirms the handler for the
 * hash exists. Style wraps every notice in the same colour tags.
 */
using System;
using HarmonyLib;
using Unity.Netcode;

namespace SimpleLobby.Features
{
    internal static class Whisper
    {
        /// <summary>
        /// Must match the handler name that Available looks up and the id used in both send calls.
        /// </summary>
        internal const uint AddTextMessageClientRpcHash = 1568596901;

        /// <summary>
        /// Null until the first lookup, then cached so the reflection check and its warning happen
        /// once.
        /// </summary>
        static bool? _ok;
        internal static bool Available
        {
            get
            {
                if (_ok == null)
                {
                    _ok = AccessTools.Method(typeof(HUDManager), "__rpc_handler_" + AddTextMessageClientRpcHash) != null;
                    if (_ok == false)
                        Plugin.Logger.LogWarning(
                            "[Whisper] HUDManager has no __rpc_handler_" + AddTextMessageClientRpcHash +
                            " in this game build: private messages are disabled (they'd be logged only).");
                }
                return _ok.Value;
            }
        }

        internal static string Style(string text)
        {
            return "<color=#ff6a4d>[Lobby Guard]</color> <color=#ffd9a0>" + text + "</color>";
        }

        /// <summary>
        /// Returns false when not server, with no HUD, empty text, a missing handler, an unspawned
        /// HUD object, an unconnected client or any exception; it returns true once the message is
        /// sent or shown locally.
        /// </summary>
        internal static bool To(ulong clientId, string text, bool echoToHost = true)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                HUDManager hud = HUDManager.Instance;
                if (nm == null || !nm.IsServer || hud == null || string.IsNullOrEmpty(text)) return false;

                string shown = Style(text);
                string who = LobbyGuard.ResolveName(clientId);

                // The host target gets a local chat line only, with no RPC and no echo.
                if (clientId == nm.LocalClientId)
                {
                    hud.AddChatMessage(shown, "", -1, false);
                    return true;
                }

                if (!Available || hud.NetworkObject == null || !hud.NetworkObject.IsSpawned ||
                    !nm.ConnectedClients.ContainsKey(clientId))
                {
                    Plugin.Logger.LogInfo($"[Whisper] not delivered to {who} ({clientId}): {text}");
                    return false;
                }

                var rpcParams = new ClientRpcParams
                {
                    Send = new ClientRpcSendParams { TargetClientIds = new[] { clientId } }
                };

                // The previous stage is restored in finally, so the HUD is left as it was even if
                // the write throws.
                NetworkBehaviour.__RpcExecStage old = hud.__rpc_exec_stage;
                hud.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
                try
                {
                    FastBufferWriter w = hud.__beginSendClientRpc(AddTextMessageClientRpcHash, rpcParams, RpcDelivery.Reliable);
                    // The payload is a bool followed by the string, and it must follow the order
                    // the handler reads.
                    bool displayMessageSound = true;
                    w.WriteValueSafe(in displayMessageSound);
                    w.WriteValueSafe(shown, false);
                    hud.__endSendClientRpc(ref w, AddTextMessageClientRpcHash, rpcParams, RpcDelivery.Reliable);
                }
                finally
                {
                    hud.__rpc_exec_stage = old;
                }

                Plugin.Logger.LogInfo($"[Whisper] -> {who} ({clientId}): {text}");
                // The host sees a grey-prefixed copy marking who alone received it.
                if (echoToHost)
                    hud.AddChatMessage("<color=#8a8a8a>(to " + who + " only)</color> " + shown, "", -1, false);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[Whisper] {ex}");
                return false;
            }
        }
    }
}
