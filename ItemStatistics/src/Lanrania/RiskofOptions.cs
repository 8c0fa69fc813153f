/*
 * Helpers that turn BepInEx config entries into Risk Of Options settings widgets and set the mod's
 * icon. AddOption picks a widget from the entry's setting type, fills in category, name, restart
 * flag and a description showing the default value, and then registers it. The typed overloads
 * build sliders with explicit bounds. Methods marked NoInlining keep their Risk Of Options calls
 * in their own bodies, which are compiled only when those methods are called.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace Lanrania
{
    internal static class RiskofOptions
    {
        internal const string RooGuid = "com.rune580.riskofoptions";

        /// <summary>
        /// True when the plugin with this guid has been loaded by the BepInEx chainloader.
        /// </summary>
        internal static bool enabled => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(RooGuid);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetSprite(Sprite sprite)
        {
            ModSettingsManager.SetModIcon(sprite);
        }

        /// <summary>
        /// Reads icon.png from this assembly's directory. LoadImage resizes the 256x256 placeholder
        /// texture to the image's size, and the sprite covers the whole texture with a centered
        /// pivot. A missing file throws from ReadAllBytes and, like a failed decode, is only
        /// logged.
        /// </summary>
        internal static void SetSpriteDefaultIcon()
        {
            try
            {
                string directory = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName;
                var texture = new Texture2D(256, 256);
                if (texture.LoadImage(File.ReadAllBytes(Path.Combine(directory, "icon.png"))))
                {
                    ModSettingsManager.SetModIcon(Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f)));
                }
                else
                {
                    log.error("Failed to load icon.png");
                }
            }
            catch (Exception e)
            {
                log.error($"Failed to load icon.png\n{e}");
            }
        }

        internal static void AddOption(ConfigEntryBase entry)
        {
            AddOption(entry, string.Empty, string.Empty, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddOption(ConfigEntryBase entry, string categoryName = "", string name = "", bool restartRequired = false)
        {
            // Unsupported setting types return without registering anything. Example: delta_time
            // has an AcceptableValueRange of 0.1 to 3, so it becomes a slider over that range
            // whose description ends in [Default: 1.00].
            Type type = entry.SettingType;
            BaseOption option;
            if (type == typeof(float))
            {
                if (entry.Description.AcceptableValues is AcceptableValueRange<float> range)
                {
                    var slider_config = new SliderConfig { min = range.MinValue, max = range.MaxValue, FormatString = "{0:f2}" };
                    slider_config.description = entry.DescWithDefault("{0:f2}");
                    option = new SliderOption((ConfigEntry<float>)entry, slider_config);
                }
                else
                {
                    var field_config = new FloatFieldConfig();
                    field_config.FormatString = "{0:f2}";
                    field_config.description = entry.DescWithDefault("{0:f2}");
                    option = new FloatFieldOption((ConfigEntry<float>)entry, field_config);
                }
            }
            else if (type == typeof(string))
            {
                // Single-line text field that commits when it loses focus or on submit.
                option = new StringInputFieldOption((ConfigEntry<string>)entry, new InputFieldConfig
                {
                    submitOn = InputFieldConfig.SubmitEnum.OnExit | InputFieldConfig.SubmitEnum.OnSubmit,
                    lineType = TMPro.TMP_InputField.LineType.SingleLine,
                });
            }
            else if (type == typeof(bool))
            {
                option = new CheckBoxOption((ConfigEntry<bool>)entry, new CheckBoxConfig());
            }
            else if (type == typeof(int))
            {
                option = new IntFieldOption((ConfigEntry<int>)entry, new IntFieldConfig());
            }
            else if (type == typeof(Color))
            {
                option = new ColorOption((ConfigEntry<Color>)entry, new ColorOptionConfig());
            }
            else if (type == typeof(KeyboardShortcut))
            {
                option = new KeyBindOption((ConfigEntry<KeyboardShortcut>)entry, new KeyBindConfig());
            }
            else if (type.IsEnum)
            {
                option = new ChoiceOption(entry, new ChoiceConfig());
            }
            else
            {
                option = null;
            }

            if (option == null)
            {
                return;
            }
            BaseOptionConfig config = option.GetConfig();
            config.category = categoryName;
            config.name = name;
            config.restartRequired = restartRequired;
            // Widgets whose config was given no description, such as check boxes or key binds,
            // fall back to the default formatted with {0}.
            if (config.description == "")
            {
                config.description = entry.DescWithDefault("{0}");
            }
            // Registration failures are logged and swallowed, unlike the typed overloads below,
            // which let exceptions propagate.
            try
            {
                ModSettingsManager.AddOption(option);
            }
            catch (Exception e)
            {
                log.error($"AddOption {entry.Definition} failed\n{e}");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddOption(ConfigEntry<float> entry, float min, float max, string format = "{0:f2}", string categoryName = "")
        {
            var config = new SliderConfig { min = min, max = max, FormatString = format };
            config.category = categoryName;
            config.description = entry.DescWithDefault(format);
            ModSettingsManager.AddOption(new SliderOption(entry, config));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddIntSlider(ConfigEntry<int> entry, int min, int max, string categoryName = "")
        {
            var config = new IntSliderConfig { min = min, max = max };
            config.category = categoryName;
            config.description = entry.DescWithDefault("{0}");
            ModSettingsManager.AddOption(new IntSliderOption(entry, config));
        }

        /// <summary>
        /// Builds the description followed by the default value, with the format spliced in as the
        /// placeholder for argument 0. Example: default 1f, format {0:f2} and description X give X,
        /// a newline, then [Default: 1.00].
        /// </summary>
        private static string DescWithDefault(this ConfigEntryBase entry, string format = "{0}")
        {
            return string.Format("{1}\n[Default: " + format + "]", entry.DefaultValue, entry.Description.Description);
        }
    }
}
