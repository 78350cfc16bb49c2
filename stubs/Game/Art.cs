// Placeholder art of the game stand-in, built once: the player rig (Visual with chest and leg bones
// and an Animator with a falling and an attack pose) and the three creature models in the shape the
// mod's WingTypes names, with blank meshes, a "_Color" material, a hidden extra renderer, a collider
// to be stripped, cloth, and clips whose first (for the Hatchling) has an "Effect" event.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Art
{
    private static List<GameObject> _prefabs;

    /// <summary>The creature and effect prefabs, kept under an inactive holder so that they never run.</summary>
    public static List<GameObject> Prefabs => _prefabs ?? (_prefabs = BuildPrefabs());

    /// <summary>A player on the rig, awake at the given position.</summary>
    public static Player SpawnPlayer(string name, Vector3 position)
    {
        var root = new GameObject(name);
        root.SetActive(false);
        root.transform.position = position;
        root.AddComponent<Rigidbody>();
        root.AddComponent<ZNetView>();
        Transform visual = Bone(root.transform, "Visual", Vector3.zero);
        Transform hips = Bone(Bone(visual, "Armature", Vector3.zero), "Hips", new Vector3(0f, 1f, 0f));
        Bone(Bone(Bone(hips, "Spine", new Vector3(0f, 0.2f, 0f)), "Spine1", new Vector3(0f, 0.2f, 0f)), "Spine2", new Vector3(0f, 0.2f, 0f));
        Bone(Bone(hips, "LeftUpLeg", new Vector3(-0.1f, 0f, 0f)), "LeftLeg", new Vector3(0f, -0.45f, 0f));
        Bone(Bone(hips, "RightUpLeg", new Vector3(0.1f, 0f, 0f)), "RightLeg", new Vector3(0f, -0.45f, 0f));
        visual.gameObject.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
        {
            animationClips = new[] { Pose("falling", 20f, 30f), Pose("attack", -40f, 5f) },
        };
        Player player = root.AddComponent<Player>();
        player.m_name = name;
        root.SetActive(true);
        return player;
    }

    private static AnimationClip Pose(string name, float upLeg, float leg)
    {
        var clip = new AnimationClip { name = name };
        foreach (string side in new[] { "Left", "Right" })
        {
            clip.SetCurve("Armature/Hips/" + side + "UpLeg", Quaternion.Euler(upLeg, 0f, 0f), Quaternion.Euler(upLeg, 0f, 0f));
            clip.SetCurve("Armature/Hips/" + side + "UpLeg/" + side + "Leg", Quaternion.Euler(leg, 0f, 0f), Quaternion.Euler(leg, 0f, 0f));
        }
        return clip;
    }

    private static Transform Bone(Transform parent, string name, Vector3 localPosition)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.localPosition = localPosition;
        return bone;
    }

    private static List<GameObject> BuildPrefabs()
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        GameObject effect = Bone(holder.transform, "sfx_wingflap", Vector3.zero).gameObject;
        return new List<GameObject>
        {
            Creature(holder, "Hatchling", "Hatchling_mountain", "Root", new[] { "Shoulder.l", "Shoulder.r" }, new[] { "Hatchling", "Hatchling.001" },
                effect, "FlyForward", "IdleHover", "Walk"),
            Creature(holder, "FallenValkyrie", "FallenValkyrie", "root", new[] { "l_shoulder", "r_shoulder" }, new[] { "Valkyrie" },
                null, "Run", "Idle"),
            Creature(holder, "Volture", "Volture", "Root", new[] { "l.shoulder", "r.shoulder" }, new[] { "Rooster", "Feathers" },
                null, "Flying Flap", "Idle"),
            effect,
        };
    }

    private static GameObject Creature(GameObject holder, string prefab, string model, string rootBone, string[] wingBones,
        string[] renderers, GameObject effect, params string[] clips)
    {
        Transform root = Bone(holder.transform, prefab, Vector3.zero);
        Transform m = Bone(Bone(root, "Visual", Vector3.zero), model, Vector3.zero);
        m.gameObject.AddComponent<CapsuleCollider>();
        Transform rb = Bone(m, rootBone, new Vector3(0f, 1f, 0f));
        Bone(rb, "Body", new Vector3(0f, 0f, 0.5f));
        Bone(rb, wingBones[0], new Vector3(-0.3f, 0.2f, 0f));
        Bone(rb, wingBones[1], new Vector3(0.3f, 0.2f, 0f));
        foreach (string name in renderers.Concat(new[] { "Saddle" }))
        {
            GameObject r = Bone(m, name, Vector3.zero).gameObject;
            r.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = name };
            r.GetComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { new Material(prefab + "_mat", "_Color") };
            if (name == renderers[0] || name == "Saddle")
            {
                r.AddComponent<Cloth>();
            }
        }
        m.gameObject.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
        {
            animationClips = clips.Select((name, i) =>
            {
                // The length is set here, giving 1, 1.5 and 2 s by index; in Unity,
                // AnimationClip.length is read-only and follows the clip's keys.
                var clip = new AnimationClip { name = name, length = 1f + 0.5f * i };
                clip.SetCurve(rootBone + "/" + wingBones[0], Quaternion.Euler(0f, 0f, 30f * i), Quaternion.Euler(0f, 0f, 60f));
                clip.SetCurve(rootBone + "/" + wingBones[1], Quaternion.Euler(0f, 0f, -30f * i), Quaternion.Euler(0f, 0f, -60f));
                if (i == 0 && effect != null)
                {
                    clip.events = new[] { new AnimationEvent { functionName = "Effect", time = 0.5f, objectReferenceParameter = effect } };
                }
                return clip;
            }).ToArray(),
        };
        return root.gameObject;
    }
}
