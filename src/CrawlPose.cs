/*
 * Reposes a humanoid skeleton after the animator has run: a downed player is laid into a
 * four-limbed crawl whose hands and feet follow raycast ground, and a player helping a downed one
 * is given a supporting pose with hands on the patient. CrawlPose builds its bone list and
 * reference rotations once in Setup. Each LateUpdate it snapshots the animator's local bone
 * transforms, overwrites them and sets hadOutput. CrawlPoseRestore runs early in Update and
 * FixedUpdate and puts the snapshots and any hidden held-item renderers back. Crawl and assist
 * never both run in one frame.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GetUpUCoward;

/// <summary>
/// Full-body crawl pose presentation. After the vanilla animator has run, a downed player gets a procedural
/// quadruped crawl with ground contact, and a rescuer gets a supporting pose with its hands on the patient.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class CrawlPose : MonoBehaviour
{
    /// <summary>
    /// One two-segment chain (upper, lower, end bone) plus its solver state. Side is -1 for left
    /// and +1 for right. EndFrameOffset maps a look frame (aim, reference up) onto the end bone's
    /// reference rotation, and OrientEnd is set only when that offset could be measured. The Input*
    /// fields hold the animator pose and the Assist* fields hold the solved assist pose, so the two
    /// can be blended.
    /// </summary>
    private sealed class Limb
    {
        internal Transform Upper;
        internal Transform Lower;
        internal Transform End;
        internal bool Arm;
        internal float Side;
        internal Quaternion EndFrameOffset;
        internal bool OrientEnd;
        internal bool Planted;
        internal Transform Surface;
        /// <summary>
        /// Stored in Surface's local space when Surface is set, so a planted contact moves with a
        /// moving collider; otherwise it is a world point.
        /// </summary>
        internal Vector3 Contact;
        internal Vector3 InputEnd;
        internal Vector3 InputPole;
        internal Vector3 AssistGoal;
        internal Vector3 AssistPole;
        internal Quaternion InputEndRotation;
        internal Quaternion AssistEndRotation;
    }

    /// <summary>
    /// Layers that Ground raycasts against.
    /// </summary>
    private static readonly int GroundMask = LayerMask.GetMask(
        "Default", "static_solid", "terrain", "piece", "Default_small", "vehicle");

    private DownedPlayer state;
    private Animator animator;
    private Transform hips, head, spine, chest, neck;
    private readonly List<Limb> limbs = new();
    /// <summary>
    /// Index 0 is always animator.transform and index 1 is always hips. Loops that start at 1 skip
    /// the container, because its pose is set directly rather than through reference rotations.
    /// </summary>
    private Transform[] bones;
    private Quaternion[] inputRot;
    private Vector3[] inputPos;
    private Quaternion[] referenceRot;
    private CrawlPoseRestore restorer;
    /// <summary>
    /// Hips-to-head distance divided by 0.65, clamped to 0.75..1.35. A 0.78 m span gives 1.2, which
    /// scales offsets and lifts.
    /// </summary>
    private float bodyScale = 1f;
    /// <summary>
    /// Crawl blend from 0 to 1. It is zeroed while assisting, so the crawl fades in fresh
    /// afterwards.
    /// </summary>
    private float weight;
    private float travelDirection = 1f;
    /// <summary>
    /// Gait phase in radians, kept in [0, 2π).
    /// </summary>
    private float phase;
    /// <summary>
    /// Ramps to 1 while the player moves and to 0 while still; it scales all gait motion.
    /// </summary>
    private float motion;
    private float groundOffset;
    private Vector3 groundNormal = Vector3.up;
    private bool ready;
    /// <summary>
    /// Set only on frames that changed bones, so a restore without a pose never writes stale
    /// snapshots.
    /// </summary>
    private bool hadOutput;
    private bool warned;
    /// <summary>
    /// World position from the previous posed frame; it is used to measure crawl distance.
    /// </summary>
    private Vector3 lastPosition;
    private float assistWeight;
    /// <summary>
    /// Whether the previous assist frame had a patient; a change restarts the fade timing.
    /// </summary>
    private bool hadAssistPatient;
    private Vector3 assistDirection = Vector3.forward;
    private Vector3 assistContact;
    /// <summary>
    /// Each entry is a renderer hidden this frame and its enabled state from before it was hidden.
    /// </summary>
    private readonly List<KeyValuePair<Renderer, bool>> hiddenGear = new();

    internal void Initialize(DownedPlayer player)
    {
        state = player;
        lastPosition = player.transform.position;
    }

    /// <summary>
    /// Builds the bone set lazily on first use. It fails, and logs one warning, unless the animator
    /// is humanoid and sits on a child of this object. It also needs hips, a head and all four
    /// limbs.
    /// </summary>
    private bool Setup()
    {
        animator = GameAccess.Animator(state.Player);
        if (animator == null || !animator.isHuman || animator.transform == transform ||
            !animator.transform.IsChildOf(transform))
        {
            if (!warned)
            {
                warned = true;
                Plugin.Log.LogWarning("Crawl pose requires the vanilla humanoid avatar. Downed gameplay remains active.");
            }
            return false;
        }

        hips = animator.GetBoneTransform(HumanBodyBones.Hips);
        head = animator.GetBoneTransform(HumanBodyBones.Head);
        spine = animator.GetBoneTransform(HumanBodyBones.Spine);
        chest = animator.GetBoneTransform(HumanBodyBones.Chest);
        neck = animator.GetBoneTransform(HumanBodyBones.Neck);
        limbs.Clear();
        AddLimb(HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, true, -1f);
        AddLimb(HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, true, 1f);
        AddLimb(HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, false, -1f);
        AddLimb(HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, false, 1f);
        if (hips == null || head == null || limbs.Count != 4) return false;

        bodyScale = Mathf.Clamp(
            Vector3.Distance(hips.position, head.position) / 0.65f, 0.75f, 1.35f);
        // The container and hips are added first so that they land at indices 0 and 1.
        var affected = new List<Transform> { animator.transform, hips };
        AddAffected(affected, spine);
        AddAffected(affected, chest);
        AddAffected(affected, neck);
        AddAffected(affected, head);
        AddAffected(affected, animator.GetBoneTransform(HumanBodyBones.LeftShoulder));
        AddAffected(affected, animator.GetBoneTransform(HumanBodyBones.RightShoulder));
        foreach (Limb limb in limbs)
        {
            AddAffected(affected, limb.Upper);
            AddAffected(affected, limb.Lower);
            AddAffected(affected, limb.End);
        }
        bones = affected.ToArray();
        inputRot = new Quaternion[bones.Length];
        inputPos = new Vector3[bones.Length];
        CacheReferencePose();
        // An existing restorer is reused, so calling Setup again never stacks components.
        restorer = gameObject.GetComponent<CrawlPoseRestore>() ??
            gameObject.AddComponent<CrawlPoseRestore>();
        restorer.Initialize(this);
        ready = true;
        return true;
    }

    private static void AddAffected(List<Transform> affected, Transform bone)
    {
        if (bone != null && !affected.Contains(bone)) affected.Add(bone);
    }

    /// <summary>
    /// Fills referenceRot with each bone's rest local rotation and measures the end-bone frame
    /// offsets. It runs while inputRot still holds the animator's current pose.
    /// </summary>
    private void CacheReferencePose()
    {
        var skeleton = new Dictionary<string, Quaternion>();
        SkeletonBone[] humanSkeleton = animator.avatar.humanDescription.skeleton;
        if (humanSkeleton != null)
        {
            // Avatar skeleton entries are matched by transform name.
            foreach (SkeletonBone item in humanSkeleton) skeleton[item.name] = item.rotation;
        }
        referenceRot = new Quaternion[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            inputRot[i] = bones[i].localRotation;
            referenceRot[i] = skeleton.TryGetValue(bones[i].name, out Quaternion rotation) ? rotation : inputRot[i];
        }

        // Bones missing from the avatar skeleton take their reference rotation from the skinned mesh bind poses.
        foreach (SkinnedMeshRenderer meshRenderer in animator.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (meshRenderer.sharedMesh == null) continue;
            Transform[] meshBones = meshRenderer.bones;
            Matrix4x4[] bindposes = meshRenderer.sharedMesh.bindposes;
            if (meshBones.Length != bindposes.Length) continue;

            var boneIndices = new Dictionary<Transform, int>();
            for (int i = 0; i < meshBones.Length; i++)
            {
                if (meshBones[i] != null) boneIndices[meshBones[i]] = i;
            }
            // The local rotation in bind pose is the parent bindpose times the inverse child
            // bindpose. When several meshes share a bone, the last one wins.
            for (int i = 1; i < bones.Length; i++)
            {
                if (skeleton.ContainsKey(bones[i].name) || bones[i].parent == null ||
                    !boneIndices.TryGetValue(bones[i], out int boneIndex) ||
                    !boneIndices.TryGetValue(bones[i].parent, out int parentIndex)) continue;
                referenceRot[i] = (bindposes[parentIndex] * bindposes[boneIndex].inverse).rotation;
            }
        }

        // The reference pose is applied only so the end-bone frames can be measured. The finally
        // block puts the animator's rotations back even if the measurement throws.
        try
        {
            for (int i = 1; i < bones.Length; i++) bones[i].localRotation = referenceRot[i];
            foreach (Limb limb in limbs)
            {
                // Hands aim at the middle finger base and feet aim at the toes.
                HumanBodyBones endBone = limb.Arm
                    ? (limb.Side < 0f ? HumanBodyBones.LeftMiddleProximal : HumanBodyBones.RightMiddleProximal)
                    : (limb.Side < 0f ? HumanBodyBones.LeftToes : HumanBodyBones.RightToes);
                Transform target = animator.GetBoneTransform(endBone);
                if (target == null) continue;
                Vector3 targetDirection = target.position - limb.End.position;
                Vector3 reference = animator.transform.up;
                if (limb.Arm)
                {
                    Transform little = animator.GetBoneTransform(limb.Side < 0f
                        ? HumanBodyBones.LeftLittleProximal : HumanBodyBones.RightLittleProximal);
                    Transform index = animator.GetBoneTransform(limb.Side < 0f
                        ? HumanBodyBones.LeftIndexProximal : HumanBodyBones.RightIndexProximal);
                    if (little == null || index == null) continue;
                    // The palm normal comes from the index and little finger directions.
                    // Multiplying by Side gives both hands a normal on the same side of the palm.
                    reference = Vector3.Cross(
                        index.position - limb.End.position, little.position - limb.End.position) * limb.Side;
                }
                if (targetDirection.sqrMagnitude < 1e-6f || reference.sqrMagnitude < 1e-6f) continue;
                limb.EndFrameOffset = Quaternion.Inverse(Quaternion.LookRotation(targetDirection, reference)) * limb.End.rotation;
                limb.OrientEnd = true;
            }
        }
        finally
        {
            for (int i = 1; i < bones.Length; i++) bones[i].localRotation = inputRot[i];
        }
    }

    /// <summary>
    /// A limb with any missing bone is skipped, and Setup then fails because fewer than four limbs
    /// remain.
    /// </summary>
    private void AddLimb(
        HumanBodyBones upper, HumanBodyBones lower, HumanBodyBones end, bool arm, float side)
    {
        Transform upperBone = animator.GetBoneTransform(upper);
        Transform lowerBone = animator.GetBoneTransform(lower);
        Transform endBone = animator.GetBoneTransform(end);
        if (upperBone != null && lowerBone != null && endBone != null) limbs.Add(new Limb
        {
            Upper = upperBone, Lower = lowerBone, End = endBone, Arm = arm, Side = side
        });
    }

    /// <summary>
    /// Runs after the animator at execution order 10000. The crawl pass reads the animator's
    /// output, blends toward the reference pose, lays the body along the ground and solves each
    /// limb to a ground goal.
    /// </summary>
    private void LateUpdate()
    {
        if (state == null || state.Player == null) return;
        // While the player is down, assist state is cleared. Otherwise a successful assist pass
        // has already posed the body, so the crawl pass is skipped.
        bool down = state.IsDown;
        if (down)
        {
            assistWeight = 0f;
            hadAssistPatient = false;
        }
        else if (UpdateAssisting()) return;
        // Setup is attempted only while the player is down, or from the assist path.
        if (!ready && !(down && Setup())) return;

        // Fades in over 0.25 s and out over 0.4 s. At 60 fps each step is 1/15 going in.
        weight = Mathf.MoveTowards(weight, down ? 1f : 0f, Time.deltaTime / (down ? 0.25f : 0.4f));
        if (weight <= 0f)
        {
            // Keeps lastPosition current while inactive, so re-entering does not count the time
            // spent standing as crawl distance.
            lastPosition = transform.position;
            return;
        }

        for (int i = 0; i < bones.Length; i++)
        {
            inputRot[i] = bones[i].localRotation;
            inputPos[i] = bones[i].localPosition;
        }
        Vector3 up = Vector3.up, surfaceForward = transform.forward, surfaceRight = transform.right;
        Vector3 displacement = Vector3.ProjectOnPlane(transform.position - lastPosition, up);
        // Caps per-frame distance at twice the CrawlSpeed travel for one frame, with deltaTime
        // floored at 0.01. A teleport therefore cannot spin the gait phase.
        float distance = Mathf.Min(
            displacement.magnitude, Plugin.CrawlSpeed.Value * Mathf.Max(Time.deltaTime, 0.01f) * 2f);
        lastPosition = transform.position;
        float moveDirection = Vector3.Dot(displacement, surfaceForward) < -0.001f ? -1f : 1f;
        travelDirection = Mathf.MoveTowards(travelDirection, moveDirection, Time.deltaTime * 6f);
        // Advances 5.7 radians per metre. A 0.1 m step moves the phase by 0.57.
        phase = Mathf.Repeat(phase + distance * 5.7f * travelDirection, Mathf.PI * 2f);
        motion = Mathf.MoveTowards(motion, distance > 0.001f ? 1f : 0f, Time.deltaTime * 5f);

        Vector3 hipsGround = Ground(transform.position + up * 0.8f, out Vector3 surfaceNormal);
        // Caps the ground tilt at 0.61086524 radians from vertical.
        surfaceNormal = Vector3.RotateTowards(up, surfaceNormal, maxRadiansDelta: 0.61086524f, 0f);
        // Frame-rate independent smoothing factor. At 60 fps it is 1 - e^-0.2, about 0.18.
        float smoothing = 1f - Mathf.Exp(-12f * Time.deltaTime);
        groundNormal = Vector3.Slerp(groundNormal, surfaceNormal, smoothing).normalized;
        groundOffset = Mathf.Lerp(
            groundOffset, Mathf.Clamp(hipsGround.y - transform.position.y, -0.55f, 0.5f), smoothing);
        surfaceNormal = groundNormal;

        Vector3 hipsPosition = transform.position + up * groundOffset;
        Quaternion align = Quaternion.FromToRotation(up, surfaceNormal);
        Vector3 forward = align * surfaceForward, right = align * surfaceRight;

        for (int i = 1; i < bones.Length; i++)
        {
            bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, referenceRot[i], weight);
        }
        Transform container = animator.transform;
        float wag = Mathf.Sin(phase) * motion;
        // Pitches the container 88 degrees about its own x axis so the upright skeleton lies along
        // forward, and rolls it by up to 2 degrees with the gait.
        Quaternion target = Quaternion.AngleAxis(wag * 2f, forward) *
            Quaternion.LookRotation(forward, surfaceNormal) * Quaternion.Euler(88f, 0f, 0f);
        container.rotation = Quaternion.Slerp(container.rotation, target, weight);
        Vector3 hipsTarget = hipsPosition +
            surfaceNormal * ((0.18f + Mathf.Sin(phase * 2f) * 0.008f * motion) * bodyScale) +
            right * (wag * 0.012f * bodyScale);
        // Moves the container by the weighted hips error, so the hips reach the target at full
        // weight.
        container.position += (hipsTarget - hips.position) * weight;

        Bend(spine, -3f, right, weight);
        Bend(chest, -7f, right, weight);
        // Lateral sway about the surface normal.
        Bend(chest, -wag * 2f, surfaceNormal, weight);
        Bend(neck, -28f, right, weight);
        Bend(head, -30f, right, weight);

        foreach (Limb limb in limbs)
        {
            // Left limbs and legs each add π, so the left arm moves with the right leg and the
            // right arm moves with the left leg.
            float limbPhase = phase + (limb.Side < 0f ? Mathf.PI : 0f) + (limb.Arm ? 0f : Mathf.PI);
            float stride = Mathf.Sin(limbPhase) * motion;
            float reach = Vector3.Distance(limb.Upper.position, limb.Lower.position) +
                Vector3.Distance(limb.Lower.position, limb.End.position);
            // Hands reach 0.42 of the limb length ahead of the shoulder, give or take 0.2 of
            // stride. Feet trail 0.86 behind the hip, give or take 0.13.
            float forwardAmount = limb.Arm ? 0.42f + stride * 0.2f : -0.86f + stride * 0.13f;
            Vector3 goal = limb.Upper.position + forward * (reach * forwardAmount) +
                right * (limb.Side * (limb.Arm ? 0.06f : 0.11f) * bodyScale);
            Vector3 groundSample = Ground(goal + surfaceNormal * 0.7f, out Vector3 sampleNormal, out Transform surface);
            float footLift = (limb.Arm ? 0.055f : 0.065f) * bodyScale;
            goal = groundSample + sampleNormal * footLift;
            // Lift through the forward swing so the limb clears the sampled ground.
            float swing = Mathf.Cos(limbPhase) * travelDirection;
            float support = Mathf.Max(0f, swing) * motion;
            goal += surfaceNormal * (support * (limb.Arm ? 0.065f : 0.045f) * bodyScale);

            // During support, each limb plants where it first lands and is held there.
            if (swing < 0f && motion > 0.05f)
            {
                // Plant during backward support and release once the contact slips too far.
                if (!limb.Planted)
                {
                    limb.Surface = surface;
                    limb.Contact = surface != null ? surface.InverseTransformPoint(goal) : goal;
                    limb.Planted = true;
                }
                Vector3 previous = limb.Surface != null ? limb.Surface.TransformPoint(limb.Contact) : limb.Contact;
                float slip = Vector3.Distance(previous, goal) / bodyScale;
                // Pinning fades as the body-scaled slip grows from 0.18 to 0.34, and past 0.35 the
                // limb unplants so it re-plants at the next goal.
                float release = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.18f, 0.34f, slip));
                // Pinning is strongest once the swing is a quarter of the way into support, and it
                // is scaled by motion.
                float pinWeight = Mathf.SmoothStep(0f, 1f, -swing * 4f) * motion * (1f - release);
                goal = Vector3.Lerp(goal, previous, pinWeight);
                if (slip > 0.35f) limb.Planted = false;
            }
            else
            {
                limb.Planted = false;
            }
            // The pole points outward on the limb's side and below the body; elbows are pushed
            // further down than knees.
            Vector3 pole = right * limb.Side - surfaceNormal * (limb.Arm ? 0.35f : 0.1f);
            SolveLimb(limb, goal, pole, weight);
            if (limb.OrientEnd)
            {
                // Hands point along forward, angled outward by Side, with the palm frame upward.
                // Feet point backward with the frame flipped.
                Quaternion pad = Quaternion.LookRotation(limb.Arm
                    ? forward + right * (limb.Side * 0.12f)
                    : -forward, limb.Arm ? surfaceNormal : -surfaceNormal) * limb.EndFrameOffset;
                limb.End.rotation = Quaternion.Slerp(limb.End.rotation, pad, weight);
            }
        }

        hadOutput = true;
    }

    /// <summary>
    /// Uses this player's network object owner as the rescuer id, or returns null when there is
    /// none. It returns the first other player who is down, has time remaining, names that rescuer
    /// and passes RescueRules.Eligible. For the local player, the patient must also be channeled
    /// through RescueInput.
    /// </summary>
    private DownedPlayer FindPatient()
    {
        ZNetView view = state.View;
        if (view == null || !view.IsValid()) return null;
        long rescuer = view.GetZDO().GetOwner();
        if (rescuer == 0L) return null;

        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == state.Player) continue;
            var candidate = player.GetComponent<DownedPlayer>();
            if (candidate == null || !candidate.IsDown || candidate.Remaining <= 0f ||
                candidate.Rescuer != rescuer) continue;
            if (state.Player == Player.m_localPlayer && !RescueInput.IsChanneling(candidate)) continue;
            if (RescueRules.Eligible(state.Player, candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Returns true only when it has posed the body this frame. A dead, teleporting, attacking or
    /// dodging player drops assist at once.
    /// </summary>
    private bool UpdateAssisting()
    {
        Player player = state.Player;
        if (player.IsDead() || player.IsTeleporting() || player.InAttack() || player.InDodge())
        {
            assistWeight = 0f;
            hadAssistPatient = false;
            return false;
        }

        DownedPlayer patient = FindPatient();
        if (patient != null)
        {
            Vector3 toPatient = Vector3.ProjectOnPlane(
                patient.transform.position - transform.position, Vector3.up);
            // The last direction is kept when the player stands on the patient's exact horizontal
            // position.
            if (toPatient.sqrMagnitude > 0.0001f) assistDirection = toPatient.normalized;
            // The hand contact sits 0.35 ahead of the patient's root and 0.32 up.
            assistContact = patient.transform.position + patient.transform.forward * 0.35f + Vector3.up * 0.32f;
        }

        if (!ready && (patient == null || !Setup())) return false;

        bool assisting = patient != null;
        // On the frame the patient appears or disappears, the fade does not advance. Afterwards it
        // ramps in over 0.65 s and out over 0.55 s.
        float elapsed = assisting == hadAssistPatient ? Time.deltaTime : 0f;
        hadAssistPatient = assisting;
        assistWeight = Mathf.MoveTowards(assistWeight, assisting ? 1f : 0f, elapsed / (assisting ? 0.65f : 0.55f));
        if (assistWeight <= 0f) return false;

        // Zeroing weight makes a later crawl fade in from the animator pose.
        weight = 0f;
        lastPosition = transform.position;
        for (int i = 0; i < bones.Length; i++)
        {
            inputRot[i] = bones[i].localRotation;
            inputPos[i] = bones[i].localPosition;
        }
        foreach (Limb limb in limbs)
        {
            limb.InputEnd = limb.End.position;
            limb.InputEndRotation = limb.End.rotation;
            limb.InputPole = limb.Lower.position - limb.Upper.position;
        }
        // Solving starts from the reference rest pose, and it is blended back over the animator
        // pose at the end.
        for (int i = 1; i < bones.Length; i++) bones[i].localRotation = referenceRot[i];

        Vector3 up = Vector3.up;
        Ground(transform.position + up * 0.8f, out Vector3 normal);
        normal = Vector3.RotateTowards(up, normal, 30f * Mathf.Deg2Rad, 0f);
        Vector3 forward = Vector3.ProjectOnPlane(assistDirection, normal).normalized;
        Vector3 right = Vector3.Cross(normal, forward).normalized;
        Transform container = animator.transform;
        container.rotation = Quaternion.LookRotation(forward, normal);
        // Setup guarantees four limbs, so the left leg is always found.
        Limb leftRear = limbs.Find(limb => !limb.Arm && limb.Side < 0f);
        float stance = Vector3.Distance(leftRear.Upper.position, leftRear.Lower.position);
        Vector3 rearFootGoal = transform.position - forward * (0.04f * bodyScale) - right * (0.13f * bodyScale);
        Vector3 rearFootGround = Ground(rearFootGoal + up * 0.8f, out _) + normal * (0.055f * bodyScale);
        // Places the hips one thigh length above the point beside the rear foot, so the left thigh
        // stands upright over it.
        Vector3 hipsTarget = rearFootGround + normal * stance + (hips.position - leftRear.Upper.position);
        container.position += hipsTarget - hips.position;

        Bend(spine, 8f, right, 1f);
        Bend(chest, 10f, right, 1f);
        Bend(neck, 6f, right, 1f);
        Bend(head, 2f, right, 1f);

        // Network time, independent of Time.timeScale.
        float clock = GameAccess.NetworkMilliseconds % 1_000_000L / 1000f * Mathf.PI * 2f;
        foreach (Limb limb in limbs)
        {
            Vector3 goal, pole;
            if (limb.Arm)
            {
                // Hands rest on the patient with a small breathing bob.
                float wave = Mathf.Sin(clock + limb.Side * Mathf.PI * 0.5f);
                goal = assistContact + right * (limb.Side * 0.11f * bodyScale) +
                    normal * (wave * 0.025f * bodyScale) + forward * (wave * 0.035f * bodyScale);
                pole = right * limb.Side - normal * 0.6f;
            }
            else
            {
                bool rear = limb.Side < 0f;
                float upperLength = Vector3.Distance(limb.Upper.position, limb.Lower.position);
                float lowerLength = Vector3.Distance(limb.Lower.position, limb.End.position);
                // The left goal sits 0.02·bodyScale above rearFootGround. Its horizontal offset
                // makes the shin's full length span back from that point, so the left knee rests
                // there. The right foot steps 0.97 of a thigh length forward.
                Vector3 rawGoal = rear
                    ? rearFootGround - forward * Mathf.Sqrt(
                        Mathf.Max(0.001f, lowerLength * lowerLength - 0.0004f * bodyScale * bodyScale))
                    : limb.Upper.position + forward * (upperLength * 0.97f);
                goal = Ground(rawGoal + up * 0.8f, out _) + normal * (0.075f * bodyScale);
                pole = rear ? rearFootGround - limb.Upper.position : forward;
            }
            SolveLimb(limb, goal, pole, 1f);
            if (limb.OrientEnd)
            {
                bool rear = !limb.Arm && limb.Side < 0f;
                limb.End.rotation = Quaternion.LookRotation(rear ? -forward : forward, rear ? -normal : normal)
                    * limb.EndFrameOffset;
            }
            // The solved goal, pole and end rotation are stored before blending overwrites the
            // bones.
            limb.AssistGoal = limb.End.position;
            limb.AssistPole = pole;
            limb.AssistEndRotation = limb.End.rotation;
        }

        // Blend the solved pose over the animator's pose by the current assist intensity.
        float influence = Mathf.SmoothStep(0f, 1f, assistWeight);
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i].localRotation = Quaternion.Slerp(inputRot[i], bones[i].localRotation, influence);
            bones[i].localPosition = Vector3.Lerp(inputPos[i], bones[i].localPosition, influence);
        }
        // Legs arrive before the hands; feet lift slightly while stepping into place.
        foreach (Limb limb in limbs)
        {
            // Legs finish their handoff by assistWeight 0.8, and hands start only after 0.18.
            float handoff = limb.Arm
                ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.18f, 1f, assistWeight))
                : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.8f, assistWeight));
            Vector3 goal = Vector3.Lerp(limb.InputEnd, limb.AssistGoal, handoff);
            // The foot arc peaks at 0.055·bodyScale halfway through the handoff.
            if (!limb.Arm) goal += normal * (Mathf.Sin(handoff * Mathf.PI) * 0.055f * bodyScale);
            Vector3 pole = Vector3.Lerp(limb.InputPole, limb.AssistPole, influence);
            // Re-solves from the blended pose. The reach limit tightens from 0.999 to 0.95 of the
            // full limb length as influence grows.
            SolveLimb(limb, goal, pole, 1f, Mathf.Lerp(0.999f, 0.95f, influence));
            limb.End.rotation = Quaternion.Slerp(limb.InputEndRotation, limb.AssistEndRotation, handoff);
        }
        // Hide held items while supporting the patient.
        VisEquipment equipment = GameAccess.VisualEquipment(player);
        if (equipment != null)
        {
            HideHeldModel(GameAccess.HeldLeft(equipment));
            HideHeldModel(GameAccess.HeldRight(equipment));
        }
        hadOutput = true;
        return true;
    }

    /// <summary>
    /// Hides the renderers of a held item for the current frame. Their enabled state is remembered and
    /// restored before the next game update.
    /// </summary>
    private void HideHeldModel(GameObject item)
    {
        if (item == null) return;
        foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
        {
            bool already = false;
            foreach (KeyValuePair<Renderer, bool> original in hiddenGear)
            {
                if (original.Key == renderer)
                {
                    already = true;
                    break;
                }
            }
            if (already) continue;
            hiddenGear.Add(new(renderer, renderer.enabled));
            renderer.enabled = false;
        }
    }

    /// <summary>
    /// Rotates the bone in world space about axis by angle degrees, scaled by blend. A missing bone
    /// is ignored.
    /// </summary>
    private static void Bend(Transform bone, float angle, Vector3 axis, float blend)
    {
        if (bone == null) return;
        Quaternion local = Quaternion.AngleAxis(angle, axis) * bone.rotation;
        bone.rotation = Quaternion.Slerp(bone.rotation, local, blend);
    }

    private Vector3 Ground(Vector3 origin, out Vector3 normal) =>
        Ground(origin, out normal, out _);

    /// <summary>
    /// Returns the nearest hit within 2.5 below origin, ignoring this player's own colliders. With
    /// no hit it returns origin's x and z at the player's height, an up normal and a null surface.
    /// </summary>
    private Vector3 Ground(Vector3 origin, out Vector3 normal, out Transform surface)
    {
        normal = Vector3.up;
        surface = null;
        Vector3 point = new(origin.x, transform.position.y, origin.z);
        float nearest = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, 2.5f, GroundMask,
                     QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<Character>() == state.Player || hit.distance >= nearest) continue;
            nearest = hit.distance;
            point = hit.point;
            normal = hit.normal;
            surface = hit.collider.transform;
        }
        return point;
    }

    /// <summary>
    /// Two-bone inverse kinematics by the law of cosines. The reach is clamped between |a-b| and
    /// (a+b)·extension. For a=0.3 and b=0.25 with a goal 0.7 away, the reach becomes 0.5225. The
    /// knee goes toward the pole's component perpendicular to the reach.
    /// </summary>
    private static void SolveLimb(Limb limb, Vector3 goal, Vector3 pole, float blend,
        float extension = 0.95f)
    {
        Vector3 origin = limb.Upper.position;
        float a = Vector3.Distance(origin, limb.Lower.position);
        float b = Vector3.Distance(limb.Lower.position, limb.End.position);
        Vector3 delta = goal - origin;
        if (delta.sqrMagnitude < 1e-4f || a < 1e-3f || b < 1e-3f) return;
        float distance = Mathf.Clamp(delta.magnitude, Mathf.Abs(a - b) + 1e-3f, (a + b) * extension);
        Vector3 direction = delta.normalized;
        Vector3 bend = Vector3.ProjectOnPlane(pole, direction).normalized;
        // When the pole is parallel to the reach, world forward supplies a bend plane.
        if (bend.sqrMagnitude < 0.01f) bend = Vector3.Cross(direction, Vector3.forward).normalized;
        // This is the cosine of the angle at the upper joint, clamped so rounding cannot push Sqrt
        // or the cosine out of range.
        float along = Mathf.Clamp((a * a + distance * distance - b * b) / (2f * a * distance), -1f, 1f);
        Vector3 knee = origin + direction * (along * a) +
            bend * (Mathf.Sqrt(Mathf.Max(0f, 1f - along * along)) * a);
        Quaternion upper = Quaternion.FromToRotation(
            limb.Lower.position - origin, knee - origin) * limb.Upper.rotation;
        limb.Upper.rotation = Quaternion.Slerp(limb.Upper.rotation, upper, blend);
        Vector3 effector = origin + direction * distance;
        Quaternion lower = Quaternion.FromToRotation(
            limb.End.position - limb.Lower.position, effector - limb.Lower.position) * limb.Lower.rotation;
        limb.Lower.rotation = Quaternion.Slerp(limb.Lower.rotation, lower, blend);
    }

    /// <summary>
    /// Renderers are always restored. Bones are restored only after a posed frame, and destroyed
    /// bones are skipped.
    /// </summary>
    internal void RestoreBeforeGameUpdate()
    {
        foreach (KeyValuePair<Renderer, bool> original in hiddenGear)
        {
            if (original.Key != null) original.Key.enabled = original.Value;
        }
        hiddenGear.Clear();
        if (!hadOutput) return;
        for (int i = 0; i < bones.Length; i++)
        {
            if (bones[i] == null) continue;
            bones[i].localRotation = inputRot[i];
            bones[i].localPosition = inputPos[i];
        }
        hadOutput = false;
    }

    /// <summary>
    /// Clears both fades, so re-enabling starts from the animator pose.
    /// </summary>
    private void OnDisable()
    {
        RestoreBeforeGameUpdate();
        weight = assistWeight = 0f;
        hadAssistPatient = false;
    }

    private void OnDestroy()
    {
        RestoreBeforeGameUpdate();
        if (restorer != null) Destroy(restorer);
    }
}

/// <summary>
/// Runs early in the frame and restores the bones and renderers CrawlPose changed, so the vanilla game update
/// starts from its own pose; CrawlPose then re-authors the pose after the vanilla writer.
/// </summary>
[DefaultExecutionOrder(-10000)]
public sealed class CrawlPoseRestore : MonoBehaviour
{
    private CrawlPose pose;

    internal void Initialize(CrawlPose owner) => pose = owner;

    private void Update()
    {
        if (pose != null) pose.RestoreBeforeGameUpdate();
    }

    private void FixedUpdate()
    {
        if (pose != null) pose.RestoreBeforeGameUpdate();
    }

    private void OnDisable()
    {
        if (pose != null) pose.RestoreBeforeGameUpdate();
    }
}
