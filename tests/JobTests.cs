/*
 * Each test builds a Host, spawns players along the z axis and downs one with a lethal hit. It
 * then steps frames, pressing buttons through Hold, and checks health, components, saved data,
 * network values and HUD text. The expected numbers come from the default settings: 60 seconds to
 * bleed out, 5 to revive, 3 to give up, crawl speed 1 and revive range 2.5. Job11 alone drives
 * DownedSession directly, passing time steps and clock times by hand. PoseProbe reads the hips
 * during Update for Job10.
 */
using System.IO;
using System.Linq;
using GetUpUCoward.Core;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GetUpUCoward.Tests;

/// <summary>One test a job of shared/jobs.md, started as the game starts it.</summary>
public class JobTests
{
    /// <summary>
    /// The ZDO flag that Job2 checks on the owner and Job8 flips on a copy it no longer owns.
    /// </summary>
    internal const string Down = "com.qualalin.getupucoward.down";

    [Fact]
    public void Job1_LoadBindsSettingsIconsPatchesAndParts_UnloadUndoesThem()
    {
        using var host = new Host("[Gameplay]\nBleedoutSeconds = 1000\nReviveSeconds = 2\n");
        // The config asks for 1000 seconds of bleedout and gets 600, which is also the value
        // written back to the file, so 600 is the upper bound. ReviveSeconds 2 is kept, and the
        // four settings the text leaves out take their defaults.
        Assert.Equal(new[] { 600f, 2f, 0.3f, 1f, 2.5f, 3f }, new[] { Plugin.Bleedout.Value, Plugin.ReviveTime.Value,
            Plugin.ReviveHealth.Value, Plugin.CrawlSpeed.Value, Plugin.ReviveRange.Value, Plugin.GiveUpTime.Value });
        string file = File.ReadAllText(Host.ConfigFile);
        Assert.Contains("# Acceptable value range: From 0.01 to 1", file);
        Assert.Contains("BleedoutSeconds = 600", file);
        Assert.Contains("[Info: Get Up u Coward] Get Up u Coward 0.1.8 loaded.", host.Log.ToString());
        // The frame icon must be loaded with a width of 8; unloading sets it back to null.
        Assert.Equal(8, HudIcons.Frame.width);
        Assert.NotNull(host.PluginObject.GetComponent<RescueInput>());
        Assert.NotNull(host.PluginObject.GetComponent<DownedHud>());
        Assert.True(Harmony.HasAnyPatches(Plugin.Guid));

        // The two players stand 2 apart, inside the 2.5 revive range, and half a second of holding
        // Use is enough for the friend's session to record this peer as its rescuer.
        Player rescuer = host.Spawn("Astrid", -2f, local: true), friend = host.Spawn("Bjorn", 0f);
        Host.Kill(friend);
        Host.Aim(rescuer, friend);
        Host.Hold("Use");
        Host.Frames(0.5f);
        DownedPlayer state = friend.GetComponent<DownedPlayer>();
        Assert.Equal(ZNet.GetUID(), state.Session.Rescuer);

        // Destroying the plugin's object unloads it. After one frame the rescue lease is cleared,
        // the downed and crawl components are gone, the friend's speed is back at the normal 4,
        // and the patches and icons are removed.
        Object.Destroy(host.PluginObject);
        PlayerLoop.RunFrame(0.05f);
        Assert.Equal(0L, state.Session.Rescuer);
        Assert.Null(friend.GetComponent<DownedPlayer>());
        Assert.Null(friend.GetComponent<CrawlPose>());
        Assert.Equal(4f, friend.m_speed);
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        Assert.Null(HudIcons.Frame);
    }

