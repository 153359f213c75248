// Stand-in for BepInEx's config entries: a typed value with a default, a description and a change event.
using System;
using System.ComponentModel;
using System.Globalization;

namespace BepInEx.Configuration
{
    public abstract partial class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return Serialize(BoxedValue);
        }

        public void SetSerializedValue(string value)
        {
            // Only the four listed exception types are caught and logged, and any other exception
            // from parsing propagates to the caller. BepInEx's own SetSerializedValue catches any
            // exception and logs a warning.
            try
            {
                BoxedValue = Parse(value);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is NotSupportedException)
            {
                Jotunn.Logger.LogWarning("Config value of [" + Definition.Section + "] " + Definition.Key + " could not be read from \"" + value + "\": " + e.Message);
            }
        }

        internal void Load(string text)
        {
            SetSerializedValue(text);
        }

        internal string Serialize(object value)
        {
            if (value == null)
            {
                return "";
            }
            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }
            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return value.ToString();
        }

        private object Parse(string text)
        {
            text = text.Trim();
            if (SettingType == typeof(string))
            {
                return text;
            }
            if (SettingType == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (SettingType.IsEnum)
            {
                return Enum.Parse(SettingType, text, true);
            }
            if (typeof(IConvertible).IsAssignableFrom(SettingType))
            {
                return Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            return TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(text);
        }
    }

    public sealed partial class ConfigEntry<T>
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get
            {
                return value;
            }
            set
            {
                T next = Clamp(value);
                if (Equals(this.value, next))
                {
                    return;
                }
                this.value = next;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet)
                {
                    ConfigFile.Save();
                }
            }
        }

        public override object BoxedValue
        {
            get
            {
                return Value;
            }
            set
            {
                Value = (T)value;
            }
        }

        private T Clamp(T candidate)
        {
            if (Description.AcceptableValues == null)
            {
                return candidate;
            }
            return (T)Description.AcceptableValues.Clamp(candidate);
        }
    }
}
