// Stand-in for BepInEx's TomlTypeConverter (no BepInEx here): settings to and from their text in the .cfg file.
using System;
using System.Globalization;
namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (value == null) return "";
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is KeyboardShortcut k) return k.Serialize();
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString().Replace("\\", "\\\\").Replace("\n", "\\n");
        }
        public static object ConvertToValue(string value, Type valueType)
        {
            value = value ?? "";
            if (valueType == typeof(string)) return value.Replace("\\n", "\n").Replace("\\\\", "\\");
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            // Types with no BepInEx converter are tried here with Convert.ChangeType; BepInEx
            // throws for them.
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
