// Stand-in for MagicaCloth2's collider components (ColliderComponent, MagicaCapsuleCollider,
// MagicaPlaneCollider): they keep the shape the mod gives them; there is no cloth simulation that
// collides with them.
using UnityEngine;

namespace MagicaCloth2
{
    public abstract class ColliderComponent : MonoBehaviour
    {
        /// <summary>Centre of the shape in the holder's local space.</summary>
        public Vector3 center;

        /// <summary>Hands the current shape to the cloth; with no simulation there is nothing to hand it to.</summary>
        public virtual void UpdateParameters() { }
    }

    public class MagicaCapsuleCollider : ColliderComponent
    {
        public enum Direction { X, Y, Z }

        /// <summary>Local axis the capsule lies along.</summary>
        public Direction direction = Direction.X;

        /// <summary>Off: both ends take the start radius.</summary>
        public bool radiusSeparation;

        /// <summary>On: the capsule is centred on center; off: it starts there.</summary>
        public bool alignedOnCenter = true;

        // x start radius, y end radius, z length, in the holder's local units.
        [SerializeField] private Vector3 size = new Vector3(0.05f, 0.05f, 0.2f);

        public void SetSize(float startRadius, float endRadius, float length)
        {
            size = new Vector3(startRadius, endRadius, length);
        }

        /// <summary>x start radius, y end radius, z length.</summary>
        public Vector3 GetSize() => size;
    }

    public class MagicaPlaneCollider : ColliderComponent
    {
    }
}
