// Stand-in for small shared game types: the string stable-hash extension, the object id ZDOID and
// the integer grid position Vector2i.
using System;

/// <summary>The game's string extensions; GetStableHashCode names items, prefabs and effects.</summary>
public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that stays the same across runs and machines: even and odd characters each fold into
    /// their own times-33-XOR sum, combined at the end. The mod compares its own copy of this hash
    /// (BodyCut.StableHash) with VisEquipment's item hashes, so both must agree.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381;
            int h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

/// <summary>The id of a networked object: the owning peer and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public bool IsNone() => m_userID == 0L && m_id == 0U;

    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID z && Equals(z);
    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)m_id;
    public override string ToString() => m_userID + ":" + m_id;
}

/// <summary>An integer pair: inventory grid positions.</summary>
[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}
