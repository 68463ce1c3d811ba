/*
 * Tracks one player's downed state and shares it between clients. On the owning client a
 * DownedSession decides the phase, countdown and revive progress; Publish copies it into the
 * player's ZDO every 0.1 seconds, and on other clients the properties read those ZDO values
 * instead. Update loads any saved session once, ticks the session, handles holding Jump to give
 * up, and ends in Revive or FinishDeath. ApplyDownedSettings and RestoreSettings swap movement and
 * targeting settings in and out as a pair, guarded by the applied flag. Rescue requests and
 * cancellations arrive through the RPC registered in Initialize.
 */
using System;
using GetUpUCoward.Core;
using UnityEngine;

namespace GetUpUCoward
{
    public sealed class DownedPlayer : MonoBehaviour
    {
        /// <summary>
        /// SaveKey names the serialized session in the player's custom data; RpcName names the
        /// rescue RPC.
        /// </summary>
        internal const string SaveKey = "com.qualalin.getupucoward.downed.v1";
        internal const string RpcName = "com.qualalin.getupucoward.rescue.v1";
        /// <summary>
        /// ZDO keys written by Publish and read by remote copies through the properties below.
        /// </summary>
        private const string DownKey = "com.qualalin.getupucoward.down";
        private const string EpisodeKey = "com.qualalin.getupucoward.episode";
        private const string RemainingKey = "com.qualalin.getupucoward.remaining";
        private const string DurationKey = "com.qualalin.getupucoward.duration";
        private const string StampKey = "com.qualalin.getupucoward.stamp";
        private const string ProgressKey = "com.qualalin.getupucoward.progress";
        private const string RescuerKey = "com.qualalin.getupucoward.rescuer";
        private const string ReviveDurationKey = "com.qualalin.getupucoward.reviveDuration";

        internal readonly DownedSession Session = new DownedSession();
        internal Player Player;
        internal ZNetView View;
        /// <summary>
        /// restored makes the saved-state check run once and gates Save; applied pairs
        /// ApplyDownedSettings with RestoreSettings.
        /// </summary>
        private bool initialized, restored, applied, previousSkipTarget, handsHidden;
        /// <summary>
        /// Original movement speeds, kept while they are overwritten with the crawl speed.
        /// </summary>
        private float speed, walkSpeed, runSpeed, crouchSpeed, swimSpeed;
        private float nextPublish, nextStatusClear;
        internal bool FinalDeath { get; private set; }
        internal float GiveUpProgress { get; private set; }
        internal bool Owns { get { return View != null && View.IsValid() && View.IsOwner(); } }
        /// <summary>
        /// The owner reads the session phase, other clients the published flag; a final death
        /// always counts as not down.
        /// </summary>
        internal bool IsDown { get { return initialized && View != null && View.IsValid() && !FinalDeath && (Owns ? Session.Phase == SessionPhase.Downed : View.GetZDO().GetBool(DownKey, false)); } }
        internal string Episode { get { return Owns ? Session.Episode : View.GetZDO().GetString(EpisodeKey, ""); } }
        internal float Duration { get { return Owns ? (float)Session.Duration : View.GetZDO().GetFloat(DurationKey, 60f); } }
        internal float Remaining
        {
            get
            {
                if(Owns) return (float)Session.Remaining;
                var zdo = View.GetZDO();
                // Remote clients extrapolate from the last publish: 40 seconds published with a
                // stamp 2500 ms old gives 37.5. A missing stamp defaults to now, a future stamp
                // counts as zero elapsed, and the result is clamped to 0..Duration.
                return Mathf.Clamp(zdo.GetFloat(RemainingKey, 0f) - Mathf.Max(0f, (GameAccess.NetworkMilliseconds - zdo.GetLong(StampKey, GameAccess.NetworkMilliseconds)) / 1000f), 0f, Duration);
            }
        }
        internal float Progress { get { return Owns ? (float)(Session.ReviveElapsed / Session.ReviveDuration) : View.GetZDO().GetFloat(ProgressKey, 0f); } }
        internal long Rescuer { get { return Owns ? Session.Rescuer : View.GetZDO().GetLong(RescuerKey, 0L); } }

        internal static DownedPlayer Get(Character character)
        {
            Player player = character as Player;
            // Non-player characters, including null, yield null.
            return player != null ? player.GetComponent<DownedPlayer>() : null;
        }
        internal static bool Down(Character character) { return Get(character)?.IsDown ?? false; }