    [Fact]
    public void Job2_LethalDamageDownsThePlayerInsteadOfKillingIt()
    {
        using var host = new Host();
        Player player = host.Spawn("Bjorn", 0f);
        var ghost = new GameObject("Ghost");
        // PlacementGhost returns a reference, so assigning to it gives the player a build ghost
        // that downing must hide.
        GameAccess.PlacementGhost(player) = ghost;
        SEMan effects = player.GetSEMan();
        var regeneration = new SE_Stats { m_healthPerTick = 2f };
        // Burning, poison, smoke and a negative health-over-time are damage effects; only the
        // regeneration effect, healing 2 per tick, must survive the downing.
        foreach (StatusEffect effect in new StatusEffect[] { new SE_Burning(), new SE_Poison(), new SE_Smoke(),
            new SE_Stats { m_healthOverTime = -5f }, regeneration }) effects.AddStatusEffect(effect);
        player.StartEmote("sit");
        player.m_attached = player.m_doodadControl = true;
        // Attack and crouch are among the flags set here, so the next frame leaves the player
        // attacking and crouching before the lethal hit.
        player.SetControls(Vector3.forward, true, false, false, false, false, false, false, true, true, false, false);
        Host.Frames(0.05f);
        Assert.True(player.InAttack() && player.m_crouching);

        // A 1000-point hit is lethal, but the player is left alive on 1 health with the full 60
        // seconds of bleedout.
        Host.Kill(player);
        DownedPlayer state = player.GetComponent<DownedPlayer>();
        Assert.True(state.IsDown);
        Assert.False(player.IsDead());
        Assert.Equal(1f, player.GetHealth());
        Assert.Equal(60f, state.Remaining);
        Assert.Equal(new StatusEffect[] { regeneration }, effects.GetStatusEffects());
        // Every movement speed drops to the crawl speed of 1.
        Assert.All(new[] { player.m_speed, player.m_walkSpeed, player.m_runSpeed, player.m_crouchSpeed, player.m_swimSpeed },
            speed => Assert.Equal(1f, speed));
        Assert.False(player.m_crouching || player.m_run || player.InAttack() || player.m_attached || player.m_doodadControl);
        Assert.Equal("", player.m_emote);
        Assert.Equal(Vector3.zero, player.m_moveDir);
        Assert.False(ghost.activeSelf || player.GetComponentsInChildren<Renderer>(true)[0].gameObject.activeSelf);
        Assert.True(player.m_aiSkipTarget);
        // The duration and remaining seconds, both 60 right after downing, are saved in the
        // player's custom data joined by a bar.
        Assert.Equal("60|60", player.m_customData[DownedPlayer.SaveKey]);
        Assert.True(GameAccess.View(player).GetZDO().GetBool(Down));
    }

    [Fact]
    public void Job3_DownedPlayerIgnoresHarmAndHealing_OnlyCrawls()
    {
        using var host = new Host();
        Player player = host.Spawn("Bjorn", 0f, local: true);
        var ghost = new GameObject("Ghost");
        GameAccess.PlacementGhost(player) = ghost;
        Host.Kill(player);
        // None of these may change a downed player: the health stays at 1, there is no stagger,
        // and the pushback does not move it off the origin.
        player.Damage(new HitData { m_damage = 50f });
        player.Heal(50f);
        player.SetHealth(80f);
        player.ApplyPushback(Vector3.right, 5f);
        player.Stagger(Vector3.right);
        Assert.Equal(1f, player.GetHealth());
        Assert.False(player.IsDead() || player.IsStaggering());
        Assert.Equal(Vector3.zero, player.transform.position);

        // Attacks, guardian powers and teleports report failure at once; jumps, items, dodges,
        // emotes, ghost updates and interaction are checked after the frames below.
        Assert.False(player.StartAttack(null, false) || player.ActivateGuardianPower() ||
            player.TeleportTo(new Vector3(50f, 0f, 0f), Quaternion.identity, true));
        player.Jump();
        player.UseItem("Mead");
        player.Dodge(Vector3.forward);
        player.StartEmote("wave");
        player.UpdatePlacementGhost(false);
        player.Interact(ghost, false, false);
        player.m_hovering = ghost;
        Host.Hold("Use");
        Host.Hold("Hotbar1");
        Host.Hold("Hide");
        // Every control flag is on, yet after one second only the crawl happens: 1 second at crawl
        // speed 1 moves the player 1 along z.
        player.SetControls(Vector3.forward, true, true, true, true, true, true, true, true, true, true, true);
        Host.Frames(1f);
        Assert.Equal(1f, player.transform.position.z, 3);
        Assert.False(player.InAttack() || player.m_jumping || player.InDodge() || player.IsTeleporting() ||
            player.m_crouching || player.m_run || player.m_guardianPowerUsed || ghost.activeSelf ||
            player.GetComponentsInChildren<Renderer>(true)[0].gameObject.activeSelf);
        Assert.Equal("", player.m_lastUsedItem + player.m_emote);
        Assert.Null(player.m_lastInteract);
    }

