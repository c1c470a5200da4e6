/*
 * Holds the placeholder for the art's data: the refit tables that ShellFit.Apply reads. Each entry
 * maps a piece of a mesh name to a packed refit (base64 of raw deflate: the vertex count, the bones
 * with their bake-time frames, then per listed vertex four bone and weight bytes), made offline for
 * the real meshes. The real art is not here, so the table is empty and every mesh keeps the weights
 * it was built with.
 */
using System.Collections.Generic;

namespace ArmorSet
{
    internal static class ShellFitData
    {
        /// <summary>
        /// Mesh-name piece to packed refit; the first key found in the mesh name wins.
        /// </summary>
        internal static readonly Dictionary<string, string> Sets = new Dictionary<string, string>();
    }
}
