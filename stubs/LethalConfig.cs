// Stand-in for the optional LethalConfig settings menu: the items it is given, kept as the menu
// would show them.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        public static readonly List<ConfigItems.BaseConfigItem> Items = new List<ConfigItems.BaseConfigItem>();
        public static void AddConfigItem(ConfigItems.BaseConfigItem item) => Items.Add(item);
    }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        public ConfigEntryBase Entry { get; }
        public string Section => Entry.Definition.Section;
        public string Name => Entry.Definition.Key;
        /// <summary>
        /// The requiresRestart flag is dropped in this stub, whereas LethalConfig keeps it on the
        /// item so its menu can mark settings that need a restart.
        /// </summary>
        protected BaseConfigItem(ConfigEntryBase entry, bool requiresRestart) { Entry = entry; }
    }

    public class BoolCheckBoxConfigItem : BaseConfigItem { public BoolCheckBoxConfigItem(ConfigEntry<bool> e, bool requiresRestart) : base(e, requiresRestart) { } }
    public class IntInputFieldConfigItem : BaseConfigItem { public IntInputFieldConfigItem(ConfigEntry<int> e, bool requiresRestart) : base(e, requiresRestart) { } }
    public class FloatInputFieldConfigItem : BaseConfigItem { public FloatInputFieldConfigItem(ConfigEntry<float> e, bool requiresRestart) : base(e, requiresRestart) { } }
    public class TextInputFieldConfigItem : BaseConfigItem { public TextInputFieldConfigItem(ConfigEntry<string> e, bool requiresRestart) : base(e, requiresRestart) { } }
    public class IntSliderConfigItem : BaseConfigItem { public IntSliderConfigItem(ConfigEntry<int> e, bool requiresRestart) : base(e, requiresRestart) { } }
    public class EnumDropDownConfigItem<T> : BaseConfigItem where T : System.Enum { public EnumDropDownConfigItem(ConfigEntry<T> e, bool requiresRestart) : base(e, requiresRestart) { } }
}
