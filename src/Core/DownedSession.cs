/*
 * Runs one player's downed countdown and a single rescuer's claim to revive them. Enter starts the
 * countdown from Alive. Request claims or renews the rescue, acting as a heartbeat that lapses
 * after LeaseSeconds. Tick drains the countdown and advances the revive, ending in Dead or back in
 * Alive. Serialize and Restore keep only the duration and remaining time, so a restored session
 * has a new episode and no rescuer.
 */
using System;
using System.Globalization;

namespace GetUpUCoward.Core {
    public enum SessionPhase { Alive, Downed, Dead }
    public enum TickResult { None, Revived, Died }

    /// <summary>Authoritative, platform-neutral Downed/rescue state machine.</summary>
    public sealed class DownedSession {
        /// <summary>
        /// A rescuer whose last Request is more than this many seconds old loses the claim at the
        /// next Request or Tick.
        /// </summary>
        public const double LeaseSeconds = 0.75;
        /// <summary>
        /// Lets accumulated floating-point deltas still count as reaching zero or the revive
        /// target.
        /// </summary>
        private const double Epsilon = 1e-07;

        public SessionPhase Phase { get; private set; }
        public string Episode { get; private set; } = "";
        public double Duration { get; private set; }
        public double Remaining { get; private set; }
        public double ReviveDuration { get; private set; }
        public double ReviveElapsed { get; private set; }
        /// <summary>
        /// Zero means no rescuer, which is why Request refuses an id of zero.
        /// </summary>
        public long Rescuer { get; private set; }
        private double lastHeartbeat;

        public bool Enter(double duration, double reviveDuration, string episode = null) {
            if (Phase != SessionPhase.Alive) return false;
            if (!FinitePositive(duration) || !FinitePositive(reviveDuration)) throw new ArgumentOutOfRangeException();
            Phase = SessionPhase.Downed;
            // Each downing gets its own episode, so requests that carry an earlier episode are
            // refused.
            Episode = episode ?? Guid.NewGuid().ToString("N");
            Duration = Remaining = duration;
            ReviveDuration = reviveDuration;
            CancelRescue();
            return true;
        }

        public bool Request(long rescuer, string episode, double now) {
            if (Phase != SessionPhase.Downed || rescuer == 0 || episode != Episode) return false;
            // A stale claim is dropped first, so a different rescuer can take over once the lease
            // lapses.
            if (Rescuer != 0 && now - lastHeartbeat > LeaseSeconds) CancelRescue();
            if (Rescuer != 0 && Rescuer != rescuer) return false;
            Rescuer = rescuer;
            lastHeartbeat = now;
            return true;
        }

        public void Cancel(long rescuer, string episode) {
            if (episode == Episode && Rescuer == rescuer) CancelRescue();
        }

        public TickResult Tick(double delta, double now, bool rescuerEligible) {
            if (Phase != SessionPhase.Downed) return TickResult.None;
            if (double.IsNaN(delta) || double.IsInfinity(delta) || delta < 0) throw new ArgumentOutOfRangeException(nameof(delta));
            // The countdown is drained before the rescue is checked, so if time runs out on the
            // tick that would finish a revive, the player dies.
            Remaining = Math.Max(0, Remaining - delta);
            if (Remaining <= Epsilon) return Die();
            if (Rescuer != 0 && (!rescuerEligible || now - lastHeartbeat > LeaseSeconds)) CancelRescue();
            if (Rescuer == 0) return TickResult.None;
            ReviveElapsed += delta;
            // With ReviveDuration 3 and ticks of 1, ReviveElapsed reaches 3 on the third held
            // tick, and the player revives.
            if (ReviveElapsed + Epsilon < ReviveDuration) return TickResult.None;
            Phase = SessionPhase.Alive; Remaining = 0; Episode = ""; CancelRescue();
            return TickResult.Revived;
        }

        public TickResult Die() {
            if (Phase != SessionPhase.Downed) return TickResult.None;
            Phase = SessionPhase.Dead; Remaining = 0; CancelRescue();
            return TickResult.Died;
        }

        /// <summary>
        /// The "R" format round-trips doubles exactly, and the invariant culture keeps the decimal
        /// point the same in every locale.
        /// </summary>
        public string Serialize() => Phase == SessionPhase.Downed
            ? Duration.ToString("R", CultureInfo.InvariantCulture) + "|" + Remaining.ToString("R", CultureInfo.InvariantCulture)
            : "";

        public bool Restore(string data, double reviveDuration) {
            if (Phase != SessionPhase.Alive || string.IsNullOrEmpty(data)) return false;
            string[] parts = data.Split('|');
            if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double duration)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double remaining) || !FinitePositive(duration)
                || double.IsNaN(remaining) || double.IsInfinity(remaining) || remaining < 0 || remaining > duration || !FinitePositive(reviveDuration)) return false;
            // Enter sets the full duration, then Remaining is overwritten; a saved Remaining of 0
            // dies on the next Tick.
            Enter(duration, reviveDuration); Remaining = remaining; return true;
        }

        private void CancelRescue() { Rescuer = 0; ReviveElapsed = 0; lastHeartbeat = 0; }
        private static bool FinitePositive(double value) => value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
