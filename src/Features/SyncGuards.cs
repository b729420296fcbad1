using GameNetcodeStuff;
using SimpleLobby.Core;

namespace SimpleLobby.Features
{
    // Server-side guards for the two sync RPCs any remote client may call: calls from a
    // remote sender are rate limited and then handed to the shared decision.
    internal static class SyncUnlockablesGuard
    {
        // SyncShipUnlockablesServerRpc
        internal static bool Prefix()
        {
            // Any exception lets the RPC run as vanilla would, so a fault in the guard never
            // blocks the call.
            try
            {
                // Host-local calls pass untouched; only a remote sender is limited.
                if (!RpcFirewall.Remote(out ulong sender, out PlayerControllerB p)) return true;
                string why = RpcFirewall.OverRate(sender, "sync-unlockables", 3, 30f)
                    ? "rate limit 3 / 30 s (vanilla sends it once, when joining)" : null;
                // A null why means within the rate; Decide still makes the final call.
                return RpcGuards.Decide(sender, p, "SyncShipUnlockablesServerRpc", why);
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"[SyncUnlockablesGuard] {e}"); return true; }
        }
    }

    /// <summary>
    /// Same shape as the unlockables guard, with its own rate-limit key so the two counts never
    /// share a budget.
    /// </summary>
    internal static class SyncSuitsGuard
    {
        // SyncSuitsServerRpc
        internal static bool Prefix()
        {
            try
            {
                if (!RpcFirewall.Remote(out ulong sender, out PlayerControllerB p)) return true;
                string why = RpcFirewall.OverRate(sender, "sync-suits", 3, 30f)
                    ? "rate limit 3 / 30 s" : null;
                return RpcGuards.Decide(sender, p, "SyncSuitsServerRpc", why);
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"[SyncSuitsGuard] {e}"); return true; }
        }
    }
}
