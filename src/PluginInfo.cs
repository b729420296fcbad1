[assembly: System.Runtime.CompilerServices.IgnoresAccessChecksTo("Assembly-CSharp")]

namespace SimpleLobby
{
    /// <summary>Mod identity, kept separate from <see cref="Plugin"/> so other files can read it.</summary>
    public static class PluginInfo
    {
        /// <summary>
        /// Plugin identity string. Changing it makes the game treat this as a different plugin.
        /// </summary>
        public const string Guid = "local.simplelobby";
        public const string Name = "SimpleLobby";
        public const string Version = "0.1.7";
    }
}
