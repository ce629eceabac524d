using BepInEx;
using BepInEx.Configuration;

namespace soldavex.ValheimMods
{
    /// <summary>Keeps the plugin and its settings file; nothing here is synced.</summary>
    public class ServerConfiguration
    {
        public static ServerConfiguration Instance { get; } = new ServerConfiguration();

        public ConfigFile Config { get; private set; }
        public BaseUnityPlugin Plugin { get; private set; }

        public void Setup(ConfigFile config, BaseUnityPlugin plugin)
        {
            Config = config;
            Plugin = plugin;
        }
    }
}
