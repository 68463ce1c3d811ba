/*
 * Gives each test a fresh game. The constructor points BepInEx's config path at a new temp folder,
 * writes the given config text there and sends console output into Log. Unless load is false, it
 * also adds the plugin to the manager object and builds the network, the HUD and a ground box.
 * Tests move time only through Frames and press buttons through Hold. Dispose releases the
 * buttons, hides the menu, destroys every root object and deletes the folder, so none of this
 * reaches the next test.
 */
using System;
using System.IO;
using GetUpUCoward;
using UnityEngine;
using Xunit;

// The engine's statics and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GetUpUCoward.Tests;

/// <summary>Loads the plugin as BepInEx does and makes the game's world, as the example host does.</summary>
internal sealed class Host : IDisposable
{
    internal static readonly string[] Buttons = { "Use", "Jump", "Attack", "Hotbar1", "Hide" };
    internal readonly GameObject PluginObject = new("BepInEx_Manager");
    internal readonly StringWriter Log = new();

    internal Host(string config = "", bool load = true)
    {
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "getupucoward-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        File.WriteAllText(ConfigFile, config);
        Console.SetOut(Log);
        if (!load) return;
        PluginObject.AddComponent<Plugin>();
        StubWorld.CreateNetwork();
        StubWorld.CreateHud();
        // The ground's top face lies at y = 0 (centre -0.5, height 1), the height at which Spawn
        // places players.
        StubWorld.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f), "terrain");
    }

    internal static string ConfigFile => Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg");

    internal Player Spawn(string name, float z, bool local = false, PlayerProfile profile = null)
    {
        Player player = StubWorld.SpawnPlayer(name, new Vector3(0f, 0f, z), profile);
        if (local) Player.m_localPlayer = player;
        return player;
    }

    internal static void Frames(float seconds)
    {
        // Runs whole 0.05-second frames, rounded: 4.8 seconds gives 96 frames, 0.15 gives 3, and
        // 0.02 gives none.
        for (int frame = (int)Math.Round(seconds / 0.05f); frame > 0; frame--) PlayerLoop.RunFrame(0.05f);
    }

    internal static void Kill(Character character, Character attacker = null) =>
        character.Damage(new HitData { m_damage = 1000f, m_attacker = attacker });

    /// <summary>Turns the rescuer to aim at the patient's chest, as the player's mouse would.</summary>
    internal static void Aim(Player rescuer, Player patient) =>
        rescuer.m_lookDir = (patient.transform.position + Vector3.up * 0.4f - rescuer.GetEyePoint()).normalized;

    internal static void Hold(string button, bool down = true) => ZInput.SetButton(button, down);

    /// <summary>
    /// Gives null when the panel or its named part is missing, through the null-conditional finds.
    /// </summary>
    internal static string Panel(string part) =>
        Hud.instance.m_rootObject.transform.Find("GetUpUCoward.Hud")?.Find(part)?.GetComponent<TMPro.TMP_Text>().text;

    public void Dispose()
    {
        // Buttons and the menu are set through static calls, so they are reset before the scene is
        // destroyed.
        foreach (string button in Buttons) Hold(button, false);
        Menu.SetVisible(false);
        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            if (t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
        PlayerLoop.RunFrame(1f);
        Directory.Delete(BepInEx.Paths.ConfigPath, true);
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
    }
}