    [Fact]
    public void Job3_EnemiesDropTheDownedPlayerAndHuntAnother()
    {
        using var host = new Host();
        // The troll starts 5 from Near and 25 from Far, so it targets Near first.
        Player near = host.Spawn("Near", 0f), far = host.Spawn("Far", 20f);
        MonsterAI monster = StubWorld.SpawnMonster("Troll", new Vector3(0f, 0f, -5f));
        Character troll = monster.GetComponent<Character>();
        Host.Frames(0.1f);
        Assert.Same(near, monster.GetTargetCreature());

        // Once the troll downs Near, it moves on to Far and no longer counts Near as an enemy, and
        // a hit from Near does not pull it back.
        Host.Kill(near, troll);
        Host.Frames(0.1f);
        Assert.Same(far, monster.GetTargetCreature());
        Assert.False(monster.IsEnemy(near) || BaseAI.IsEnemy(troll, near));
        troll.Damage(new HitData { m_damage = 1f, m_attacker = near });
        Assert.Same(far, monster.GetTargetCreature());
    }

    [Fact]
    public void Job4_BleedingOutEndsInTheNormalDeath_WithOrWithoutALastHit()
    {
        using var host = new Host("[Gameplay]\nBleedoutSeconds = 5\n");
        Character troll = StubWorld.SpawnMonster("Troll", new Vector3(30f, 0f, 0f)).GetComponent<Character>();
        PlayerProfile save = new();
        Player first = host.Spawn("Saved", 0f);
        // The first player is saved while downed and respawned from that save, so one bleed-out
        // runs from restored data and the other from a live downing that has an attacker.
        Host.Kill(first);
        first.Save(save);
        Object.Destroy(first.gameObject);
        Player restored = host.Spawn("Saved", 0f, profile: save), hit = host.Spawn("Hit", 3f);
        Host.Kill(hit, troll);
        // With 5 seconds to bleed out, 96 frames (4.8 s) leave both alive and 6 more (5.1 s) kill
        // both.
        Host.Frames(4.8f);
        Assert.False(restored.IsDead() || hit.IsDead());

        Host.Frames(0.3f);
        Assert.True(restored.IsDead() && hit.IsDead());
        // The restored player had no attacker, so it has no killer, while Hit's death is credited
        // to the troll; death also clears the saved downed data.
        Assert.Null(restored.m_killer);
        Assert.Same(troll, hit.m_killer);
        Assert.Empty(hit.m_customData);
    }

    [Fact]
    public void Job5_HoldingJumpGivesUp_ReleasingResetsTheHold()
    {
        using var host = new Host();
        Player player = host.Spawn("Bjorn", 0f, local: true), other = host.Spawn("Other", 5f);
        Host.Kill(player);
        Host.Kill(other);
        DownedPlayer state = player.GetComponent<DownedPlayer>();
        // Two seconds of Jump stay under the 3-second give-up time, and releasing for one frame
        // resets the progress to 0.
        Host.Hold("Jump");
        Host.Frames(2f);
        Host.Hold("Jump", false);
        Host.Frames(0.05f);
        Assert.False(player.IsDead());
        Assert.Equal(0f, state.GiveUpProgress);

        // The new hold needs a full 3 seconds: 58 frames (2.9 s) leave the player alive and 3 more
        // (3.05 s) end it, while the other downed player, who is not local, is unaffected.
        Host.Hold("Jump");
        Host.Frames(2.9f);
        Assert.False(player.IsDead());
        Host.Frames(0.15f);
        Assert.True(player.IsDead());
        Assert.False(other.IsDead());
    }

