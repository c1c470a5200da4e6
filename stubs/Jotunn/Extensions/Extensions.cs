// Stand-in for Jotunn.Extensions: the mod imports this namespace but calls none of its extension
// methods, so it holds only this empty class.
namespace Jotunn.Extensions
{
    internal static class Extensions
    {
    }
}
