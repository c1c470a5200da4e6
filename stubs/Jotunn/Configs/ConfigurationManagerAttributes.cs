// Stand-in for Jotunn's ConfigurationManagerAttributes: a tag on a config entry's description that
// tells the configuration manager and Jotunn's config sync how to treat the setting.
namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        /// <summary>The setting is the server admin's: synced from the server, locked for other players.</summary>
        public bool IsAdminOnly;
    }
}
