/*
 * A config entry bound to the plugin's config file when first created, read and written through
 * value or the implicit conversion.
 */
using BepInEx.Configuration;

namespace Lanrania
{
    internal class ConfigVar<T>
    {
        internal readonly ConfigEntry<T> configEntry;

        internal ConfigVar(string section, string key, T defaultValue, string description)
            : this(section, key, defaultValue, new ConfigDescription(description))
        {
        }

        internal ConfigVar(string section, string key, T defaultValue, ConfigDescription description)
        {
            configEntry = ItemStatistics.Config.configFile.Bind(section, key, defaultValue, description);
        }

        internal T value
        {
            get => configEntry.Value;
            set => configEntry.Value = value;
        }

        public static implicit operator T(ConfigVar<T> configVar) => configVar.value;
    }
}
