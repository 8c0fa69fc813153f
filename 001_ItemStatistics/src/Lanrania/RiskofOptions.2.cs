using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ItemStatistics;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace Lanrania
{
    static class RiskofOptions
    {
        internal const string RooGuid = "com.rune580.riskofoptions";
        internal static bool enabled => Chainloader.PluginInfos.ContainsKey(RooGuid);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetSprite(Sprite sprite) => RiskOfOptions.ModSettingsManager.SetModIcon(sprite);

        internal static void SetSpriteDefaultIcon()
        {
            try
            {
                var executingDirectory = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName;
                var tex = new Texture2D(256, 256);
                if (tex.LoadImage(File.ReadAllBytes(Path.Combine(executingDirectory, "icon.png"))))
                {
                    RiskOfOptions.ModSettingsManager.SetModIcon(Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)));
                }
                else
                {
                    log.error("Failed to load icon.png");
                }
            }
            catch (Exception e)
            {
                log.error("Failed to load icon.png\n" + e);
            }
        }

        internal static void AddOption(ConfigEntryBase entry) => AddOption(entry, string.Empty, string.Empty, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddOption(ConfigEntryBase entry, string categoryName = "", string name = "", bool restartRequired = false)
        {
            var type = entry.SettingType;

            RiskOfOptions.Options.BaseOption option;
            //@formatter:off
            if (type == typeof(float)) {
                if (!(entry.Description.AcceptableValues is BepInEx.Configuration.AcceptableValueRange<float>)) {
                    var floatEntry = (ConfigEntry<float>)entry;
                    var floatConfig = new FloatFieldConfig { FormatString = "{0:f2}", description = entry.DescWithDefault("{0:f2}") };
                    option = new FloatFieldOption(floatEntry, floatConfig);
                } else {
                    var floatEntry = (ConfigEntry<float>)entry;
                    var floatConfig = new SliderConfig {
                        min = ((AcceptableValueRange<float>)entry.Description.AcceptableValues).MinValue,
                        max = ((AcceptableValueRange<float>)entry.Description.AcceptableValues).MaxValue,
                        FormatString = "{0:f2}",
                        description = entry.DescWithDefault("{0:f2}")
                    };
                    option = new SliderOption(floatEntry, floatConfig);
                }
            }
            else if (type == typeof(string)) { option = new StringInputFieldOption((ConfigEntry<string>)entry, new InputFieldConfig { submitOn = InputFieldConfig.SubmitEnum.OnExitOrSubmit, lineType = TMP_InputField.LineType.SingleLine }); }
            else if (type == typeof(bool)) { option = new CheckBoxOption((ConfigEntry<bool>)entry, new CheckBoxConfig()); }
            else if (type == typeof(int)) { option = new IntFieldOption((ConfigEntry<int>)entry, new IntFieldConfig()); }
            else if (type == typeof(Color)) { option = new ColorOption((ConfigEntry<Color>)entry, new ColorOptionConfig()); }
            else if (type == typeof(KeyboardShortcut)) { option = new KeyBindOption((ConfigEntry<KeyboardShortcut>)entry, new KeyBindConfig()); }
            else if (type.IsEnum) { option = new ChoiceOption(entry, new ChoiceConfig()); }
            else option = null;
            //@formatter:on
            if (option is null) return;

            var config = option.GetConfig();
            config.category = categoryName;
            config.name = name;
            config.restartRequired = restartRequired;
            if (config.description == "")
                config.description = entry.DescWithDefault();


            try
            {
                RiskOfOptions.ModSettingsManager.AddOption(option);
            }
            catch (Exception e)
            {
                log.error($"AddOption {entry.Definition} failed\n{e}");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddOption(ConfigEntry<float> entry, float min, float max, string format = "{0:f2}", string categoryName = "")
        {
            var config = new SliderConfig
            {
                min = min,
                max = max,
                FormatString = format,
                category = categoryName,
                description = entry.DescWithDefault(format),
            };

            var option = new SliderOption(entry, config);
            RiskOfOptions.ModSettingsManager.AddOption(option);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddIntSlider(ConfigEntry<int> entry, int min, int max, string categoryName = "")
        {
            var config = new IntSliderConfig
            {
                min = min,
                max = max,
                category = categoryName,
                description = entry.DescWithDefault()
            };

            var option = new IntSliderOption(entry, config);
            RiskOfOptions.ModSettingsManager.AddOption(option);
        }

        private static string DescWithDefault(this ConfigEntryBase entry, string format = "{0}") => string.Format("{1}\n[Default: " + format + "]", entry.DefaultValue, entry.Description.Description);
    }
}
