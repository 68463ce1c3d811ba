// Stand-in for the game's (Valheim's) world making, for the host: the network, the HUD, boxes of ground
// or wall, and players and monsters spawned as the game would make them.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StubWorld
{
    public static ZNet CreateNetwork() => new GameObject("ZNet").AddComponent<ZNet>();

    public static Hud CreateHud() => new GameObject("Hud", typeof(RectTransform)).AddComponent<Hud>();

    /// <summary>A solid box collider centred at a point, on a named layer.</summary>
    public static GameObject Box(string name, Vector3 center, Vector3 size, string layer)
    {
        var box = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        box.transform.position = center;
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }

    /// <summary>
    /// A player as the game makes it: its own peer owning its ZDO, a collider on the character layer, a child
    /// with a humanoid Animator over a small bone hierarchy, a held club, and a save loaded before its first frame.
    /// </summary>
    public static Player SpawnPlayer(string name, Vector3 position, PlayerProfile profile = null)
    {
        GameObject go = Body(name, position);
        long peer = ZNet.NewPeer();
        go.AddComponent<ZNetView>().SetZDO(new ZDO(new ZDOID(peer, 1), peer));
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        Animator animator = visual.AddComponent<Animator>();
        var skeleton = new List<SkeletonBone>();
        Transform Bone(HumanBodyBones bone, Transform parent, float x, float y, float z)
        {
            var t = new GameObject(bone.ToString()).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, z);
            animator.Bones[bone] = t;
            skeleton.Add(new SkeletonBone { name = t.name, rotation = Quaternion.identity });
            return t;
        }
        Transform hips = Bone(HumanBodyBones.Hips, visual.transform, 0f, 0.95f, 0f);
        Transform chest = Bone(HumanBodyBones.Chest, Bone(HumanBodyBones.Spine, hips, 0f, 0.12f, 0f), 0f, 0.18f, 0f);
        Bone(HumanBodyBones.Head, Bone(HumanBodyBones.Neck, chest, 0f, 0.2f, 0f), 0f, 0.15f, 0f);
        foreach (float side in new[] { -1f, 1f })
        {
            bool left = side < 0f;
            Transform shoulder = Bone(left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder, chest, 0.08f * side, 0.15f, 0f);
            Transform upperArm = Bone(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm, shoulder, 0.12f * side, 0f, 0f);
            Transform lowerArm = Bone(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm, upperArm, 0.28f * side, 0f, 0f);
            Transform hand = Bone(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand, lowerArm, 0.25f * side, 0f, 0f);
            Bone(left ? HumanBodyBones.LeftIndexProximal : HumanBodyBones.RightIndexProximal, hand, 0.08f * side, 0f, 0.03f);
            Bone(left ? HumanBodyBones.LeftMiddleProximal : HumanBodyBones.RightMiddleProximal, hand, 0.09f * side, 0f, 0f);
            Bone(left ? HumanBodyBones.LeftLittleProximal : HumanBodyBones.RightLittleProximal, hand, 0.07f * side, 0f, -0.03f);
            Transform upperLeg = Bone(left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg, hips, 0.1f * side, -0.05f, 0f);
            Transform lowerLeg = Bone(left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg, upperLeg, 0f, -0.42f, 0f);
            Transform foot = Bone(left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot, lowerLeg, 0f, -0.42f, 0f);
            Bone(left ? HumanBodyBones.LeftToes : HumanBodyBones.RightToes, foot, 0f, -0.06f, 0.14f);
        }
        // Unity builds a human avatar through AvatarBuilder, and its Animator resolves bones from
        // that avatar; this stub's avatar is only flagged human, and bone lookups read the
        // Animator's Bones map that Bone fills above.
        animator.avatar = new Avatar { isHuman = true, humanDescription = new HumanDescription { skeleton = skeleton.ToArray() } };
        var club = new GameObject("Club");
        club.transform.SetParent(animator.Bones[HumanBodyBones.RightHand], false);
        club.AddComponent<Renderer>();
        go.AddComponent<VisEquipment>().m_rightItemInstance = club;
        Player player = go.AddComponent<Player>();
        player.m_playerName = name;
        if (profile != null) player.Load(profile);
        return player;
    }

    public static MonsterAI SpawnMonster(string name, Vector3 position)
    {
        GameObject go = Body(name, position);
        go.AddComponent<Character>();
        return go.AddComponent<MonsterAI>();
    }

    private static GameObject Body(string name, Vector3 position)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        go.transform.position = position;
        BoxCollider body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        return go;
    }
}
