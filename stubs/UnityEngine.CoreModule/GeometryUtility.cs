// Stand-in for UnityEngine.GeometryUtility.CalculateBounds: the box around transformed points.
namespace UnityEngine
{
    public static class GeometryUtility
    {
        public static Bounds CalculateBounds(Vector3[] positions, Matrix4x4 transform)
        {
            // A null array throws ArgumentException here, while Unity throws
            // ArgumentNullException.
            if (positions == null || positions.Length == 0) throw new System.ArgumentException("Zero-sized array is not allowed.");
            Vector3 first = transform.MultiplyPoint3x4(positions[0]);
            Bounds b = new Bounds(first, Vector3.zero);
            for (int i = 1; i < positions.Length; i++) b.Encapsulate(transform.MultiplyPoint3x4(positions[i]));
            return b;
        }
    }
}
