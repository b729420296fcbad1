using HarmonyLib;
using Unity.Netcode;

namespace SimpleLobby.Patches
{
    /*
     * Once the Steam lobby has been created, the lobby tag setting is
     * applied to it.
     */
    [HarmonyPatch(typeof(GameNetworkManager), "SteamMatchmaking_OnLobbyCreated")]
    internal static class LobbyCreatedPatch
    {
        [HarmonyPostfix]
        static void Postfix(Steamworks.Result result, Steamworks.Data.Lobby lobby)
        {
            try
            {
                // A failed lobby creation has no lobby to tag.
                if (result != Steamworks.Result.OK)
                {
                    return;
                }

                if (ModConfig.HideLobbyModTag.Value)
                {
                    SimpleLobby.Features.LobbyTagFeature.Apply(true, lobby);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogError($"[LobbyCreatedPatch] {ex}");
            }
        }
    }

    /*
     * Tells the host in chat that SimpleLobby is switched off because the
     * installed SimpleSell is too old.
     */
    internal static class StandDownNotice
    {
        /// <summary>
        /// No HarmonyPostfix attribute is shown here, so this runs only where it is attached by
        /// hand.
        /// </summary>
        internal static void Postfix()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Only the host's chat gets the notice, and clients stay silent.
                if (nm == null || !nm.IsHost)
                {
                    return;
                }

                // a short delay, so the line is not sent before the chat is ready
                SimpleLobby.Core.CoroutineRunner.Instance.StartCoroutine(Say());
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogError($"[StandDownNotice] {ex}");
            }
        }

        private static System.Collections.IEnumerator Say()
        {
            // This is the four-second wait the call site refers to.
            yield return new UnityEngine.WaitForSeconds(4f);

            ChatUtil.Send(
                "⚠ SimpleLobby is off: this SimpleSell is older than 0.1.40 "
                + "and still runs its own lobby features. Update SimpleSell.", false);
        }
    }
}
