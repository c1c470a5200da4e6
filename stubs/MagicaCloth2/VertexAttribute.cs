// Stand-in for MagicaCloth2.VertexAttribute: what a cloth vertex does (fixed to the skin, moving
// as cloth, or left out of the cloth).
using System;

namespace MagicaCloth2
{
    [Serializable]
    public struct VertexAttribute
    {
        public static readonly VertexAttribute Invalid = new VertexAttribute(0);
        public static readonly VertexAttribute Fixed = new VertexAttribute(1);
        public static readonly VertexAttribute Move = new VertexAttribute(2);

        public byte Value;

        public VertexAttribute(byte value)
        {
            Value = value;
        }

        public bool IsInvalid() => Value == 0;
        public bool IsFixed() => Value == 1;
        public bool IsMove() => Value == 2;

        public override string ToString() => IsMove() ? "Move" : IsFixed() ? "Fixed" : "Invalid";
    }
}
