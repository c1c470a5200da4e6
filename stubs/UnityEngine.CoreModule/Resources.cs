// Stand-in for UnityEngine.Resources: FindObjectsOfTypeAll lists every live object of a type,
// inactive ones too.
namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindAll<T>(true).ToArray();
    }
}
