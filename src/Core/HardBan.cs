/*
 * Decides whether a SteamID is hard-banned by deriving a 20-byte PBKDF2 hash of its decimal text
 * with a fixed salt and comparing the hex form against Prints. Each ID's result is cached under a
 * lock.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SimpleLobby.Core
{
    // Hard-ban check by SteamID. IDs are compared as salted PBKDF2 hashes,
    // and every banned entry gets the same neutral display name.
    internal static class HardBan
    {
        private const int Iter = 20000;
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("SimpleLobby.HB.v1");
        private static readonly Dictionary<ulong, bool> Cache = new Dictionary<ulong, bool>();
        private static readonly string[] Prints =
        {
            "e4884fb2986fafcb79b0ea1e3f1e411150c16df9",
        };

        internal static string NameOf(ulong id) => "hard-banned";

        internal static bool Is(ulong id)
        {
            // Zero is never banned and never cached.
            if (id == 0) return false;
            lock (Cache)
            {
                // With 20000 iterations per derivation, the cache means each ID is hashed only
                // once.
                if (Cache.TryGetValue(id, out bool c)) return c;
                string h;
                using (var der = new Rfc2898DeriveBytes(Encoding.ASCII.GetBytes(id.ToString()), Salt, Iter))
                {
                    var sb = new StringBuilder();
                    // Twenty bytes formatted as "x2" give 40 lowercase hex characters, matching
                    // the form of the Prints entries.
                    foreach (byte b in der.GetBytes(20)) sb.Append(b.ToString("x2"));
                    h = sb.ToString();
                }
                bool hit = false;
                foreach (string p in Prints) if (p == h) hit = true;
                Cache[id] = hit;
                return hit;
            }
        }

        internal static ulong Match(ulong real, ulong claimed)
        {
            if (Is(real)) return real;
            // The real ID wins when both match, and 0 means neither matched.
            return Is(claimed) ? claimed : 0;
        }
    }
}
