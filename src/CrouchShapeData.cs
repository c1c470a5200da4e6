/*
 * Holds the placeholder for the art's data: the crouch tables of the leg pieces that
 * CrouchShape.Apply reads. Each entry maps a piece of a mesh name to a packed per-vertex offset
 * table (base64 of raw deflate: the vertex count the table was made for, the record count, then
 * index steps with x, y, z offsets), made offline for the real meshes. The real art is not here,
 * so both tables are empty and CrouchShape adds no tuck and no crouch shape.
 */
using System.Collections.Generic;

namespace ArmorSet
{
    internal static class CrouchShapeData
    {
        /// <summary>
        /// Leg tuck: offsets laid onto the mesh outright (Dev "legtuck"). The first key found in
        /// the mesh name wins, so insertion order matters.
        /// </summary>
        internal static readonly Dictionary<string, string> Rest = new Dictionary<string, string>();
        /// <summary>
        /// Crouch shapes of the leg sets, added as the blend shape CrouchShape.ShapeName.
        /// </summary>
        internal static readonly Dictionary<string, string> Sets = new Dictionary<string, string>();
    }
}
