/// <summary>
/// We need a way to get a hashcode from a string, we don't need anything secure
/// so we just implement FNV-1a ourselves
/// </summary>
internal sealed class StringHasher
{
    internal static uint ComputeStringHash(string s)
    {
        uint num = 0U;
        // Null yields 0 instead of the offset basis.
        if (s != null)
        {
            // in 32-bit FNV-1a
            num = 2166136261U;
            for (int i = 0; i < s.Length; i++)
            {
                // Each UTF-16 char is folded in whole, not byte by byte. The multiply relies on
                // unchecked overflow wrapping modulo 2^32.
                num = (((uint)s[i] ^ num) * 16777619U);
            }
        }
        return num;
    }
}
