// Stand-in for the game engine (namespace UnityEngine), which cannot run here: the component types
// that the save/load library's serializers name, each with plain working state kept non-public.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject
        {
            get { return owner; }
        }

        public Transform transform
        {
            get { return owner == null ? null : owner.transform; }
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }

        internal override string GetName()
        {
            return ReferenceEquals(owner, null) ? base.GetName() : owner.name;
        }

        internal override void SetName(string value)
        {
            if (ReferenceEquals(owner, null))
            {
                base.SetName(value);
            }
            else
            {
                owner.name = value;
            }
        }

        internal override void Destroy()
        {
            if (!ReferenceEquals(owner, null))
            {
                owner.Remove(this);
            }
            base.Destroy();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        Transform parentTransform;
        readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get { return parentTransform; }
            // Local position, rotation and scale stay as they were when the parent changes, so the
            // world position moves. Unity's parent setter keeps the world position instead.
            set
            {
                if (!ReferenceEquals(parentTransform, null))
                {
                    parentTransform.children.Remove(this);
                }
                parentTransform = value;
                if (!ReferenceEquals(value, null))
                {
                    value.children.Add(this);
                }
            }
        }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = new Quaternion(0, 0, 0, 1);

        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        /// <summary>
        /// Only direct children are searched, by exact name. Unity's Find also takes a path of
        /// names separated by slashes.
        /// </summary>
        public Transform Find(string name)
        {
            return children.FirstOrDefault(child => child.name == name);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
    }

    public class AudioSource : Behaviour
    {
        bool playing;

        public bool isPlaying
        {
            get { return playing; }
        }

        /// <summary>
        /// isPlaying stays true from here on, since nothing plays or ends. In Unity it turns false
        /// when the clip finishes.
        /// </summary>
        public void Play()
        {
            playing = true;
        }
    }

    public class ParticleSystem : Component
    {
        Particle[] alive = new Particle[0];

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
        }

        public int particleCount
        {
            get { return alive.Length; }
        }

        public int GetParticles(Particle[] particles)
        {
            int count = System.Math.Min(particles.Length, alive.Length);
            System.Array.Copy(alive, particles, count);
            return count;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            alive = particles.Take(size).ToArray();
        }
    }

    public class SkinnedMeshRenderer : Component
    {
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> states = new List<AnimationState>();

        public void AddClip(AnimationClip clip, string newName)
        {
            states.RemoveAll(state => state.name == newName);
            states.Add(new AnimationState(clip, newName));
        }

        public AnimationState this[string name]
        {
            get { return states.FirstOrDefault(state => state.name == name); }
        }

        public IEnumerator GetEnumerator()
        {
            return states.GetEnumerator();
        }
    }

    public class AnimationState
    {
        internal AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
        }

        public AnimationClip clip { get; }
        public string name { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
    }
}
