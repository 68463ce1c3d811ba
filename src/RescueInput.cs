/*
 * The local rescue loop. RescueRules decides which downed players a rescuer may revive and which
 * one lies under the aim. RescueInput runs each frame on the plugin object, tracks a held Use on
 * that target and repeatedly sends a progress RPC to the downed player's owner. It sends a cancel
 * whenever the hold stops. A hold is keyed by both the target and its Episode string, so a fresh
 * downing of the same player starts a fresh hold. The static state is shared with the interaction
 * and damage patches and with Plugin.OnDestroy.
 */
using HarmonyLib;
using UnityEngine;

namespace GetUpUCoward;

internal static class RescueRules
{
    /// <summary>
    /// Layers that can block line of sight between rescuer and target.
    /// </summary>
    private static readonly int ObstacleMask = LayerMask.GetMask(
        "Default", "static_solid", "terrain", "piece", "Default_small",
        "vehicle", "character", "character_net");

    internal static bool Eligible(Player rescuer, DownedPlayer target)
    {
        // Rejects self-rescue, a target not down, and a rescuer who is dead, downed, teleporting,
        // attacking or dodging.
        if (rescuer == null || target == null || rescuer == target.Player || !target.IsDown ||
            rescuer.IsDead() || DownedPlayer.Down(rescuer) || rescuer.IsTeleporting() ||
            rescuer.InAttack() || rescuer.InDodge()) return false;

        // Squared comparison: a 2.5 m range gives 6.25, so players 2 m apart (4) pass and 3 m
        // apart (9) fail.
        if ((rescuer.transform.position - target.Player.transform.position).sqrMagnitude >
            Plugin.ReviveRange.Value * Plugin.ReviveRange.Value) return false;

        Vector3 origin = rescuer.GetEyePoint();
        Vector3 destination = target.Player.transform.position + Vector3.up * 0.4f;
        // Any hit on these layers blocks the rescue unless it belongs to the rescuer or the
        // target. Terrain has no Character, so its null fails both comparisons and blocks.
        foreach (RaycastHit hit in Physics.RaycastAll(origin, (destination - origin).normalized,
            Vector3.Distance(origin, destination), ObstacleMask, QueryTriggerInteraction.Ignore))
        {
            Character character = hit.collider.GetComponentInParent<Character>();
            if (character != rescuer && character != target.Player) return false;
        }
        return true;
    }

    /// <summary>
    /// Maps a network peer to the player whose ZDO it owns, then applies Eligible. It returns false
    /// if no player matches.
    /// </summary>
    internal static bool EligiblePeer(long peer, DownedPlayer target)
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            ZNetView view = GameAccess.View(player);
            if (view != null && view.IsValid() && view.GetZDO().GetOwner() == peer)
                return Eligible(player, target);
        }
        return false;
    }

    internal static DownedPlayer FindTarget(Player rescuer)
    {
        Camera camera = Camera.main;
        // Aims from the centre of the main camera's view, or from the rescuer's eyes when no main
        // camera exists.
        Ray aim = camera != null
            ? camera.ViewportPointToRay(new Vector3(0.5f, 0.5f))
            : new Ray(rescuer.GetEyePoint(), rescuer.GetLookDir());

        DownedPlayer best = null;
        // Picks the eligible player whose chest-height probe lies closest to the aim ray, within
        // 0.7 m. A probe 5 m ahead and 0.3 m off the ray qualifies. A probe behind the origin
        // (along < 0) is skipped.
        float bestDistance = 0.7f;
        foreach (Player player in Player.GetAllPlayers())
        {
            var state = player.GetComponent<DownedPlayer>();
            if (state == null || !Eligible(rescuer, state)) continue;

            Vector3 probe = player.transform.position + Vector3.up * 0.4f;
            float along = Vector3.Dot(probe - aim.origin, aim.direction);
            if (along < 0f) continue;
            float distance = Vector3.Distance(probe, aim.GetPoint(along));
            if (distance < bestDistance) { bestDistance = distance; best = state; }
        }
        return best;
    }
}

public sealed class RescueInput : MonoBehaviour
{
    internal static DownedPlayer Target { get; private set; }
    internal static bool UseHeld => ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
    private static DownedPlayer active;
    /// <summary>
    /// An empty episode together with a null active means no hold is in progress.
    /// </summary>
    private static string activeEpisode = "";
    private static float nextSend;
    private static float blockedUntil;

    internal static bool IsChanneling(DownedPlayer target) =>
        active == target && activeEpisode == target.Episode;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        // When the local player cannot act, the target is cleared and any hold is cancelled.
        if (player == null || player.IsDead() || DownedPlayer.Down(player) ||
            !GameAccess.CanTakeInput(player))
        {
            Target = null;
            CancelCurrent();
            return;
        }

        Target = RescueRules.FindTarget(player);
        // Pressing any combat button on keyboard or gamepad breaks the hold.
        bool combatPressed = ZInput.GetButton("Attack") || ZInput.GetButton("SecondaryAttack") ||
            ZInput.GetButton("Block") || ZInput.GetButton("JoyAttack") ||
            ZInput.GetButton("JoySecondaryAttack") || ZInput.GetButton("JoyBlock");
        if (Target == null || !UseHeld || combatPressed || Time.time < blockedUntil)
        {
            CancelCurrent();
            return;
        }

        // A new target or a new episode cancels the old hold first, sending 0 to the old target.
        // nextSend is reset to 0 so the first progress message goes out this frame.
        if (active != Target || activeEpisode != Target.Episode)
        {
            CancelCurrent();
            active = Target;
            activeEpisode = Target.Episode;
            nextSend = 0f;
        }

        // Progress messages are throttled to one per 0.15 s, about six or seven a second while Use
        // is held.
        if (Time.time >= nextSend)
        {
            nextSend = Time.time + 0.15f;
            Send(active, activeEpisode, 1);
        }
    }

    internal static void Damaged(Player player)
    {
        // Any damage cancels the local hold and briefly blocks the same
        // still-held key from starting it again.
        if (player != Player.m_localPlayer)
        {
            return;
        }
        // The block lasts 0.5 s of Time.time and is checked in Update.
        blockedUntil = Time.time + 0.5f;
        CancelCurrent();
    }

    internal static void CancelCurrent()
    {
        // A cancel is only sent if a hold was active, but the state is reset either way.
        if (active != null)
            Send(active, activeEpisode, 0);
        active = null;
        activeEpisode = "";
    }

    private static void Send(DownedPlayer target, string episode, int action)
    {
        Player player = Player.m_localPlayer;
        // If the target's view, the local player or their network views are unavailable, nothing
        // is sent.
        if (target == null || target.View == null || !target.View.IsValid() || player == null) return;
        ZNetView view = GameAccess.View(player);
        if (view == null || !view.IsValid()) return;
        // Sent to the target's ZDO owner with the rescuer's ZDO id and the episode. The action is
        // 1 while the hold continues and 0 on cancel.
        target.View.InvokeRPC(target.View.GetZDO().GetOwner(),
            DownedPlayer.RpcName, view.GetZDO().m_uid, episode, action);
    }

    /// <summary>
    /// Disabling the component clears the target and sends any pending cancel.
    /// </summary>
    private void OnDisable() { Target = null; CancelCurrent(); }
}
