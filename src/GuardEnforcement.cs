namespace SimpleLobby
{
    /// <summary>What the lobby guard does with modded network traffic.</summary>
    internal enum GuardEnforcement
    {
        /// <summary>
        /// Warn only alerts. The firewall and desk beam-block stay active.
        /// </summary>
        Warn,
        Kick,
    }
}