    [Fact]
    public void Job6_AFriendHoldingUseRevivesTheDownedPlayer()
    {
        using var host = new Host();
        Player rescuer = host.Spawn("Astrid", -2f, local: true), friend = host.Spawn("Bjorn", 0f);
        Host.Kill(friend);
        // The hover prompt shows the remaining bleedout in whole seconds, 60 here.
        Assert.Equal("[<color=yellow>E</color>] Hold to revive (60s)", friend.GetHoverText());
        Host.Aim(rescuer, friend);
        // Hovering the friend while pressing Use must not run an ordinary interaction, which is
        // why m_lastInteract stays null.
        rescuer.m_hovering = friend.gameObject;
        Host.Hold("Use");
        // 98 frames (4.9 s) stay under the 5-second revive time, so the friend is still on 1
        // health; the next 2 frames complete the revive.
        Host.Frames(4.9f);
        Assert.Equal(1f, friend.GetHealth());
        Assert.Null(rescuer.m_lastInteract);

        Host.Frames(0.1f);
        Assert.False(friend.GetComponent<DownedPlayer>().IsDown);
        // Once revived, the friend has 30 health and its normal speed of 4, and its saved downed
        // data is removed.
        Assert.Equal(30f, friend.GetHealth(), 3);
        Assert.Equal(4f, friend.m_speed);
        Assert.False(friend.m_customData.ContainsKey(DownedPlayer.SaveKey));
    }

    [Fact]
    public void Job7_APlayerSavedWhileDownedComesBackDowned()
    {
        using var host = new Host();
        Player player = host.Spawn("Bjorn", 0f);
        Host.Kill(player);
        // After 10 of the 60 seconds, 50 remain when the player is saved and its object destroyed.
        Host.Frames(10f);
        string episode = player.GetComponent<DownedPlayer>().Episode;
        PlayerProfile save = new();
        player.Save(save);
        Object.Destroy(player.gameObject);
        PlayerLoop.RunFrame(0.05f);

        Player back = host.Spawn("Bjorn", 0f, profile: save);
        // One frame after respawning from the save, the player is down again with 49.9 to 50
        // seconds left, a new episode id and 1 health, and enemies are told to skip it.
        Host.Frames(0.05f);
        DownedPlayer state = back.GetComponent<DownedPlayer>();
        Assert.True(state.IsDown);
        Assert.InRange(state.Remaining, 49.9f, 50f);
        Assert.NotEqual(episode, state.Episode);
        Assert.Equal(1f, back.GetHealth());
        Assert.True(back.m_aiSkipTarget);
    }

    [Fact]
    public void Job8_TheOwnerPublishesTheState_ARemoteCopyReadsIt()
    {
        using var host = new Host();
        Player friend = host.Spawn("Bjorn", 0f);
        Host.Kill(friend);
        Host.Frames(0.5f);
        DownedPlayer state = friend.GetComponent<DownedPlayer>();
        // The owner writes the episode, the revive time of 5 and the remaining seconds into the
        // ZDO; after 10 frames (0.5 s) of a 60-second bleedout, the remaining time is near 59.5.
        ZDO zdo = GameAccess.View(friend).GetZDO();
        const string key = "com.qualalin.getupucoward.";
        Assert.Equal(state.Session.Episode, zdo.GetString(key + "episode"));
        Assert.Equal(5f, zdo.GetFloat(key + "reviveDuration"));
        float published = zdo.GetFloat(key + "remaining");
        Assert.InRange(published, 59.45f, 59.6f);

        // Handing the ZDO to another peer id makes this copy a reader. Two seconds later it still
        // shows the player down with the 60-second duration, and its remaining time is about 2
        // below the last published value, counted down locally.
        zdo.SetOwner(424242);
        Host.Frames(2f);
        Assert.False(state.Owns);
        Assert.True(state.IsDown);
        Assert.Equal(60f, state.Duration);
        Assert.InRange(state.Remaining, published - 2.1f, published - 1.95f);
        // On the reading copy the Down flag alone drives m_aiSkipTarget, one frame after each
        // change.
        zdo.Set(Down, false);
        Host.Frames(0.05f);
        Assert.False(friend.m_aiSkipTarget);
        zdo.Set(Down, true);
        Host.Frames(0.05f);
        Assert.True(friend.m_aiSkipTarget);
    }

