/*
 * BepInEx entry point. It binds six gameplay settings, loads the HUD icons, applies every Harmony
 * patch in the assembly, and attaches the rescue input and HUD components to the plugin's object.
 * It depends on Jotunn and declares that every client needs the mod. If any setup step throws,
 * patches and icons are undone, the plugin is disabled and the error is rethrown. OnDestroy
 * reverses the setup: it cancels any rescue hold, removes per-player components, unpatches and
 * frees the icons.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace GetUpUCoward;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.qualalin.getupucoward";
    public const string Name = "Get Up u Coward";
    public const string Version = "0.1.8";
    internal static ManualLogSource Log;
    /// <summary>
    /// Static so that patches and components can read the current values without a plugin
    /// reference.
    /// </summary>
    internal static ConfigEntry<float> Bleedout, ReviveTime, ReviveHealth;
    internal static ConfigEntry<float> CrawlSpeed, ReviveRange, GiveUpTime;
    private Harmony harmony;

    private void Awake()
    {
        Log = Logger;
        // Each AcceptableValueRange bounds its setting, so BleedoutSeconds stays between 5 and
        // 600.
        Bleedout = Config.BindConfig("Gameplay", "BleedoutSeconds", 60f,
            "Seconds available for rescue. Takes effect on the next downing.", true,
            acceptableValues: new AcceptableValueRange<float>(5f, 600f));
        ReviveTime = Config.BindConfig("Gameplay", "ReviveSeconds", 5f,
            "Uninterrupted interaction hold required. Takes effect on the next downing.", true,
            acceptableValues: new AcceptableValueRange<float>(1f, 30f));
        ReviveHealth = Config.BindConfig("Gameplay", "ReviveHealthFraction", 0.3f,
            "Fraction of current maximum health restored by a revive.", true,
            acceptableValues: new AcceptableValueRange<float>(0.01f, 1f));
        CrawlSpeed = Config.BindConfig("Gameplay", "CrawlMetresPerSecond", 1f,
            "Base crawl speed. Terrain and encumbrance still affect movement.", true,
            acceptableValues: new AcceptableValueRange<float>(0.1f, 3f));
        ReviveRange = Config.BindConfig("Gameplay", "ReviveRangeMetres", 2.5f,
            "Maximum distance between rescuer and downed player.", true,
            acceptableValues: new AcceptableValueRange<float>(1f, 5f));
        GiveUpTime = Config.BindConfig("Gameplay", "GiveUpHoldSeconds", 3f,
            "Hold Jump this long while downed to accept normal death.", true,
            acceptableValues: new AcceptableValueRange<float>(1f, 10f));
        try
        {
            // Icons load before any patch, so a missing icon aborts setup while the game is still
            // unpatched.
            HudIcons.Load();

            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            gameObject.AddComponent<RescueInput>();
            gameObject.AddComponent<DownedHud>();
            Logger.LogInfo($"{Name} {Version} loaded. Host and all players require this mod and Jotunn.");
        }
        catch (Exception error)
        {
            // harmony is still null if icon loading threw, hence the null-conditional.
            harmony?.UnpatchAll(Guid);
            HudIcons.Dispose();
            Logger.LogError("Could not install game hooks; plugin disabled: " + error);
            enabled = false;
            // Rethrown so BepInEx also records the failure after the cleanup.
            throw;
        }
    }

    private void OnDestroy()
    {
        // Cancels first, so any cancel RPC goes out while the player components still exist.
        RescueInput.CancelCurrent();

        // Iterates a snapshot of the player list and skips entries already destroyed.
        foreach (var player in Player.GetAllPlayers().ToArray())
        {
            if (player == null) continue;
            var state = player.GetComponent<DownedPlayer>();
            if (state != null) UnityEngine.Object.Destroy(state);
            var pose = player.GetComponent<CrawlPose>();
            if (pose != null) UnityEngine.Object.Destroy(pose);
        }

        harmony?.UnpatchAll(Guid);
        HudIcons.Dispose();
    }
}
