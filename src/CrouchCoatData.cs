/*
 * Holds the placeholder for the art's data: the coat tables that CrouchShape reads (PartWeights,
 * PartRest, ApplyLeft, ApplyRadial, ApplyCoat). Each entry maps a piece of a mesh name to a packed
 * per-vertex table in the same packing as CrouchShapeData, made offline for the real meshes (for
 * the split skirt meshes the key carries the _skirt or _noskirt suffix, as their vertex counts
 * differ). The real art is not here, so every table is empty and the coats keep their shape and
 * weights.
 */
using System.Collections.Generic;

namespace ArmorSet
{
    internal static class CrouchCoatData
    {
        /// <summary>
        /// Extra thigh weights per vertex: x for the left thigh, y for the right (Dev "coatweights").
        /// </summary>
        internal static readonly Dictionary<string, string> Weights = new Dictionary<string, string>();
        /// <summary>
        /// Rest offsets that lay a coat part off the thighs (Dev "kiltrest").
        /// </summary>
        internal static readonly Dictionary<string, string> Rest = new Dictionary<string, string>();
        /// <summary>
        /// The left-thigh crease shape, CrouchShape.LeftShapeName.
        /// </summary>
        internal static readonly Dictionary<string, string> Left = new Dictionary<string, string>();
        /// <summary>
        /// The thigh-radius shape, CrouchShape.RadialShapeName.
        /// </summary>
        internal static readonly Dictionary<string, string> Radial = new Dictionary<string, string>();
        /// <summary>
        /// The coat crouch shapes, added under CrouchShape.ShapeName (Dev "coatpush").
        /// </summary>
        internal static readonly Dictionary<string, string> Sets = new Dictionary<string, string>();
    }
}
