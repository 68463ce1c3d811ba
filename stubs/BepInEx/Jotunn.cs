// Stand-in for Jotunn, the modding library the plugin names: its GUID, the network compatibility
// attribute, the BindConfig extension and the Norse font. The check across peers and the syncing of
// settings from a server are Jotunn's network work and are not rebuilt.
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : System.Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>Binds through ConfigFile.Bind; the synced flag is kept as the description's tag.</summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = true, AcceptableValueBase acceptableValues = null) =>
            config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, synced));
    }
}

namespace Jotunn.Managers
{
    public sealed class GUIManager
    {
        public static GUIManager Instance { get; } = new();
        public TMP_FontAsset TMP_Norse { get; } = new() { name = "Norse", material = new Material { name = "Norse Material" } };
    }
}
