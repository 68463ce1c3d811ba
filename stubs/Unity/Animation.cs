// Stand-in for the Unity engine (UnityEngine): Animator, Avatar, human bones, renderers and meshes.
// Nothing animates: bones keep what was last written to them.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm,
        LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftUpperLeg, RightUpperLeg, LeftLowerLeg,
        RightLowerLeg, LeftFoot, RightFoot, LeftToes, RightToes, LeftIndexProximal, LeftMiddleProximal,
        LeftLittleProximal, RightIndexProximal, RightMiddleProximal, RightLittleProximal
    }

    public struct SkeletonBone
    {
        public string name;
        public Quaternion rotation;
    }

    public struct HumanDescription
    {
        public SkeletonBone[] skeleton;
    }

    public sealed class Avatar : Object
    {
        public bool isHuman { get; internal set; }
        public HumanDescription humanDescription { get; internal set; }
    }

    public sealed class Animator : Behaviour
    {
        internal readonly Dictionary<HumanBodyBones, Transform> Bones = new();
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        /// <summary>
        /// Unlike Unity, which resolves bones from the avatar's human description, this reads the
        /// Bones map that callers fill in themselves.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => isHuman && Bones.TryGetValue(bone, out Transform t) ? t : null;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public sealed class Mesh : Object
    {
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
    }
}
