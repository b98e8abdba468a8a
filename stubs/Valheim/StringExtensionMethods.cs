// Stand-in for Valheim's StringExtensionMethods (no engine here): a deterministic string hash (FNV-1a, 32 bit).
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked { uint h = 2166136261; foreach (char c in str ?? "") { h ^= c; h *= 16777619; } return (int)h; }
    }
}
