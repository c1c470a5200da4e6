/*
 * Holds the placeholder for the art's data: the data half of UvParts. Each constant would list,
 * in the packing UvParts decodes, the texture coordinates (vertex lists) or the triangle hashes
 * (the names ending in T and the two Fellwalker flaps) of one named part of the shipped models.
 * The real art is not here, so every list is empty: each mask then comes back with nothing found,
 * and every caller leaves its mesh as it was. Real data goes in these strings.
 */
namespace ArmorSet
{
    internal static partial class UvParts
    {
        // Triangle hashes (SetT): the Fellwalker coat's two waist flaps.
        private const string FellwalkerFlapL = "";
        private const string FellwalkerFlapR = "";
        // Vertex lists (Set): the hook the Fellwalker keys hang from, and the keys themselves.
        private const string FellwalkerHook = "";
        private const string FellwalkerKeys = "";
        // The ribs of the Fellwalker wing cloak (VertMask "fwribs").
        private const string FellwalkerRibs = "";
        // The Huldr coat's knife: its blade, and the whole knife with its sheath.
        private const string HuldrKnife = "";
        private const string HuldrKnifeAll = "";
        // The old Norse bone model: the bones, the eyes, the two kinds of kilt plate and the
        // shorts. Inside UvParts the name NorseEyes means this list, not the class NorseEyes.
        private const string NorseBones = "";
        private const string NorseEyes = "";
        private const string NorsePlateA = "";
        private const string NorsePlateB = "";
        private const string NorseShorts = "";
        // The Thokufari coat's scar and the sap vial at its belt.
        private const string ThokScar = "";
        private const string ThokVial = "";
        // Triangle hashes (SetT): the Vellfari leather panel and the belt straps.
        private const string VellfariPanelT = "";
        private const string VellfariStrapsT = "";
        /// <summary>
        /// Vertex list of the Vellfari leather vest (VertMask "vvest"); VellfariPanel.IsShirt reads
        /// it too, so it is internal.
        /// </summary>
        internal const string VellfariVest = "";
    }
}
