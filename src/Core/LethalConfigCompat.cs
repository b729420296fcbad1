/*
 * Hands the mod's configuration entries to LethalConfig so they appear as editable controls in its
 * in-game menu. Register walks the ModConfig entries in a fixed sequence. It wraps each entry in a
 * LethalConfig item that matches the entry's value type, mostly through four small helpers, and
 * adds it with LethalConfigManager.AddConfigItem.
 */
using System;
using System.Runtime.CompilerServices;
using LethalConfig;
using LethalConfig.ConfigItems;
using BepInEx.Configuration;

namespace SimpleLobby.Core
{
    // Registers the config entries with the optional LethalConfig GUI.
    // NoInlining keeps the LethalConfig item types from binding unless
    // Register is actually called.
    internal static class LethalConfigCompat
    {
        internal const string Guid = "ainavt.lc.lethalconfig";

        /// <summary>
        /// The widget for each entry follows its type: booleans get checkboxes, ints and floats
        /// numeric input fields, strings text fields, and the two enum settings drop-downs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            Text(ModConfig.CommandPrefix);
            Bool(ModConfig.AnnounceBans);

            Bool(ModConfig.FixCrewList);
            Bool(ModConfig.RefuseForgedSteamId);
            Bool(ModConfig.VerifySteamIdentity);
            Bool(ModConfig.ReserveJoinSlots);
            Bool(ModConfig.RefuseJoinWithoutSlot);
            Bool(ModConfig.DropStuckJoiners);
            Float(ModConfig.StuckJoinSeconds);
            Bool(ModConfig.RepairJoinSync);
            Bool(ModConfig.FixInvisibleJoiners);
            Bool(ModConfig.ReopenSteamLobby);
            Bool(ModConfig.AllowLateJoin);
            Bool(ModConfig.HideLobbyModTag);
            Bool(ModConfig.KeepSteamLobby);
            Bool(ModConfig.FixSlotGaps);
            Bool(ModConfig.OneJoinAtATime);
            Int(ModConfig.MaxJoinQueue);
            Float(ModConfig.JoinTimeoutSeconds);
            Bool(ModConfig.BlockLeverWhileJoining);

            // GuardMode is an enum entry, so it bypasses the helpers and gets a drop-down over the
            // GuardEnforcement values.
            LethalConfigManager.AddConfigItem(new EnumDropDownConfigItem<GuardEnforcement>(ModConfig.GuardMode, false));
            Text(ModConfig.WhitelistedPlayers);
            Text(ModConfig.BannedPlayers);
            Text(ModConfig.WhitelistedCommands);
            Text(ModConfig.AltCommandPrefix);
            // HostChatLimit is the one int entry shown as a slider rather than through the Int
            // helper's input field.
            LethalConfigManager.AddConfigItem(
                new IntSliderConfigItem(ModConfig.HostChatLimit, false));

            Float(ModConfig.DeskGuardRange);
            Bool(ModConfig.FirewallEnabled);
            Bool(ModConfig.BanForgedRpc);
            Bool(ModConfig.BanLeverlessStart);
            Bool(ModConfig.FirewallLogAllowed);
            Float(ModConfig.LeverPullWindowSeconds);
            Float(ModConfig.LeverRange);
            Float(ModConfig.TerminalRange);
            Int(ModConfig.MaxItemsPerOrder);
            Int(ModConfig.MaxChatLength);
            Float(ModConfig.FurnitureBoundsMargin);
            Bool(ModConfig.ItemFirewall);
            Float(ModConfig.ItemReach);
            Float(ModConfig.ItemPlaceReach);
            Float(ModConfig.ItemThrowReach);
            Float(ModConfig.ItemForgedDistance);
            Bool(ModConfig.DeskJanitor);
            Bool(ModConfig.BeltBagVanillaRule);
            Text(ModConfig.BeltBagAllowedScrap);
            Int(ModConfig.BeltBagStrikes);
            Bool(ModConfig.ScrapGuardEnabled);
            Bool(ModConfig.VanillaSystemLinesOnly);
            Bool(ModConfig.BlockScrapReadoutChat);
            Bool(ModConfig.BlockInfoLeakChat);
            // ScrapGuardMode likewise gets a drop-down, over the ScrapGuardAction values.
            LethalConfigManager.AddConfigItem(
                new EnumDropDownConfigItem<SimpleLobby.Features.ScrapGuardAction>(ModConfig.ScrapGuardMode, false));
        }

        /// <summary>
        /// One-line adapters: each wraps a typed ConfigEntry in the matching LethalConfig item and
        /// registers it, passing false as the item's second constructor argument, as every item
        /// here does.
        /// </summary>
        private static void Bool(ConfigEntry<bool> e) =>
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(e, false));

        private static void Int(ConfigEntry<int> e) =>
            LethalConfigManager.AddConfigItem(new IntInputFieldConfigItem(e, false));

        private static void Float(ConfigEntry<float> e) =>
            LethalConfigManager.AddConfigItem(new FloatInputFieldConfigItem(e, false));

        /// <summary>
        /// String settings, including the player and command lists, are edited as single free-text
        /// fields.
        /// </summary>
        private static void Text(ConfigEntry<string> e) =>
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(e, false));
    }
}
