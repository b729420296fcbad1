namespace SimpleLobby.Features
{
    /// <summary>What a flagged scrap spawn does.</summary>
    internal enum ScrapGuardAction
    {
        /// <summary>
        /// Options range from only logging, to warning, to kicking the player.
        /// </summary>
        Log,
        Warn,
        Kick,
    }
}
