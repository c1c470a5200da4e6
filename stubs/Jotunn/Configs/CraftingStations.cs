// Stand-in for Jotunn.Configs.CraftingStations: the game's crafting station prefab names.
namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string BlackForge = "blackforge";
    }
}
