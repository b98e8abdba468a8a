using System;

namespace WeldaVex;

// Невелика інформація про пов’язану здібність
// (для тултипів у рубці вдосконалень, статусу та консолі).
internal sealed class RavenAbility
{
    public string Id;            // RpcId (без побічного ефекту) або Id пасиву
    public string NameSrc;       // Назва до перекладу
    public string ShortSrc;      // 2–3 слова, перекладається (для HUD)
    public bool   Munin;         // true — вдосконалення Муніна
    public int    N;             // 0 — пасивний, 1..3 — активний
    /// <summary>
    /// These are delegates called on each read, so the text and numbers reflect current values
    /// rather than those at construction time.
    /// </summary>
    public Func<string> Long;    // перекладений опис
    public Func<float>  Cost;
    public Func<float>  Cooldown;
    public Func<float>  Lasts; // 0 — моментально, -1 — залежить від Муніна

    /// <summary>
    /// These are evaluated on every read, so they follow the current language setting.
    /// </summary>
    public string Name  => Lang.T(NameSrc);
    public string Short => Lang.T(ShortSrc);
    /// <summary>
    /// Suffixes are stripped from the untranslated source before lookup, so the stripped text is
    /// what gets translated. A translated suffix would not match here.
    /// </summary>
    public string Plain => Lang.T(NameSrc.Replace(" (пасивний ефект)", ""));
    public string Bare  => Lang.T(NameSrc.Replace(" (пасивний ефект)", "")
                                         .Replace(" Хугіна", "").Replace(" Муніна", ""));
    /// <summary>
    /// Only N decides this. Any N other than 0 counts as active.
    /// </summary>
    public bool Passive => N == 0;

    public RavenAbility(string id, bool munin, int n, string name, string shortText,
                        Func<string> longText, Func<float> cost, Func<float> cooldown, Func<float> lasts)
    {
        Id       = id;
        Munin    = munin;
        N        = n;
        NameSrc  = name;
        ShortSrc = shortText;
        Long     = longText;
        Cost     = cost;
        Cooldown = cooldown;
        Lasts    = lasts;
    }
}