    [Fact]
    public void Job9_TheHudPanelShowsTheDownedAndTheRescuerTheirState()
    {
        using var host = new Host();
        Player me = host.Spawn("Astrid", 0f, local: true), friend = host.Spawn("Bjorn", 2f);
        // With the default 60 seconds the clock reads 1:00; 30 frames (1.5 s) of Jump fill half of
        // the 3-second give-up.
        Host.Kill(me);
        Host.Frames(0.1f);
        Assert.Equal("You are downed", Host.Panel("Title"));
        Assert.Equal("1:00", Host.Panel("Countdown"));
        Assert.Equal("Hold <color=#FFCA64>[Space]</color> to give up", Host.Panel("Action"));
        Host.Hold("Jump");
        Host.Frames(1.5f);
        Assert.Equal("Accepting your fate...", Host.Panel("Action"));
        Assert.Equal("50%", Host.Panel("Progress"));
        Host.Hold("Jump", false);

        Transform panel = Hud.instance.m_rootObject.transform.Find("GetUpUCoward.Hud");
        // An open menu hides the panel.
        Menu.SetVisible(true);
        Host.Frames(0.05f);
        Assert.False(panel.gameObject.activeSelf);
        Menu.SetVisible(false);
        // A new HUD replaces the old one: the old panel is detached and a new one is built under
        // the new root. It sits at full scale for a root width of 632 and at half scale once the
        // root narrows to 332.
        Hud hud = StubWorld.CreateHud();
        ((RectTransform)hud.m_rootObject.transform).sizeDelta = new Vector2(632f, 1080f);
        Host.Frames(0.05f);
        Assert.Null(panel.parent);
        Transform rebuilt = hud.m_rootObject.transform.Find("GetUpUCoward.Hud");
        Assert.True(rebuilt.gameObject.activeSelf);
        Assert.Equal(Vector3.one, rebuilt.localScale);
        ((RectTransform)hud.m_rootObject.transform).sizeDelta = new Vector2(332f, 1080f);
        Host.Frames(0.05f);
        Assert.Equal(0.5f, rebuilt.localScale.x, 4);

        Host.Kill(friend);
        // The friend is moved to z = 10 and a new local rescuer stands at z = 8, 2 away. One
        // second of Use is 20% of the 5-second revive, shown both as text and as the fill's right
        // anchor.
        friend.transform.position = new Vector3(0f, 0f, 10f);
        Player.m_localPlayer = host.Spawn("Rescuer", 8f);
        Host.Aim(Player.m_localPlayer, friend);
        Host.Hold("Use");
        Host.Frames(1f);
        Assert.Equal("Help them up", Host.Panel("Title"));
        Assert.Equal("Bjorn", Host.Panel("Context"));
        Assert.Equal("20%", Host.Panel("Progress"));
        Assert.Equal(0.2f, rebuilt.Find("Hold progress").Find("Track").Find("Fill").GetComponent<RectTransform>().anchorMax.x, 3);
    }

