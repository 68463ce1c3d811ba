/*
 * Checks the rules the jobs rest on, one at a time. These cover a load that fails part-way;
 * DownedSession's entry, lease, tick and restore rules, called directly with numbers; the
 * eligibility check for a rescuer; each thing that cancels a revive; refused network requests; the
 * HUD clock's rounding and colour; and a missing avatar. The Host-based tests step frames of 0.05
 * seconds, so each time span is a count of frames.
 */
using System;
using System.Text.RegularExpressions;
using GetUpUCoward.Core;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace GetUpUCoward.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void PluginThatFailsToLoadUndoesItselfAndRethrows()
    {
        // A separate Harmony id patches HudIcons.Read with MissingFrame as a prefix, so loading
        // fails on the frame icon; the finally block removes only this id's patches.
        var harmony = new Harmony("tests.missing-icon");
        harmony.Patch(AccessTools.Method(typeof(HudIcons), "Read"), new HarmonyMethod(typeof(RuleTests), nameof(MissingFrame)));
        // The host does not load the plugin, so the AddComponent below runs the load under the
        // patch.
        using var host = new Host(load: false);
        try
        {
            // The load rethrows its error after undoing itself: the component is left disabled,
            // icons read before the failure are cleared, the plugin's own patches and parts are
            // gone, and an error is logged.
            Assert.Throws<InvalidOperationException>(() => host.PluginObject.AddComponent<Plugin>());
            Assert.False(host.PluginObject.GetComponent<Plugin>().enabled);
            Assert.Null(HudIcons.Downed);
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
            Assert.Null(host.PluginObject.GetComponent<RescueInput>());
            Assert.Contains("Could not install game hooks; plugin disabled", host.Log.ToString());
        }
        finally { harmony.UnpatchAll("tests.missing-icon"); }
    }

    /// <summary>
    /// Harmony binds the original's argument by the parameter name, so this prefix sees each icon
    /// name; throwing here stops Read only for the frame icon.
    /// </summary>
    private static void MissingFrame(string name)
    {
        if (name == "norse-frame") throw new InvalidOperationException("Missing embedded HUD icon: " + name);
    }

    [Fact]
    public void Session_SecondEnterIsRefusedAndLeavesTheCountdown()
    {
        var session = new DownedSession();
        // Three of the 10 seconds pass, leaving 7. A second Enter neither resets the countdown nor
        // replaces the episode "a", no Enter is accepted after Die, and a zero duration is
        // rejected outright.
        session.Enter(10, 2, "a");
        session.Tick(3, 3, false);
        Assert.False(session.Enter(50, 2, "b"));
        Assert.Equal(("a", 7.0), (session.Episode, session.Remaining));
        session.Die();
        Assert.False(session.Enter(50, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => new DownedSession().Enter(0, 2));
    }

    [Fact]
    public void Session_OneRescuerHoldsTheLeaseUntilItLapses()
    {
        var session = new DownedSession();
        session.Enter(60, 5, "e");
        // Rescuer 1 renews the lease at 0.7, and rescuer 2 is refused at 1.4 but accepted at 1.5,
        // so the lease lapses after more than 0.7 and by 0.8 seconds without a renewal. A Cancel
        // from the rescuer who does not hold the lease changes nothing, and a request for another
        // episode is refused.
        Assert.True(session.Request(1, "e", 0));
        Assert.False(session.Request(2, "e", 0.5));
        Assert.True(session.Request(1, "e", 0.7));
        Assert.False(session.Request(2, "e", 1.4));
        session.Cancel(2, "e");
        Assert.Equal(1, session.Rescuer);
        Assert.False(session.Request(1, "old", 1.4));
        Assert.True(session.Request(2, "e", 1.5));
        Assert.Equal(2, session.Rescuer);
        // A tick at 2.3, 0.8 after rescuer 2's last request, clears the lapsed lease.
        session.Tick(0.1, 2.3, true);
        Assert.Equal(0, session.Rescuer);
    }

    [Fact]
    public void Session_ABleedOutOnTheTickThatWouldReviveStillDies()
    {
        var session = new DownedSession();
        // With 1 second to bleed out and 1 to revive, one 1-second step reaches both ends, and
        // death wins; a negative step is rejected.
        session.Enter(1, 1, "e");
        session.Request(3, "e", 0);
        Assert.Equal(TickResult.Died, session.Tick(1, 0.1, true));
        session = new DownedSession();
        session.Enter(1, 1);
        Assert.Throws<ArgumentOutOfRangeException>(() => session.Tick(-1, 0, true));
    }

    /// <summary>
    /// Each case is refused: empty, one field, a non-number, a zero duration, NaN, a negative
    /// remaining time, and a remaining time above the duration.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("10")]
    [InlineData("x|1")]
    [InlineData("10|x")]
    [InlineData("0|0")]
    [InlineData("NaN|1")]
    [InlineData("10|NaN")]
    [InlineData("10|-1")]
    [InlineData("10|11")]
    public void Session_RestoreRejectsInvalidSavedData(string data)
    {
        Assert.False(new DownedSession().Restore(data, 5));
    }

    [Fact]
    public void Session_RestoreRejectsABadReviveDurationOrASessionAlreadyDown()
    {
        // A zero revive duration or a session that is already down also refuses a restore, while
        // zero remaining seconds are accepted.
        Assert.False(new DownedSession().Restore("10|5", 0));
        var session = new DownedSession();
        session.Enter(60, 5);
        Assert.False(session.Restore("10|5", 5));
        Assert.True(new DownedSession().Restore("10|0", 5));
    }

    [Fact]
    public void InvalidSavedStateIsDiscardedWithAWarning()
    {
        using var host = new Host();
        Player player = host.Spawn("Bjorn", 0f);
        // Remaining 70 exceeds duration 60, so on the next frame the state is dropped, the custom
        // data is emptied and a warning is logged.
        player.m_customData[DownedPlayer.SaveKey] = "60|70";
        Host.Frames(0.05f);
        Assert.False(player.GetComponent<DownedPlayer>().IsDown);
        Assert.Empty(player.m_customData);
        Assert.Contains("[Warning: Get Up u Coward] Discarded invalid saved downed state.", host.Log.ToString());
    }

    [Fact]
    public void RescueNeedsRangeClearSightAndAnAbleRescuer()
    {
        using var host = new Host();
        // The rescuer is 2 from the patient along z, inside the 2.5 range, while 2.6 is outside;
        // the patient cannot rescue itself.
        Player rescuer = host.Spawn("Astrid", -2f), friend = host.Spawn("Bjorn", 0f), downed = host.Spawn("Other", -3f);
        Host.Kill(friend);
        DownedPlayer patient = friend.GetComponent<DownedPlayer>();
        Assert.True(RescueRules.Eligible(rescuer, patient));
        Assert.False(RescueRules.Eligible(friend, patient));

        rescuer.transform.position = new Vector3(0f, 0f, -2.6f);
        Assert.False(RescueRules.Eligible(rescuer, patient));
        rescuer.transform.position = new Vector3(0f, 0f, -2f);
        // A wall tagged piece, 2 high at z = -1, stands between the two and blocks the line of
        // sight.
        GameObject wall = StubWorld.Box("Wall", new Vector3(0f, 1f, -1f), new Vector3(2f, 2f, 0.2f), "piece");
        Assert.False(RescueRules.Eligible(rescuer, patient));
        wall.SetActive(false);

        // Attacking and then dodging each make the rescuer ineligible, and a downed player is not
        // eligible even at the same distance of 2.
        rescuer.StartAttack(null, false);
        Assert.False(RescueRules.Eligible(rescuer, patient));
        Host.Frames(0.6f);
        rescuer.Dodge(Vector3.zero);
        Assert.False(RescueRules.Eligible(rescuer, patient));
        Host.Frames(0.05f);
        Host.Kill(downed);
        downed.transform.position = new Vector3(0f, 0f, -2f);
        Assert.False(RescueRules.Eligible(downed, patient));
        Assert.True(RescueRules.Eligible(rescuer, patient));
    }

    [Fact]
    public void ReleasingUseACombatButtonDamageOrLeavingRangeCancelsTheRevive()
    {
        using var host = new Host();
        Player rescuer = host.Spawn("Astrid", -2f, local: true), friend = host.Spawn("Bjorn", 0f);
        // DownedPlayer is already present on the player before it is downed.
        DownedPlayer state = friend.GetComponent<DownedPlayer>();
        Host.Kill(friend);
        Host.Aim(rescuer, friend);
        // Each case holds Use for 10 frames, interrupts, and one frame later expects the rescuer
        // and the progress to be cleared. It then releases Attack, steps back to z = -2 and lets
        // 10 frames pass before the next case.
        void Holding(string cancel, Action interrupt)
        {
            Host.Hold("Use");
            Host.Frames(0.5f);
            Assert.True(state.Progress > 0f, cancel);
            interrupt();
            Host.Frames(0.05f);
            Assert.True(state.Rescuer == 0 && state.Progress == 0f, cancel);
            Host.Hold("Attack", false);
            rescuer.transform.position = new Vector3(0f, 0f, -2f);
            Host.Frames(0.5f);
        }
        Holding("release", () => Host.Hold("Use", false));
        Holding("combat", () => Host.Hold("Attack"));
        Holding("damage", () => rescuer.Damage(new HitData { m_damage = 5f }));
        // z = -3 is 3 from the patient, past the 2.5 range.
        Holding("range", () => rescuer.transform.position = new Vector3(0f, 0f, -3f));
        Holding("menu", () => Menu.SetVisible(true));
        Menu.SetVisible(false);
    }

    [Fact]
    public void RequestsInAnotherPeersNameOrForAnOldEpisodeAreRefused_AndOneRescuerHelpsAtATime()
    {
        using var host = new Host();
        Player rescuer = host.Spawn("Astrid", -2f, local: true), friend = host.Spawn("Bjorn", 0f);
        Player other = host.Spawn("Other", 2f);
        Host.Kill(friend);
        DownedPlayer state = friend.GetComponent<DownedPlayer>();
        ZNetView view = GameAccess.View(friend);
        // Sends the revive RPC to the friend's owner, naming the reviver's ZDO id and an episode.
        void Send(Player reviver, string episode) => view.InvokeRPC(view.GetZDO().GetOwner(), DownedPlayer.RpcName,
            GameAccess.View(reviver).GetZDO().m_uid, episode, 1);
        // With Astrid local, a request naming Other is refused, as is Astrid's request for an old
        // episode.
        Send(other, state.Episode);
        Send(rescuer, "old");
        Assert.Equal(0L, state.Rescuer);

        // Once Other is made local, its request is taken. Astrid's own hold then sees another
        // helper until a second after Other's request, past the lease, when Astrid takes over.
        Player.m_localPlayer = other;
        Send(other, state.Episode);
        Player.m_localPlayer = rescuer;
        Host.Aim(rescuer, friend);
        Host.Hold("Use");
        Host.Frames(0.3f);
        Assert.Equal(GameAccess.View(other).GetZDO().GetOwner(), state.Rescuer);
        Assert.Equal("Another Viking is helping", Host.Panel("Action"));
        Host.Frames(0.7f);
        Assert.Equal(ZNet.GetUID(), state.Rescuer);
        Assert.Equal("Keep holding. Stay close and face them.", Host.Panel("Hint"));
    }

    [Fact]
    public void HudClockRoundsUpAndTurnsRedInTheLastTenSeconds()
    {
        // With 10.2 seconds, one frame leaves 10.15: the clock rounds up to 0:11, the bar is 10.15
        // / 10.2, about 0.995, and the text's green is 0.87. Four frames later 9.95 remain, shown
        // as 0:10 with green 0.43.
        using var host = new Host("[Gameplay]\nBleedoutSeconds = 10.2\n");
        Player player = host.Spawn("Bjorn", 0f, local: true);
        Host.Kill(player);
        Host.Frames(0.05f);
        Transform panel = Hud.instance.m_rootObject.transform.Find("GetUpUCoward.Hud");
        Assert.Equal("0:11", Host.Panel("Countdown"));
        Assert.Equal("", Host.Panel("Progress"));
        Assert.Equal(0.87f, panel.Find("Countdown").GetComponent<TMPro.TMP_Text>().color.g);
        Assert.Equal(0.995f, panel.Find("Bleedout").Find("Track").Find("Fill").GetComponent<RectTransform>().anchorMax.x, 3);
        Host.Frames(0.2f);
        Assert.Equal("0:10", Host.Panel("Countdown"));
        Assert.Equal(0.43f, panel.Find("Countdown").GetComponent<TMPro.TMP_Text>().color.g);
        // Bleeding out hides the panel.
        Host.Frames(10f);
        Assert.False(panel.gameObject.activeSelf);
    }

    [Fact]
    public void WithoutAHumanoidAvatarTheCrawlPoseWarnsOnceAndTheDownedStateGoesOn()
    {
        using var host = new Host();
        Player player = host.Spawn("Bjorn", 0f);
        // Without an avatar the crawl pose logs its warning once over 20 frames, while the
        // countdown still runs from 60 to 59.
        player.GetComponentInChildren<Animator>().avatar = null;
        Host.Kill(player);
        Host.Frames(1f);
        Assert.Single(Regex.Matches(host.Log.ToString(), "Crawl pose requires the vanilla humanoid avatar"));
        Assert.True(player.GetComponent<DownedPlayer>().IsDown);
        Assert.Equal(59f, player.GetComponent<DownedPlayer>().Remaining, 3);
    }
}
