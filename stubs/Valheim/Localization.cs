// Stand-in for Valheim's Localization (no engine here): $tokens with an added word are replaced, any other is left as it is.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization instance { get; } = new Localization();
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public void AddWord(string key, string value) { m_translations[key] = value; }
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return Regex.Replace(text, @"\$\w+", m => m_translations.TryGetValue(m.Value.Substring(1), out var w) ? w : m.Value);
    }
    public string GetSelectedLanguage() { return "English"; }
}