    [Fact]
    public void Job10_TheDownedCrawlsOnAllFours_TheRescuerKneelsBesideThem()
    {
        using var host = new Host();
        // The rescuer starts 0.3 in front of the patient; the probe records the hips during
        // Update.
        Player patient = host.Spawn("Bjorn", 0f), rescuer = host.Spawn("Astrid", 0.3f, local: true);
        PoseProbe probe = patient.gameObject.AddComponent<PoseProbe>();
        Animator body = patient.GetComponentInChildren<Animator>(), helper = rescuer.GetComponentInChildren<Animator>();
        Host.Kill(patient);
        Host.Frames(0.5f);
        // During Update the hips are at 0.95, while after the frame they sit between 0.15 and
        // 0.25, so the crawl pose is laid on after Update and taken off again before the next one.
        Assert.Equal(0.95f, probe.HipsInUpdate, 3);
        Assert.InRange(body.GetBoneTransform(HumanBodyBones.Hips).position.y, 0.15f, 0.25f);
        // All four limbs come down within 0.15 of the ground, and the head reaches more than 0.5
        // ahead.
        Assert.All(new[] { HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot },
            limb => Assert.InRange(body.GetBoneTransform(limb).position.y, 0f, 0.15f));
        Assert.True(body.GetBoneTransform(HumanBodyBones.Head).position.z > 0.5f);
        // Crawling forward for 0.3 s must move the left hand relative to the body by more than
        // 0.05, so the limbs animate rather than slide.
        Vector3 Reach() => body.GetBoneTransform(HumanBodyBones.LeftHand).position - patient.transform.position;
        Vector3 still = Reach();
        patient.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
        Host.Frames(0.3f);
        Assert.True(Vector3.Distance(still, Reach()) > 0.05f);
        patient.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        // The rescuer is placed beside the patient. Holding Use must bring its left shin down to
        // the ground and its left hand within 0.3 of a point 0.35 ahead of and 0.32 above the
        // patient's origin.
        rescuer.transform.position = patient.transform.position + new Vector3(-0.4f, 0f, 0.3f);
        Host.Aim(rescuer, patient);
        Host.Hold("Use");
        Host.Frames(1f);
        Vector3 contact = patient.transform.position + patient.transform.forward * 0.35f + Vector3.up * 0.32f;
        Assert.InRange(helper.GetBoneTransform(HumanBodyBones.LeftLowerLeg).position.y, 0f, 0.1f);
        Assert.InRange(Vector3.Distance(helper.GetBoneTransform(HumanBodyBones.LeftHand).position, contact), 0f, 0.3f);
        // The first renderer, the held club, is hidden while helping and shown again a second
        // after Use is released.
        Renderer club = rescuer.GetComponentsInChildren<Renderer>(true)[0];
        Assert.False(club.enabled);
        Host.Hold("Use", false);
        Host.Frames(1f);
        Assert.True(club.enabled);
    }

    [Fact]
    public void Job11_DownedSessionRunsDownRescueAndDeath()
    {
        // Tick takes a time step first and then the clock time against which the rescue lease is
        // checked; Request also takes the clock time.
        var session = new DownedSession();
        Assert.True(session.Enter(10, 2, "first"));
        Assert.True(session.Request(7, "first", 0));
        Assert.Equal(TickResult.None, session.Tick(1, 0.5, true));
        // Cancelling drops the progress to 0, so the revive starts over from the request at 1.
        session.Cancel(7, "first");
        Assert.Equal(0, session.ReviveElapsed);
        Assert.True(session.Request(7, "first", 1));
        Assert.Equal(TickResult.None, session.Tick(1, 1.5, true));
        // Renewing at 1.6 keeps the lease alive at clock time 2. The two 1-second steps since the
        // restart reach the 2-second revive time, so the player is revived.
        Assert.True(session.Request(7, "first", 1.6));
        Assert.Equal(TickResult.Revived, session.Tick(1, 2, true));
        Assert.Equal(SessionPhase.Alive, session.Phase);
        // An alive session serializes to the empty string.
        Assert.Equal("", session.Serialize());

        Assert.True(session.Enter(10, 2));
        // One 4-second step from 10 leaves 6, which Restore reads back as duration 10 and
        // remaining 6.
        session.Tick(4, 5, false);
        var restored = new DownedSession();
        Assert.True(restored.Restore(session.Serialize(), 2));
        Assert.Equal((10.0, 6.0), (restored.Duration, restored.Remaining));
        Assert.Equal(TickResult.Died, session.Die());
        Assert.Equal(SessionPhase.Dead, session.Phase);
    }
}

/// <summary>Reads the hips' height during the game's update, after the crawl pose's restore.</summary>
internal sealed class PoseProbe : MonoBehaviour
{
    internal float HipsInUpdate;
    private void Update() => HipsInUpdate = GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.Hips).position.y;
}
