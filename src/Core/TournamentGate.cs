using System;
using System.Reflection;
using Unity.Netcode;

namespace SimpleLobby.Core
{
    // Tournament-mode gate, the host half: while SimpleHQ reports its
    // tournament as active, mod commands are refused.
    //
    // SimpleHQ is an optional dependency, wired by reflection: this resolves
    // the static property SimpleHQ.TournamentInfo.Active. Without SimpleHQ
    // the gate is inert and commands run as always. Never throws — a failed
    // resolve or a call failure keeps the gate inert.
    internal static class TournamentGate
    {
        internal const string Refusal = "Tournament mode: mod commands are off until the run ends.";

        private static bool _looked;
        private static Func<bool> _hostActive;

        // Host-side only.
        internal static bool Active
        {
            get
            {
                var nm = NetworkManager.Singleton;
                // Clients always see false, whatever SimpleHQ reports.
                return nm != null && nm.IsHost && HostActive();
            }
        }

        private static bool HostActive()
        {
            // Resolution happens once per process: if SimpleHQ loads after the first query, the
            // gate stays inert until restart.
            if (!_looked)
            {
                _looked = true;
                try
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (asm.GetName().Name != "SimpleHQ") { continue; }
                        var prop = asm.GetType("SimpleHQ.TournamentInfo")
                            ?.GetProperty("Active", BindingFlags.Public | BindingFlags.Static);
                        var get = prop?.GetGetMethod();
                        if (get == null) { break; }   // signature changed — gate stays inert
                        // CreateDelegate throws if the getter does not return bool; the catch
                        // below leaves _hostActive null.
                        _hostActive = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), get);
                        break;
                    }
                }
                catch (Exception ex) { Plugin.Logger.LogError($"[TournamentGate] {ex}"); }
            }
            // A throwing getter counts as inactive, so commands stay allowed.
            try { return _hostActive != null && _hostActive(); }
            catch { return false; }
        }
    }
}
