using HarmonyLib;

namespace SimpleLobby.Features
{
    // [Firewall]: the game's own server RPCs for landing, takeoff, purchases, routing and furniture.
    internal static class ShipGuards
    {
        internal static int Install(Harmony h) => 0;

        internal static void Reset() { }
    }
}