        internal void Initialize(Player player)
        {
            // Returns before setting initialized when the view is missing, so a later call can
            // retry.
            if(initialized) return;
            Player = player;
            View = GameAccess.View(player);
            if(View == null) return;
            View.Register<ZDOID, string, int>(RpcName, ReceiveRescue);
            initialized = true;
            (GetComponent<CrawlPose>() ?? gameObject.AddComponent<CrawlPose>()).Initialize(this);
        }

        internal void Enter()
        {
            // Only the owner of a living, not yet dead player enters, and only if the session
            // accepts the change. Setting restored stops Update from loading older saved data over
            // this new session.
            if(!Owns || Player.IsDead() || FinalDeath || !Session.Enter(Plugin.Bleedout.Value, Plugin.ReviveTime.Value)) return;
            restored = true;
            ApplyDownedSettings();
            Player.SetHealth(1f);
            ClearHarmfulEffects();
            Save();
            Publish();
            Plugin.Log.LogInfo(Player.GetPlayerName() + " is downed (" + Session.Remaining.ToString("0") + "s).");
        }

        private void Update()
        {
            if(!initialized || !View.IsValid()) return;
            if(Owns && !restored)
            {
                restored = true;
                // Runs once, on the first owned Update, bringing back a session saved in the
                // player's custom data; unreadable data is removed.
                if(Player.m_customData.TryGetValue(SaveKey, out string data))
                {
                    if(Session.Restore(data, Plugin.ReviveTime.Value))
                    {
                        ApplyDownedSettings();
                        Player.SetHealth(1f);
                        ClearHarmfulEffects();
                        Publish();
                    }
                    else
                    {
                        Player.m_customData.Remove(SaveKey);
                        Plugin.Log.LogWarning("Discarded invalid saved downed state.");
                    }
                }
            }
            // Runs on every client; remote copies only change AI targeting, because
            // ApplyDownedSettings returns early for non-owners.
            if(IsDown && !applied) ApplyDownedSettings();
            else if(!IsDown && applied) RestoreSettings();
            if(!Owns || !IsDown) return;

            // A rescuer advances the revive only while passing the eligibility check on this
            // frame.
            bool active = Session.Rescuer != 0 && RescueRules.EligiblePeer(Session.Rescuer, this);
            TickResult result = Session.Tick(Time.deltaTime, Time.timeAsDouble, active);
            if(result == TickResult.Died) { FinishDeath(); return; }
            if(result == TickResult.Revived) { Revive(); return; }

            // Only the local player can give up: with GiveUpTime 3, three seconds of held Jump
            // reach 1, and releasing resets to zero.
            if(Player == Player.m_localPlayer && GameAccess.CanTakeInput(Player) && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")))
                GiveUpProgress += Time.deltaTime / Plugin.GiveUpTime.Value;
            else GiveUpProgress = 0f;
            if(GiveUpProgress >= 1f) { Session.Die(); FinishDeath(); return; }
            // Harmful effects are cleared every 0.5 seconds while down and ZDO values published
            // every 0.1 seconds.
            if(Time.time >= nextStatusClear)
            {
                nextStatusClear = Time.time + 0.5f;
                ClearHarmfulEffects();
            }
            if(Time.time >= nextPublish)
            {
                nextPublish = Time.time + 0.1f;
                Publish();
            }
        }

        private void ReceiveRescue(long sender, ZDOID reviverId, string episode, int action)
        {
            if(!Owns || !IsDown) return;
            Player reviver = GameAccess.FindPlayer(reviverId);
            // Requests are ignored unless the sender owns the named reviver's ZDO.
            if(reviver == null || GameAccess.View(reviver).GetZDO().GetOwner() != sender) return;
            // Action 0 cancels and 1 requests a rescue; other values change nothing but still
            // publish.
            if(action == 0) Session.Cancel(sender, episode);
            else if(action == 1 && RescueRules.Eligible(reviver, this))
                Session.Request(sender, episode, Time.timeAsDouble);
            Publish();
        }

        internal void Save()
        {
            if(!Owns || !restored) return;
            // Keeps the saved session only while it is downed, otherwise removes it.
            if(Session.Phase == SessionPhase.Downed && !FinalDeath) Player.m_customData[SaveKey] = Session.Serialize();
            else Player.m_customData.Remove(SaveKey);
        }

        private void Publish()
        {
            if(!Owns) return;
            ZDO zdo = View.GetZDO();
            // Outside an active downed phase, episode, remaining, progress and rescuer are zeroed,
            // but both durations are still written.
            bool active = Session.Phase == SessionPhase.Downed && !FinalDeath;
            zdo.Set(EpisodeKey, active ? Session.Episode : "");
            zdo.Set(RemainingKey, active ? (float)Session.Remaining : 0f);
            zdo.Set(DurationKey, (float)Session.Duration);
            // The stamp lets remote readers of Remaining count down between publishes.
            zdo.Set(StampKey, GameAccess.NetworkMilliseconds);
            zdo.Set(ProgressKey, active ? (float)(Session.ReviveElapsed / Session.ReviveDuration) : 0f);
            zdo.Set(RescuerKey, active ? Session.Rescuer : 0L);
            zdo.Set(ReviveDurationKey, (float)Session.ReviveDuration);
            zdo.Set(DownKey, active);
        }

        private void Revive()
        {
            RestoreSettings();
            Player.m_customData.Remove(SaveKey);
            Publish();
            // With 200 max health and ReviveHealth 0.25 the player returns at 50, never below 1
            // nor above the maximum.
            Player.SetHealth(Mathf.Clamp(Player.GetMaxHealth() * Plugin.ReviveHealth.Value, 1f, Player.GetMaxHealth()));
            Plugin.Log.LogInfo(Player.GetPlayerName() + " was revived.");
        }

        private void FinishDeath()
        {
            if(FinalDeath) return;
            // Set before Publish so the published state is no longer down, and so repeated calls
            // return early.
            FinalDeath = true;
            Player.m_customData.Remove(SaveKey);
            RestoreSettings();
            Publish();
            // A hit record is supplied when missing before zero health is applied and the death
            // check runs.
            if(GameAccess.LastHit(Player) == null) GameAccess.LastHit(Player) = new HitData();
            Player.SetHealth(0f);
            GameAccess.CheckDeath(Player);
            Plugin.Log.LogInfo(Player.GetPlayerName() + " bled out or gave up; normal death invoked.");
        }

        private void ApplyDownedSettings()
        {
            if(applied) return;
            applied = true;
            // The previous targeting flag is kept so RestoreSettings can put it back.
            previousSkipTarget = Player.m_aiSkipTarget;
            Player.m_aiSkipTarget = true;
            if(!Owns) return;
            // The owner stops its own rescue attempt, moves at the crawl speed and drops any
            // crouch, emote, attachment, attack, input, held items and placement ghost.
            RescueInput.CancelCurrent();
            speed = Player.m_speed; walkSpeed = Player.m_walkSpeed; runSpeed = Player.m_runSpeed; crouchSpeed = Player.m_crouchSpeed; swimSpeed = Player.m_swimSpeed;
            Player.m_speed = Player.m_walkSpeed = Player.m_runSpeed = Player.m_crouchSpeed = Player.m_swimSpeed = Plugin.CrawlSpeed.Value;
            GameAccess.SetCrouch(Player, false);
            GameAccess.StopEmote(Player);
            Player.AttachStop();
            Player.StopDoodadControl();
            Attack attack = GameAccess.CurrentAttack(Player);
            if(attack != null) attack.Stop();
            GameAccess.CurrentAttack(Player) = null;
            Player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            handsHidden = Player.HideHandItems(false, false);
            GameObject ghost = GameAccess.PlacementGhost(Player);
            if(ghost != null) ghost.SetActive(false);
        }

        private void RestoreSettings()
        {
            if(!applied) return;
            applied = false;
            Player.m_aiSkipTarget = previousSkipTarget;
            if(Owns)
            {
                Player.m_speed = speed; Player.m_walkSpeed = walkSpeed; Player.m_runSpeed = runSpeed; Player.m_crouchSpeed = crouchSpeed; Player.m_swimSpeed = swimSpeed;
                // Hand items come back only if they were hidden here and the player did not
                // finally die.
                if(handsHidden && !FinalDeath) GameAccess.ShowHands(Player);
            }
            GiveUpProgress = 0f;
        }

        private void ClearHarmfulEffects()
        {
            SEMan manager = Player.GetSEMan();
            // Iterates a copy because removal changes the live list; burning, poison, smoke and
            // stat effects that drain health are removed.
            foreach(StatusEffect effect in manager.GetStatusEffects().ToArray())
                if(effect is SE_Burning || effect is SE_Poison || effect is SE_Smoke || effect is SE_Stats stats && (stats.m_healthPerTick < 0f || stats.m_healthOverTime < 0f))
                    manager.RemoveStatusEffect(effect, true);
        }

        /// <summary>
        /// Undoes applied settings when the component goes away while down.
        /// </summary>
        private void OnDestroy() { if(initialized && Player != null) RestoreSettings(); }
    }
}
