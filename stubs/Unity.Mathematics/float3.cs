// Stand-in for Unity.Mathematics.float3: three floats.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float3 : IEquatable<float3>
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool Equals(float3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object o) => o is float3 f && Equals(f);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        /// <summary>
        /// Always formats with the invariant culture, unlike Unity.Mathematics, whose ToString uses
        /// the current culture.
        /// </summary>
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "float3({0}f, {1}f, {2}f)", x, y, z);
    }
}
