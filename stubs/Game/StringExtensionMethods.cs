// Stand-in for the game's string helpers: a hash of a string that is the same on every machine and run.
public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 chars: stable across processes, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str)
            {
                h = (h ^ c) * 16777619;
            }
            return (int)h;
        }
    }
}
