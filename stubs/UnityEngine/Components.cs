// Stand-in for UnityEngine's components: Rigidbody (moved by velocity and gravity, ground at y = 0),
// Animator (poses its own bones from its controller's clips by its bool parameters), AnimationClip,
// renderers, materials, Cloth, colliders and particle systems. Nothing is drawn or simulated beyond that.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates a few UnityEngine components: a Rigidbody stepped by velocity and gravity, an
    /// Animator posing bones from clips chosen by bool parameters, renderers with per-renderer
    /// material copies, and empty placeholders for the rest.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public bool useGravity { get; set; } = true;

        internal void Step(float dt)
        {
            if (useGravity)
            {
                linearVelocity += new Vector3(0f, -9.81f, 0f) * dt;
            }
            Vector3 p = transform.position + linearVelocity * dt;
            // A fall stops at y = 0 as if on a floor. Unity has no such built-in ground, so a body
            // there keeps falling until a collider stops it.
            if (p.y <= 0f)
            {
                p.y = 0f;
                linearVelocity = new Vector3(linearVelocity.x, Mathf.Max(linearVelocity.y, 0f), linearVelocity.z);
            }
            transform.position = p;
        }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        private Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        private float _clock;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public static int StringToHash(string name) => name.GetHashCode();
        public bool GetBool(int id) => _bools.TryGetValue(id, out bool value) && value;
        public void SetBool(string name, bool value) => _bools[StringToHash(name)] = value;

        /// <summary>Each clip named by a true bool parameter poses the bones, in the controller's order.</summary>
        internal void Pose(float dt)
        {
            _clock += dt;
            foreach (AnimationClip clip in runtimeAnimatorController?.animationClips ?? new AnimationClip[0])
            {
                if (GetBool(StringToHash(clip.name)))
                {
                    // Only the pose is applied here and the clip's events are never fired, while
                    // Unity calls each event's function on the animated object as its time passes.
                    clip.SampleAnimation(gameObject, Mathf.Repeat(_clock, clip.length));
                }
            }
        }

        internal override Component Clone()
        {
            var copy = (Animator)base.Clone();
            copy._bools = new Dictionary<int, bool>(_bools);
            return copy;
        }
    }

    public class AnimationEvent
    {
        public string functionName;
        public float time;
        public Object objectReferenceParameter;
    }

    public class AnimationClip : Object
    {
        private readonly List<(string Path, Quaternion From, Quaternion To)> _curves = new List<(string, Quaternion, Quaternion)>();

        public float length { get; set; } = 1f;
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];

        /// <summary>A rotation curve on the bone at path (relative to the animated object): From at 0 and at the end, To halfway.</summary>
        public void SetCurve(string path, Quaternion from, Quaternion to) => _curves.Add((path, from, to));

        public void SampleAnimation(GameObject go, float time)
        {
            float t = 1f - Math.Abs(2f * Mathf.Clamp01(time / length) - 1f);
            foreach ((string path, Quaternion from, Quaternion to) in _curves)
            {
                Transform bone = go.transform.Find(path);
                if (bone != null)
                {
                    bone.localRotation = Quaternion.Slerp(from, to, t);
                }
            }
        }
    }

    public class Mesh : Object
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors;

        public Material(string name, params string[] colorProperties)
        {
            this.name = name;
            _colors = colorProperties.ToDictionary(p => p, p => Color.white);
        }

        public Material(Material source)
        {
            name = source.name + " (Instance)";
            _colors = new Dictionary<string, Color>(source._colors);
        }

        public bool HasProperty(string property) => _colors.ContainsKey(property);
        public void SetColor(string property, Color value) => _colors[property] = value;
        public Color GetColor(string property) => _colors.TryGetValue(property, out Color c) ? c : default;
    }

    public class Renderer : Component
    {
        private Material[] _materials;

        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];

        /// <summary>Copies of the shared materials, made for this renderer on first read.</summary>
        public Material[] materials => _materials ?? (_materials = sharedMaterials.Select(m => new Material(m)).ToArray());

        internal override Component Clone()
        {
            var copy = (Renderer)base.Clone();
            copy._materials = null;
            return copy;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class CapsuleCollider : Component
    {
    }

    public struct ClothSphereColliderPair
    {
    }

    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public bool useGravity { get; set; } = true;
        public CapsuleCollider[] capsuleColliders { get; set; } = new CapsuleCollider[0];
        public ClothSphereColliderPair[] sphereColliders { get; set; } = new ClothSphereColliderPair[0];

        /// <summary>Nothing is simulated here, so there is no motion to clear.</summary>
        public void ClearTransformMotion()
        {
        }
    }

    public class ParticleSystem : Component
    {
    }
}
