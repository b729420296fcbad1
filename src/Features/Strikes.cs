using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace SimpleLobby.Features
{
    // Private warnings to an offender, once per key, and counted offenses that end in an auto-ban.
    internal static class Strikes
    {
        private static readonly HashSet<(ulong, string)> _warned = new HashSet<(ulong, string)>();
        private static readonly Dictionary<(ulong, string), (int count, float last)> _offenses = new Dictionary<(ulong, string), (int, float)>();

        internal static void Reset()
        {
            _warned.Clear();
            _offenses.Clear();
        }

        internal static void WarnOnce(ulong s, PlayerControllerB p, string key, string text)
        {
            if (_warned.Add((s, key))) LobbyGuard.Whisper(s, text);
        }

        // The first offense is refused with the warning; `strikes` more are forged (an auto-ban with
        // BanForgedRpc). Attempts less than 1 s after the last one that counted are one; 0 strikes never bans.
        internal static void Offense(ulong s, PlayerControllerB p, string key, string rpc, string why, string warning, int strikes)
        {
            float now = Time.realtimeSinceStartup;
            _offenses.TryGetValue((s, key), out var o);
            int count = o.count > 0 && now - o.last < 1f ? o.count : o.count + 1;
            if (count != o.count) _offenses[(s, key)] = (count, now);
            if (strikes > 0 && count > strikes)
            {
                RpcFirewall.Forged(s, p, rpc, why + " (strike " + count + ")");
                return;
            }
            RpcFirewall.Refuse(s, p, rpc, why + " (strike " + count + ")");
            WarnOnce(s, p, key, warning);
        }
    }
}
