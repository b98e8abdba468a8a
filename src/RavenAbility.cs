/*
 * Holds one raven ability's data: the name and short-text strings go through Lang.T on every read,
 * while long text, cost, cooldown and duration are delegates evaluated each time they are called.
 */
namespace WeldaVex
{
    internal sealed class RavenAbility
    {
        public string Id;
        public string NameSrc, ShortSrc;
        public bool Munin;
        public bool Pair;
        public int N;
        public System.Func<string> Long;
        public System.Func<float> Cost, Cooldown, Lasts;
        public string Name   { get { return Lang.T(NameSrc); } }
        public string Short  { get { return Lang.T(ShortSrc); } }
        /// <summary>
        /// Strips a fixed suffix from NameSrc before translating.
        /// </summary>
        public string Plain  { get { return Lang.T(NameSrc.Replace(" (пасивний ефект)", "")); } }
        /// <summary>
        /// Additionally removes two fixed name fragments before translating.
        /// </summary>
        public string Bare   { get { return Lang.T(NameSrc.Replace(" (пасивний ефект)", "").Replace(" Хугіна", "").Replace(" Муніна", "")); } }
        /// <summary>
        /// Only N equal to zero counts as passive.
        /// </summary>
        public bool Passive  { get { return N == 0; } }

        public RavenAbility(string id, bool munin, int n, string name, string shortText, System.Func<string> longText,
                            System.Func<float> cost, System.Func<float> cooldown, System.Func<float> lasts)
        {
            // Pair is not set here and keeps its default of false.
            Id = id; Munin = munin; N = n;
            NameSrc = name; ShortSrc = shortText; Long = longText;
            Cost = cost; Cooldown = cooldown; Lasts = lasts;
        }
    }
}
