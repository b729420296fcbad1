using System.Collections.Generic;
using HarmonyLib;

namespace SimpleLobby.Features
{
    // The join guard: who may join, decided at connection approval.
    internal static class JoinGuard
    {
        private static readonly HashSet<ulong> _refused = new HashSet<ulong>();

        internal static int Install(Harmony h) => 0;

        internal static void Reset() => _refused.Clear();

        // Whether the join guard refused that client.
        internal static bool WasRefused(ulong clientId) => _refused.Contains(clientId);
    }
}
