// Stand-in for Risk Of Options' option widgets (RiskOfOptions.Options): each keeps its config entry and settings.
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using UnityEngine;

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        private readonly BaseOptionConfig config;

        public ConfigEntryBase Entry { get; }

        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config)
        {
            Entry = entry;
            this.config = config;
        }

        public BaseOptionConfig GetConfig() => config;
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> entry, CheckBoxConfig config) : base(entry, config)
        {
        }
    }

    public class IntFieldOption : BaseOption
    {
        public IntFieldOption(ConfigEntry<int> entry, IntFieldConfig config) : base(entry, config)
        {
        }
    }

    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> entry, IntSliderConfig config) : base(entry, config)
        {
        }
    }

    public class FloatFieldOption : BaseOption
    {
        public FloatFieldOption(ConfigEntry<float> entry, FloatFieldConfig config) : base(entry, config)
        {
        }
    }

    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> entry, SliderConfig config) : base(entry, config)
        {
        }
    }

    public class StringInputFieldOption : BaseOption
    {
        public StringInputFieldOption(ConfigEntry<string> entry, InputFieldConfig config) : base(entry, config)
        {
        }
    }

    public class ColorOption : BaseOption
    {
        public ColorOption(ConfigEntry<Color> entry, ColorOptionConfig config) : base(entry, config)
        {
        }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> entry, KeyBindConfig config) : base(entry, config)
        {
        }
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase entry, ChoiceConfig config) : base(entry, config)
        {
        }
    }
}
