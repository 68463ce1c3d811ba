// The example host: loads the plugin as BepInEx would, makes the game's world on the stand-ins and
// plays one short session, printing what the game state shows at each step.
using System;
using System.IO;
using GetUpUCoward;
using UnityEngine;

// Keeps the example's config file in a temporary folder rather than under the working directory.
BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "getupucoward-example");
var pluginObject = new GameObject("BepInEx_Manager");
pluginObject.AddComponent<Plugin>();

StubWorld.CreateNetwork();
StubWorld.CreateHud();
StubWorld.Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f), "terrain");
// Astrid starts 6 m behind Bjorn on the z axis, so she can walk straight to him later.
Player local = StubWorld.SpawnPlayer("Astrid", new Vector3(0f, 0f, -6f));
Player friend = StubWorld.SpawnPlayer("Bjorn", Vector3.zero);
Player.m_localPlayer = local;
MonsterAI monster = StubWorld.SpawnMonster("Greydwarf", new Vector3(4f, 0f, 4f));
// Steps the frame loop in 0.05 s frames until the given time has passed, so 0.5 s runs about ten
// frames.
void Frames(float seconds) { for (float t = 0f; t < seconds; t += 0.05f) PlayerLoop.RunFrame(0.05f); }
Frames(0.5f);
Console.WriteLine($"The greydwarf targets {monster.GetTargetCreature()?.name ?? "nobody"}.");

// 150 damage is more than the default 100 health, so without the plugin this hit would kill Bjorn.
friend.Damage(new HitData { m_damage = 150f, m_attacker = monster.GetComponent<Character>() });
Frames(0.2f);
Console.WriteLine($"Bjorn takes a lethal hit: health {friend.GetHealth()}, dead {friend.IsDead()}, " +
    $"crawl speed {friend.m_speed} m/s, hover text \"{friend.GetHoverText()}\".");
Console.WriteLine($"The greydwarf now targets {monster.GetTargetCreature()?.name ?? "nobody"}.");

// Walks Astrid forward on z and keeps stepping frames until she passes z = -1.8, which is about
// 1.8 m short of Bjorn.
local.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
while (local.transform.position.z < -1.8f) Frames(0.05f);
local.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
// Aims Astrid's view from her eye point to 0.4 m above Bjorn's position.
local.m_lookDir = (friend.transform.position + Vector3.up * 0.4f - local.GetEyePoint()).normalized;
Console.WriteLine($"Astrid walks up to {Vector3.Distance(local.transform.position, friend.transform.position):0.0} m and looks at Bjorn.");
ZInput.SetButton("Use", true);
Frames(1f);
// Reads the text of a named child under the plugin's HUD object, or null when either is absent.
string Panel(string name) => Hud.instance.m_rootObject.transform.Find("GetUpUCoward.Hud")?.Find(name)?.GetComponent<TMPro.TMP_Text>().text;
Console.WriteLine($"Holding Use: the HUD reads \"{Panel("Title")}\" for {Panel("Context")}, revive {Panel("Progress")}.");
while (friend.GetHealth() <= 1f) Frames(0.05f);
// Use is released only once the loop above sees Bjorn's health above 1.
ZInput.SetButton("Use", false);
Console.WriteLine($"Bjorn is revived: health {friend.GetHealth():0.#} of {friend.GetMaxHealth()}, speed {friend.m_speed} m/s.");

friend.Damage(new HitData { m_damage = 100f });
Frames(0.2f);
Console.WriteLine($"Bjorn is downed again (\"{friend.GetHoverText()}\") and nobody helps.");
while (!friend.IsDead()) Frames(0.5f);
Console.WriteLine($"Bjorn bled out: dead {friend.IsDead()}, health {friend.GetHealth()}.");

// One more frame runs after the destroy before the patches and Bjorn's downed component are
// checked.
UnityEngine.Object.Destroy(pluginObject);
Frames(0.05f);
Console.WriteLine($"The plugin is unloaded: patches left {HarmonyLib.Harmony.HasAnyPatches(Plugin.Guid)}, " +
    $"Bjorn's downed state removed {friend.GetComponent<DownedPlayer>() == null}.");
