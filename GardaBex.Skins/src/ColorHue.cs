/*
 * Maps an id to a stable hue from 0 to 359 by hashing its UTF-8 bytes with 32-bit FNV-1a.
 */
using System;
using System.Text;

namespace GardaBex.Skins;

public static class ColorHue
{
    // FNV-1a 32-bit offset basis and prime.
    private const uint Fnv1aOffsetBasis = 2166136261;
    private const uint Fnv1aPrime = 16777619;

    public static int FromId(string id)
    {
        ArgumentNullException.ThrowIfNull(id);

        uint hash = Fnv1aOffsetBasis;
        foreach (var b in Encoding.UTF8.GetBytes(id))
        {
            hash ^= b;
            hash *= Fnv1aPrime;
        }

        // The remainder is below 360, so the cast to int cannot overflow.
        return (int)(hash % 360);
    }
}
