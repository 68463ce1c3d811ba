/*
 * Harmony patches that put a player into a downed state instead of letting them die, and make the
 * game's other systems respect that state. Player.Awake attaches a DownedPlayer component. When an
 * owned, living player reaches zero health, the death check calls its Enter. Most other patches
 * ask DownedPlayer.Down and skip or neutralise damage, healing, stagger, hotkeys, combat input and
 * actions. The rescue hooks hold back Use from normal interaction while it targets a downed
 * player, show a hold prompt, and cancel a rescue when the rescuer is hurt. The AI patches stop
 * monsters from treating downed players as enemies or targets.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GetUpUCoward;

[HarmonyPatch(typeof(Player), "Awake")]
internal static class PlayerCreated
{
    private static void Postfix(Player __instance)
    {
        // An existing component is reused, so a repeated Awake does not stack a second one.
        // Initialize still runs each time.
        var state = __instance.GetComponent<DownedPlayer>() ?? __instance.gameObject.AddComponent<DownedPlayer>();
        state.Initialize(__instance);
    }
}

[HarmonyPatch(typeof(Character), "CheckDeath")]
internal static class InterceptDeath
{
    /// <summary>
    /// Very high priority puts this prefix ahead of lower-priority prefixes on CheckDeath.
    /// </summary>
    [HarmonyPriority(Priority.VeryHigh)]
    private static bool Prefix(Character __instance)
    {
        var state = DownedPlayer.Get(__instance);
        // Players without the component, copies this client does not own, and a final death all
        // fall through to the game's normal death check.
        if (state == null || !state.Owns || state.FinalDeath) return true;
        // While down, the original check is skipped every time, so the player cannot die until the
        // state ends.
        if (state.IsDown) return false;
        // For example, an owned player not yet dead whose health drops to 0 enters the downed
        // state and the death is suppressed.
        if (!__instance.IsDead() && __instance.GetHealth() <= 0f)
        {
            state.Enter();
            return false;
        }
        return true;
    }
}

[HarmonyPatch]
internal static class IgnoreDamageAndHealing
{
    /// <summary>
    /// Yields every instance method declared on Character with one of these names, overloads
    /// included, so each overload is patched. A name with no match yields nothing.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        foreach (string name in new[] { "Damage", "RPC_Damage", "ApplyDamage", "Heal",
            "RPC_Heal", "ApplyPushback", "Stagger", "RPC_Stagger" })
        foreach (var method in typeof(Character).GetMethods(
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            if (method.Name == name) yield return method;
    }

    [HarmonyPriority(Priority.VeryHigh)]
    private static bool Prefix(Character __instance) => !DownedPlayer.Down(__instance);
}

[HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
internal static class KeepDownedHealth
{
    private static void Prefix(Character __instance, ref float health)
    {
        // Whatever value the caller passes, a downed character's health is pinned at 1.
        if (DownedPlayer.Down(__instance)) health = 1f;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Save))]
internal static class SaveDownedState
{
    /// <summary>
    /// Runs before the game writes the save, so the component can record its state first. Players
    /// without the component are skipped.
    /// </summary>
    private static void Prefix(Player __instance) =>
        __instance.GetComponent<DownedPlayer>()?.Save();
}

[HarmonyPatch(typeof(Player), "Update")]
internal static class SuppressDownedHotkeys
{
    /// <summary>
    /// Skips all of Player.Update while down, which suppresses its hotkey handling.
    /// </summary>
    private static bool Prefix(Player __instance) => !DownedPlayer.Down(__instance);
}

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class CrawlControls
{
    private static void Prefix(Player __instance,
        ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold,
        ref bool block, ref bool blockHold, ref bool jump, ref bool crouch,
        ref bool run, ref bool autoRun, ref bool dodge)
    {
        // Movement direction is not among these parameters, so it passes through unchanged. Only
        // combat, jump, crouch, run and dodge flags are cleared, which leaves crawling possible.
        if (!DownedPlayer.Down(__instance)) return;
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        block = blockHold = jump = crouch = run = autoRun = dodge = false;
    }
}

[HarmonyPatch]
internal static class BlockDownedActions
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        // The prefix takes Character, so it binds to Humanoid and Player instances of all these
        // targets alike.
        yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack));
        yield return AccessTools.Method(typeof(Character), nameof(Character.Jump));
        yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem));
        yield return AccessTools.Method(typeof(Player), nameof(Player.UseHotbarItem));
        yield return AccessTools.Method(typeof(Player), "Dodge");
        yield return AccessTools.Method(typeof(Player), "StartEmote");
        yield return AccessTools.Method(typeof(Player), nameof(Player.ActivateGuardianPower));
        yield return AccessTools.Method(typeof(Player), nameof(Player.TeleportTo));
        yield return AccessTools.Method(typeof(Player), "UpdatePlacementGhost");
    }

    private static bool Prefix(Character __instance) => !DownedPlayer.Down(__instance);
}

[HarmonyPatch(typeof(Player), "Interact")]
internal static class ConsumeRescueInteraction
{
    private static bool Prefix(Player __instance)
    {
        // Interact is skipped for a downed player. For the local player it is also skipped while
        // Use is held over a rescue target, so the press drives the revive instead of a nearby
        // object.
        return !DownedPlayer.Down(__instance) &&
            (__instance != Player.m_localPlayer ||
            !RescueInput.UseHeld ||
            RescueRules.FindTarget(__instance) == null);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetHoverText))]
internal static class RescueHoverText
{
    private static void Postfix(Player __instance, ref string __result)
    {
        var state = __instance.GetComponent<DownedPlayer>();
        // The null-conditional treats a missing component as not down. Remaining is rounded up, so
        // 4.2 seconds shows as "5s".
        if (state?.IsDown == true)
            __result = $"[<color=yellow>{ZInput.instance.GetBoundKeyString("Use", false)}</color>] " +
                $"Hold to revive ({Mathf.CeilToInt(state.Remaining)}s)";
    }
}

[HarmonyPatch(typeof(Player), "OnDamaged")]
internal static class InterruptRescuerOnDamage
{
    /// <summary>
    /// Runs for every player. RescueInput.Damaged ignores everyone but the local one.
    /// </summary>
    private static void Prefix(Player __instance) => RescueInput.Damaged(__instance);
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
internal static class ExcludeDownedEnemy
{
    private static bool Prefix(Character a, Character b, ref bool __result)
    {
        // If either side is down, the pair is reported as not enemies and the original is skipped.
        if (!DownedPlayer.Down(a) && !DownedPlayer.Down(b)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(BaseAI), "FindEnemy")]
internal static class ExcludeDownedHuntFallback
{
    private static void Postfix(BaseAI __instance, ref Character __result)
    {
        if (!DownedPlayer.Down(__result)) return;
        __result = null;
        // The fallback compares squared distances against 200 m squared. A player 150 m away
        // (22500) qualifies, one 250 m away (62500) does not. The nearest qualifying player wins,
        // and the result stays null if none does.
        float best = 200f * 200f;
        foreach (Player candidate in Player.GetAllPlayers())
        {
            if (candidate.IsDead() || DownedPlayer.Down(candidate) ||
                candidate.InGhostMode() || candidate.InDebugFlyMode() ||
                !__instance.IsEnemy(candidate)) continue;
            float distance = (candidate.transform.position - __instance.transform.position).sqrMagnitude;
            if (distance < best) { best = distance; __result = candidate; }
        }
    }
}

[HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
internal static class ClearDownedTarget
{
    /// <summary>
    /// Clearing both before and after means a downed target neither drives this update nor survives
    /// it.
    /// </summary>
    private static void Prefix(MonsterAI __instance) => Clear(__instance);
    private static void Postfix(MonsterAI __instance) => Clear(__instance);

    private static void Clear(MonsterAI ai)
    {
        // Target returns a reference, so assigning null writes the AI's private field directly.
        if (DownedPlayer.Down(GameAccess.Target(ai))) GameAccess.Target(ai) = null;
    }
}

[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetTarget))]
internal static class RejectDirectDownedTarget
{
    /// <summary>
    /// SetTarget is skipped entirely when the given attacker is down.
    /// </summary>
    private static bool Prefix(Character attacker) => !DownedPlayer.Down(attacker);
}
