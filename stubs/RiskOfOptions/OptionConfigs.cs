// Stand-in for Risk Of Options' option settings (RiskOfOptions.OptionConfigs): plain fields.
using System;
using TMPro;

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public string name = "";
        public string description = "";
        public string category = "";
        public bool restartRequired;
    }

    public class CheckBoxConfig : BaseOptionConfig
    {
    }

    public class IntFieldConfig : BaseOptionConfig
    {
    }

    public class IntSliderConfig : BaseOptionConfig
    {
        public int min;
        public int max;
    }

    public class FloatFieldConfig : BaseOptionConfig
    {
        public string FormatString = "{0}";
    }

    public class SliderConfig : BaseOptionConfig
    {
        public float min;
        public float max;
        public string FormatString = "{0}";
    }

    public class InputFieldConfig : BaseOptionConfig
    {
        [Flags]
        public enum SubmitEnum
        {
            OnExit = 1,
            OnSubmit = 2,
        }

        public SubmitEnum submitOn;
        public TMP_InputField.LineType lineType;
    }

    public class ColorOptionConfig : BaseOptionConfig
    {
    }

    public class KeyBindConfig : BaseOptionConfig
    {
    }

    public class ChoiceConfig : BaseOptionConfig
    {
    }
}
