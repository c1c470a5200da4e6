/*
 * Tells whether a name is one of four listed leg pieces, unless the "oldlegs" Dev value is above
 * zero.
 */
namespace ArmorSet;

/// The leg pieces that carry new geometry of their own.
internal static class FreshLegs
{
    internal static bool Is(string name)
    {
        if (name == null || Dev.Get("oldlegs", 0f) > 0f) return false;
        return name.Contains("VellfariLegs") || name.Contains("FellwalkerLegs")
            || name.Contains("GlodvardLegs") || name.Contains("NorseBoneLegs");
    }
}
