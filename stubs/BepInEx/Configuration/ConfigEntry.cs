// Stand-in for BepInEx's config entries (no BepInEx here): a typed value with default, description, range clamp and change event.
using System;
using System.Text;
namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            // Unlike BepInEx, null arguments and a range made for another type than the setting's
            // are not rejected here.
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        /// <summary>
        /// Text that does not parse throws here; BepInEx logs a warning and keeps the current
        /// value.
        /// </summary>
        public void SetSerializedValue(string value) { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description)) sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription) { _value = (T)ClampValue(defaultValue); }
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
