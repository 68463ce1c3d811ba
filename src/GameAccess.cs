/*
 * Reflection accessors for private game fields and methods, built once when the class is first
 * used, so the rest of the mod can reach them without a lookup on every call. FieldRef members
 * return references, so callers can both read and assign the underlying field, as in
 * GameAccess.Target(ai) = null. Method delegates are open-instance: the instance is passed as the
 * first argument. The class also supplies network time in milliseconds and a lookup of a player by
 * ZDO id.
 */
using HarmonyLib;
using UnityEngine;

namespace GetUpUCoward;

internal static class GameAccess
{
    /// <summary>
    /// Each string must match the private field name on the game type exactly, because the lookup
    /// is by name.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Character, ZNetView> View =
        AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<Character, Animator> Animator =
        AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    internal static readonly AccessTools.FieldRef<Character, bool> IsDead =
        AccessTools.FieldRefAccess<Character, bool>("m_isDead");
    internal static readonly AccessTools.FieldRef<Character, HitData> LastHit =
        AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
    internal static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    internal static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
        AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    internal static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisualEquipment =
        AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
    internal static readonly AccessTools.FieldRef<VisEquipment, GameObject> HeldLeft =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
    internal static readonly AccessTools.FieldRef<VisEquipment, GameObject> HeldRight =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

    /// <summary>
    /// Open-instance delegate: the Character argument becomes the instance CheckDeath runs on, so
    /// calling it re-enters the patched death check.
    /// </summary>
    private delegate void CheckDeathDelegate(Character character);
    private static readonly CheckDeathDelegate CheckDeathCall =
        AccessTools.MethodDelegate<CheckDeathDelegate>(
            AccessTools.Method(typeof(Character), "CheckDeath"));
    private delegate bool TakeInputDelegate(Player player);
    private static readonly TakeInputDelegate TakeInputCall =
        AccessTools.MethodDelegate<TakeInputDelegate>(
            AccessTools.Method(typeof(Player), "TakeInput"));
    private delegate void SetCrouchDelegate(Player player, bool crouch);
    private static readonly SetCrouchDelegate SetCrouchCall =
        AccessTools.MethodDelegate<SetCrouchDelegate>(
            AccessTools.Method(typeof(Player), "SetCrouch"));
    private delegate void StopEmoteDelegate(Player player);
    private static readonly StopEmoteDelegate StopEmoteCall =
        AccessTools.MethodDelegate<StopEmoteDelegate>(
            AccessTools.Method(typeof(Player), "StopEmote"));
    private delegate void ShowHandsDelegate(Humanoid humanoid, bool onlyRightHand, bool animation);
    private static readonly ShowHandsDelegate ShowHandsCall =
        AccessTools.MethodDelegate<ShowHandsDelegate>(
            AccessTools.Method(typeof(Humanoid), nameof(Humanoid.ShowHandItems)));

    internal static void CheckDeath(Character character) => CheckDeathCall(character);
    /// <summary>
    /// Input counts as available only if the game's own TakeInput agrees and the HUD radial menu is
    /// closed.
    /// </summary>
    internal static bool CanTakeInput(Player player) => TakeInputCall(player) && !Hud.InRadial();
    internal static void SetCrouch(Player player, bool crouch) => SetCrouchCall(player, crouch);
    internal static void StopEmote(Player player) => StopEmoteCall(player);
    /// <summary>
    /// Calls ShowHandItems with onlyRightHand and animation both false.
    /// </summary>
    internal static void ShowHands(Player player) => ShowHandsCall(player, false, false);

    /// <summary>
    /// Returns 0 when no network instance exists. Otherwise seconds are scaled and truncated, so
    /// 12.3456 s becomes 12345.
    /// </summary>
    internal static long NetworkMilliseconds => ZNet.instance == null ? 0 :
        (long)(ZNet.instance.GetTimeSeconds() * 1000d);
    /// <summary>
    /// Linear scan over the current players. Only players with a valid network view can match, and
    /// null means no player has that ZDO id.
    /// </summary>
    internal static Player FindPlayer(ZDOID id)
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            ZNetView view = View(player);
            if (view != null && view.IsValid() && view.GetZDO().m_uid == id) return player;
        }
        return null;
    }
}
