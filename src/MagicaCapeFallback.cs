/*
 * Swaps a garment's MagicaCloth and wind shelter for a spring setup. Begin stores the renderer,
 * equipment and garment flags and starts Run, which destroys the old components, waits a frame,
 * attaches one spring setup chosen by flag, and then removes itself.
 */
using UnityEngine;
using MagicaCloth2;

namespace ArmorSet;

/// <summary>
/// Replaces the MagicaCloth2 component on a cape, skirt or scarf with a
/// spring simulation. The coroutine waits one frame so MagicaCloth has
/// finished initializing before it is destroyed.
/// </summary>
internal class MagicaCapeFallback : MonoBehaviour
{
    private MagicaCloth _cloth;
    private SkinnedMeshRenderer _smr;
    private VisEquipment _vis;
    private bool _skirt;
    private bool _scarf;

    public void Begin(MagicaCloth cloth, SkinnedMeshRenderer smr, VisEquipment vis, bool skirt,
                      bool scarf = false)
    {
        _cloth = cloth;
        _smr = smr;
        _vis = vis;
        _skirt = skirt;
        _scarf = scarf;
        StartCoroutine(Run());
    }

    private System.Collections.IEnumerator Run()
    {
        // Wait one frame so MagicaCloth.Awake has finished initializing,
        // then destroy the cloth.
        yield return null;

        if (_cloth != null)
            DestroyImmediate(_cloth);

        var wind = GetComponent<PlayerClothWindShelter>();
        if (wind != null)
            DestroyImmediate(wind);

        // Skip another frame so the removed components are fully gone.
        yield return null;

        // If either reference was destroyed during the two frames, no spring is attached, but the
        // component still removes itself.
        if (_smr != null && _vis != null)
        {
            // Scarf is checked first, so when both flags are true the scarf setup wins; a cape
            // with CapePhysics off gets no spring at all.
            if (_scarf)
            {
                ScarfSpring.Setup(_smr, _vis);
            }
            else if (_skirt)
            {
                SkirtSpring.SetupChains(_smr, _vis);
            }
            else if (Plugin.CapePhysics)
            {
                CapeSpring.Setup(_smr, _vis);
            }
        }

        Destroy(this);
    }
}
