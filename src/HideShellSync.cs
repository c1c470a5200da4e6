/*
 * Called every LateUpdate, it rebuilds the shell only when the trousers' shared mesh or material
 * reference differs from the last attempt, and otherwise only copies the enabled flag across. A
 * failed or unbuildable attempt is also remembered, so it is not retried until that mesh or
 * material changes.
 */
using UnityEngine;

namespace ArmorSet;

/**
 * Mirrors the trousers' skinned renderer with a hide shell built from the
 * trousers' mesh and skinned to the same bones, rebuilding it when the
 * trousers' mesh or material changes and keeping its visibility in step.
 */
public class HideShellSync : MonoBehaviour
{
    public SkinnedMeshRenderer? Smr;
    SkinnedMeshRenderer? _shell;
    Mesh? _for;
    Material? _mat;
    bool _tried;

    void LateUpdate() { Sync(); }

    internal void Sync()
    {
        if (Smr == null) return;
        var srcMesh = Smr.sharedMesh;
        var srcMat = Smr.sharedMaterial;

        // While mesh and material stay the same, later changes to Smr's bones, bounds or shadow
        // settings are not copied to the shell.
        if (_tried && srcMesh == _for && srcMat == _mat)
        {
            if (_shell != null && _shell.enabled != Smr.enabled) _shell.enabled = Smr.enabled;
            return;
        }
        // Recorded before building, so a null result or an exception does not bring a retry every
        // frame.
        _tried = true;
        _for = srcMesh;
        _mat = srcMat;

        try
        {
            // Mesh and material must both exist, and a null from either helper hides the shell
            // without destroying it.
            var mesh = srcMesh != null && srcMat != null ? HideShell.For(srcMesh, Smr.bones) : null;
            var mat = mesh != null ? BodyCut.FurMaterial(srcMat) : null;
            if (mesh == null || mat == null)
            {
                if (_shell != null && _shell.gameObject.activeSelf) _shell.gameObject.SetActive(false);
                return;
            }

            if (_shell == null)
            {
                // Reuses an existing child with this name, so a second one is not created.
                var existing = transform.Find(HideShell.ChildName);
                var go = existing != null ? existing.gameObject : new GameObject(HideShell.ChildName);
                go.layer = gameObject.layer;
                go.transform.SetParent(transform, false);
                _shell = go.GetComponent<SkinnedMeshRenderer>();
                if (_shell == null) _shell = go.AddComponent<SkinnedMeshRenderer>();
            }
            if (!_shell.gameObject.activeSelf) _shell.gameObject.SetActive(true);
            _shell.sharedMesh = mesh;
            _shell.bones = Smr.bones;
            _shell.rootBone = Smr.rootBone;
            _shell.sharedMaterial = mat;
            _shell.localBounds = Smr.localBounds;
            _shell.updateWhenOffscreen = true;
            _shell.shadowCastingMode = Smr.shadowCastingMode;
            _shell.receiveShadows = Smr.receiveShadows;
            _shell.enabled = Smr.enabled;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Hide over the trousers: {e.GetType().Name}: {e.Message}");
        }
    }
}
